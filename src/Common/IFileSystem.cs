/*
 * Path name, combine and full-path operations plus an existence check, behind one interface.
 */
namespace VALNEVIK.Huxley.Utilities.FileSystem
{
    public interface IFileSystem
    {
        string GetFileName(string path);

        string Combine(string path1, string path2);

        string GetFullPath(string path);

        bool Exist(string path);
    }
}

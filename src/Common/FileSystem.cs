/*
 * Instance wrapper exposing System.IO path and file calls through IFileSystem.
 */
using System.IO;

namespace VALNEVIK.Huxley.Utilities.FileSystem
{
    public class FileSystem : IFileSystem
    {
        public string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        public string Combine(string path1, string path2)
        {
            // A null first path counts as empty, so Combine(null, "a.txt") gives "a.txt" instead
            // of throwing.
            return Path.Combine(path1 ?? string.Empty, path2);
        }

        public string GetFullPath(string path)
        {
            return Path.GetFullPath(path);
        }

        public bool Exist(string path)
        {
            return File.Exists(path);
        }
    }
}

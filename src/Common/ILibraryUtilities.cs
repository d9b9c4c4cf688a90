/*
 * Locates the library root folder, and can be asked to create it.
 */
namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Library
{
    public interface ILibraryUtilities
    {
        string GetLibraryRoot(bool createIfMissing);
    }
}

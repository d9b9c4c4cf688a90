/*
 * Gives the library root without creating the folder, using a new LibraryUtilities on each read.
 */
using VALNEVIK.Huxley.VersionIndependent.Utilities.Library;

namespace VALNEVIK.Huxley.Utilities.FileSystem
{
    public class LibraryPathHelper
    {
        public string LibraryRoot => new LibraryUtilities().GetLibraryRoot(false);
    }
}

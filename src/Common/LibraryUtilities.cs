using System;
using System.Configuration;
using System.IO;

namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Library
{
    /// <summary>
    /// The library root is the LibraryRoot setting, a relative one taken from the program's
    /// folder; an empty string when the setting is missing.
    /// </summary>
    public class LibraryUtilities : ILibraryUtilities
    {
        public string GetLibraryRoot(bool createIfMissing)
        {
            var setting = ConfigurationManager.AppSettings["LibraryRoot"];
            if (string.IsNullOrWhiteSpace(setting))
            {
                return string.Empty;
            }

            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, setting));
            if (createIfMissing)
            {
                Directory.CreateDirectory(root);
            }

            return root;
        }
    }
}

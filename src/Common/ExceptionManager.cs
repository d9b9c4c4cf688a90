/*
 * Guard helpers that throw when a path lies outside a folder or has an unexpected extension,
 * putting the path into the caller's message format as {0}.
 */
using System;
using System.IO;
using System.Linq;

namespace VALNEVIK.Huxley.API.ExceptionsHelper
{
    public static class ExceptionManager
    {
        /// <summary>
        /// Throws UnauthorizedAccessException, with the path put into the message format, unless
        /// the full path lies inside the folder.
        /// </summary>
        public static void ThrowOnFileNotInExpectedFolder(string fullPath, string expectedFolder, string messageFormat)
        {
            // The folder is made full with exactly one trailing separator, so for C:\data the path
            // C:\database\x.db fails the prefix test; fullPath itself is compared as passed.
            var folder = Path.GetFullPath(expectedFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException(string.Format(messageFormat, fullPath));
            }
        }

        public static void ThrowOnUnexpectedFileExtension(string path, string expectedExtension, string messageFormat)
        {
            ThrowOnUnexpectedFileExtensions(path, new[] { expectedExtension }, messageFormat);
        }

        public static void ThrowOnUnexpectedFileExtensions(string path, string[] expectedExtensions, string messageFormat)
        {
            var extension = Path.GetExtension(path);
            // Path.GetExtension includes the dot and case is ignored here, so expected extensions
            // are written like ".xml", not "xml".
            if (!expectedExtensions.Any(expected => string.Equals(expected, extension, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(string.Format(messageFormat, path));
            }
        }
    }
}

/*
 * Holds the names used for the library-access named-pipe endpoint.
 */
namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
    internal static class StringConstants
    {
        #region Constants
        /// <summary>
        /// The {0} placeholder must be filled by formatting before use as a URI.
        /// </summary>
        internal const string LibraryAccessNamedPipeUriSeed = "net.pipe://localhost/HuxleyServer-{0}";

        internal const string LibraryAccessNamedPipeName = "HuxleyLibraryAccessPipe";
        #endregion
    }
}

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
    /// <summary>
    /// Defines the methods for accessing the central directory services from the appserver.
    /// </summary>
    public interface ILibraryAccessServer
    {
        /// <summary>
        /// Starts the webservice.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the webservice.
        /// </summary>
        void Stop();
    }
}

using System;

namespace VALNEVIK.Huxley.API
{
    /// <summary>
    /// The client's product version is not the server's.
    /// </summary>
    public class HuxleyVersionException : Exception
    {
        public HuxleyVersionException(Version requestedVersion, Version serverVersion)
            : base($"The client version {requestedVersion} does not match the server version {serverVersion}.")
        {
        }
    }
}

using System;

namespace VALNEVIK.Huxley.API
{
    /// <summary>
    /// The company file login session has expired or is unknown.
    /// </summary>
    public class HuxleySessionTimeoutException : Exception
    {
        public HuxleySessionTimeoutException()
            : base("The company file session has timed out.")
        {
        }
    }
}

using System;

namespace VALNEVIK.Huxley.DataAccessLayer.Utilities
{
    /// <summary>
    /// The database connection a call opened on its thread, kept until the call releases it.
    /// </summary>
    public static class TlsDbConnectionCache
    {
        [ThreadStatic]
        private static IConnection _connection;

        public static void CacheConnection(IConnection connection)
        {
            _connection = connection;
        }

        public static IConnection ReleaseConnection()
        {
            var connection = _connection;
            _connection = null;
            return connection;
        }
    }
}

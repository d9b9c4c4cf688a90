/*
 * Settings object built from Idam client credentials, the authorization server host, and the
 * server's own Idam credentials.
 */
namespace VALNEVIK.Huxley.Context
{
    public class IdamConfigurationSettings
    {
        public IdamConfigurationSettings(string clientId, string clientSecret, string authorizationServerHost, string serverIdamId, string serverIdamSecret)
        {
        }
    }
}

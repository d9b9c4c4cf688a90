/*
 * Settings object built from a Trinity API URL, developer key and request timeout.
 */
namespace VALNEVIK.Huxley.Context
{
    public class TrinityConfigurationSettings
    {
        public TrinityConfigurationSettings(string apiUrl, string apiDeveloperKey, int requestTimeout)
        {
        }
    }
}

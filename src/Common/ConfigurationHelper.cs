using System.Configuration;

namespace VALNEVIK.Huxley.Utilities.Context
{
    /// <summary>
    /// Reads the application settings of the host's configuration file.
    /// </summary>
    public class ConfigurationHelper : IConfigurationHelper
    {
        public static readonly ConfigurationHelper Instance = new ConfigurationHelper();

        public string GetAppSetting(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }
    }
}

using System.Configuration;

namespace VALNEVIK.Huxley.VersionIndependent.Utilities
{
    public static class ConfigurationHelper
    {
        /// <summary>
        /// Reads an application setting; refresh rereads the appSettings section from the file
        /// first. Returns false when the key is missing.
        /// </summary>
        public static bool GetAppSettingValue(string key, out string value, bool refresh)
        {
            if (refresh)
            {
                ConfigurationManager.RefreshSection("appSettings");
            }

            value = ConfigurationManager.AppSettings[key];
            return value != null;
        }
    }
}

using System;

namespace VALNEVIK.Huxley.Utilities.Context
{
    public static class EnvironmentExtensions
    {
        /// <summary>
        /// True on an Azure App Service host, which sets WEBSITE_SITE_NAME for every site.
        /// </summary>
        public static bool IsAppServiceHost()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"));
        }
    }
}

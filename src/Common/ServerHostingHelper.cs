using System.Configuration;

namespace VALNEVIK.Huxley.ServiceModel.Helpers
{
    public static class ServerHostingHelper
    {
        /// <summary>
        /// The network-mode base address, ending with a slash, from the BaseServerAddress setting.
        /// </summary>
        public static string BaseServerAddress => ConfigurationManager.AppSettings["BaseServerAddress"];
    }
}

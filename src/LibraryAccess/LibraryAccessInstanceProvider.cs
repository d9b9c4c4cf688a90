/*
 * Builds the service object WCF needs for each incoming message. When the host's service type is
 * LibraryAccessService, GetInstance reads a licence XML string from a message header. It then
 * builds an Application from that licence, from configuration settings assembled from appSettings
 * and from a new FileProfileRepository, and wraps the Application in a new LibraryAccessService.
 * Both private static helpers run again for every instance request, so nothing is kept between
 * calls.
 */
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.BusinessLayer.Framework.Core;
using VALNEVIK.Huxley.BusinessLayer.Repositories;
using VALNEVIK.Huxley.Context;
using VALNEVIK.Huxley.Service.Factory;

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
    public class LibraryAccessInstanceProvider : IInstanceProvider
    {
        public object GetInstance(InstanceContext ctx, Message message)
        {
            // Any other service type gets null from this provider, so it yields instances only for
            // the library access service.
            if (ctx.Host.Description.ServiceType == typeof(LibraryAccessService))
            {
                // The value is null when the header is absent, and it is passed to
                // ApplicationLicence.FromXml as it is.
                var libraryLicenseXml = GetHeaderValue(message, "ApplicationLicenceXml");

                var application = new Application(
                    ServerServiceFactoryManager.Instance,
                    ApplicationLicence.FromXml(libraryLicenseXml),
                    CreateHuxleyConfigurationSettings(),
                    new FileProfileRepository());

                return new LibraryAccessService(application, null, null, null, null, null);
            }

            return null;
        }

        public object GetInstance(InstanceContext instanceContext)
        {
            return null;
        }

        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
        }

        private static string GetHeaderValue(Message message, string headerName)
        {
            // FindHeader must match both the name and the fixed namespace and returns a negative
            // index when no such header exists, so a header of the same name in another namespace
            // is not found.
            int index = message.Headers.FindHeader(headerName, "http://schemas.valnevik.com/huxley/servicemessageheaders/2010/06/");

            if (index < 0)
            {
                return null;
            }

            return message.Headers.GetHeader<string>(index);
        }

        private static HuxleyConfigurationSettings CreateHuxleyConfigurationSettings()
        {
            var tableUrl = ConfigurationManager.AppSettings.Get("TaxTableContainerUrl"); 
            // TryParse leaves sqlExpressAllowed false when the setting is missing or not a boolean
            // string: "True" or "true" give true, while "yes" gives false.
            bool.TryParse(ConfigurationManager.AppSettings.Get("SqlExpressAllowed"), out var sqlExpressAllowed);

            // The arguments are positional, so their order must match the constructor. Apart from
            // a few literals, the tax table URL and the SQL Express flag read above, every value
            // is null, false or zero.
            return new HuxleyConfigurationSettings(
                string.Empty, // Will make it empty, to skip disklocation check
                default,
                null,
                null,
                false,
                null,
                null,
                null,
                false,
                null,
                null, //alexandria
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                2,
                2000, // Max. size of in-memory data - 2GB   
                null, //idam
                null,
                null,
                0,
                null,
                0,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                tableUrl, //tax tables
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                false, // EnableRetryTableCreateWhileDownloadingTables
                null,
                null,
                null,
                null,
                false,
                null, null, null, null, null, null, false, false, false, false, false, false,
                "https://reports.example/",
                sqlExpressAllowed,
                false, //is use community edition allowed
                null,
                null,
                null,
                ""); 
        }
    }
}

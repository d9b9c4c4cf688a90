/*
 * Creates the object that serves each incoming WCF call and cleans it up afterwards. GetInstance
 * builds fresh configuration settings and then branches on ApplicationContext.IsWindowsService. In
 * the cloud it builds a company file from the message headers or from the caller's claims and
 * wraps it in a server-tier GatewayService. As a Windows service it checks the client's licence
 * version and opens or looks up a local company file. It then calls the optional network service
 * factory or falls back to a GatewayService. A company file opened for a single request on the
 * factory path is stored as an InstanceContext extension, so ReleaseInstance can dispose it along
 * with the service and the thread's cached database connection.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.API.Core;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.IdentityModel.Claims;
using VALNEVIK.Huxley.API.Security.Licensing;
using VALNEVIK.Huxley.BusinessLayer.Core;
using VALNEVIK.Huxley.BusinessLayer.Entities;
using VALNEVIK.Huxley.BusinessLayer.Framework.Core;
using VALNEVIK.Huxley.BusinessLayer.Framework.Utilities;
using VALNEVIK.Huxley.BusinessLayer.Repositories;
using VALNEVIK.Huxley.Cloud.Configuration;
using VALNEVIK.Huxley.CloudContext;
using VALNEVIK.Huxley.Context;
using VALNEVIK.Huxley.DataAccessLayer.Utilities;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.Service.Gateway.Service;
using VALNEVIK.Huxley.Services.API.Entities;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.FileSystem;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Context;
using System.IO;
using VALNEVIK.Huxley.Service.Factory;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.ServiceModel.Server.Instance
{
    /// <summary>
    /// Gets a service implementation instance.
    /// </summary>
    /// <seealso cref="IInstanceProvider" />
    public class ServerInstanceProvider : IInstanceProvider
    {
        private static readonly VersionIndependent.Utilities.Logging.ILogger DiagnosticsLogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cache behind LibraryRoot. It is filled on first access and shared by every provider
        /// instance.
        /// </summary>
        private static string _libraryRoot;
        /// <summary>
        /// This assembly's version. ValidateVersion requires the client licence's ProductVersion to
        /// equal it exactly.
        /// </summary>
        private static readonly Version Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// Optional factory for network-hosted services. When it is null, network calls get a
        /// GatewayService instead and ReleaseInstance does not dispose the returned object.
        /// </summary>
        private readonly Func<IApplication, ICompanyFile, object> _networkServiceFactory;

        /// <summary>
        /// Same as passing a null factory, so network-hosted calls fall back to GatewayService.
        /// </summary>
        public ServerInstanceProvider()
            : this(networkServiceFactory: null)
        {
        }

        public ServerInstanceProvider(Func<IApplication, ICompanyFile, object> networkServiceFactory)
        {
            _networkServiceFactory = networkServiceFactory;
        }

        /// <summary>
        /// WCF calls this for each message that needs a service object.
        /// </summary>
        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            DiagnosticsLogger.Debug("GetInstance(InstanceContext, Message) called.");

            // Settings are rebuilt from CloudConfiguration on every call rather than cached.
            var configurationSettings = CreateHuxleyConfigurationSettings();

            // Any host that is not a Windows service takes the cloud path.
            if (!ApplicationContext.IsWindowsService)
            {
                return GetCloudHostedInstance(message, configurationSettings);
            }

            return GetNetworkHostedInstance(instanceContext, message, configurationSettings);
        }
        
        /// <summary>
        /// Maps the cloud services configuration onto the settings object handed to the application
        /// and gateway. The Trinity and Alexandria settings are built first and passed by position,
        /// and several named settings are fixed to null, false or 0.
        /// </summary>
        private static HuxleyConfigurationSettings CreateHuxleyConfigurationSettings()
        {
            var config = CloudConfiguration.Configuration.HuxleyServicesConfiguration;

            var trinityConfigurationSettings = new TrinityConfigurationSettings(
                config.TrinityApiUrl,
                config.TrinityApiDeveloperKey,
                config.TrinityRequestTimeout);

            var idamSettings = new IdamConfigurationSettings(
                config.HuxleyClientId,
                config.HuxleyClientSecret,
                config.AuthorizationServerHost,
                config.HuxleyServerIdamId,
                config.HuxleyServerIdamSecret);

            var alexandriaConfigurationSettings = new AlexandriaConfigurationSettings(
                config.AlexandriaApiUrl);

            // SqlExpressAllowed comes from appSettings, not from the cloud configuration. TryParse
            // leaves it false when the key is missing or not a valid boolean.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings.Get("SqlExpressAllowed"), out var sqlExpressAllowed);

            return new HuxleyConfigurationSettings(
                config.ActivationServiceUrl,
                config.LoginSessionExpiryInterval,
                config.BankFeedsUrl,
                config.BankFeedsUrlSourceParameter,
                config.RunNewStack,
                config.LiveSuperApiUrl,
                config.PopeyeApiUrl,
                config.PopeyeApiDeveloperKey,
                config.PopeyeInvoiceNotifications,
                trinityConfigurationSettings,
                alexandriaConfigurationSettings,
                config.OnlineEmailQueueName,
                config.OnlineEmailQueueCredentails,
                config.EmailLimitationConfigurationSettings,
                config.CoreServicesApiUrl,
                config.CoreServicesApiCertificateThumbprint,
                attachmentFileSizeLimitInBytes: null,
                merchantConfigApiUrl: config.MerchantConfigServiceApiUrl,
                merchantConfigMaxRetryTimes: config.MerchantConfigServiceRetryTimes,
                merchantConfigRetryInterval: config.MerchantConfigServiceRetryInterval,
                idamSettings: null,
                merchantConfigResourceId: config.MerchantConfigServiceResourceId, //VaultTokenResourceId of MerchantConfigService
                attachmentResourceId: config.AttachmentResourceId,
                maxBankTransactionsForAutomatch: 0,
                payEventApiUrl: config.PayEventUrl,
                httpRequestTimeoutInSeconds: config.HttpRequestTimeoutSeconds,
                stpReadinessCheckUrl: config.StpReadinessCheckUrl,
                payrollLegalEntityFilterUrl: null,
                invoiceFinanceApi: null,
                invoiceFinanceResourceId: null,
                prematchQueueConnectionString: config.BankFeedsAutoMatchQueueConnectionString,
                prematchQueueName: config.BankFeedsAutoMatchQueueName,
                webServiceClientSettings: null,
                taxTableContainerUrl: config.TaxTableContainerUrl,
                stpPayEventStatusUrl: config.StpPayEventStatusUrl,
                purplePayApi: null,
                purplePayResourceId: null,
                taxTableServiceUrl: config.TaxTableServiceUrl,
                flareOnboardingServiceUrl: null,
                flareOnboardingServiceResourceId: null,
                stpDataValidationUrl: null,
                valnevikIdDomain: config.ValnevikIdDomain,
                valnevikReportUrl: config.ValnevikReportUrl,
                isSqlExpressAllowed:sqlExpressAllowed,
                validateInvoiceLayoutProvided: config.ValidateInvoiceLayoutProvided,
                huxleyServerValnevikIdClientId: config.HuxleyServerValnevikIdClientId,
                huxleyServerValnevikIdClientSecret: config.HuxleyServerValnevikIdClientSecret,
                purplePayValnevikIdResourceId: config.PurplePayValnevikIdResourceId,
                auditNotificationServiceBusQueueConnectionString: config.AuditNotificationServiceBusQueueConnectionString,
                auditNotificationServiceBusQueueName: config.AuditNotificationServiceBusQueueName,
                isMatchTransactionByInvoiceNumberAndCustomerNameRuleEnabled: config.IsMatchTransactionByInvoiceNumberAndCustomerNameRuleEnabled,
                isMatchTransactionByBillNumberAndSupplierNameRuleEnabled: config.IsMatchTransactionByBillNumberAndSupplierNameRuleEnabled,
                isMatchTransactionByRefundRuleEnabled: config.IsMatchTransactionByRefundRuleEnabled,
                isMatchTransactionByAvailableInformationRuleEnabled: config.IsMatchTransactionByAvailableInformationRuleEnabled,
                isMatchTransactionForInvoiceOrBillBySameAmountRuleEnabled: config.IsMatchTransactionForInvoiceOrBillBySameAmountRuleEnabled,
                isRecordSuggestionDismissalFilterEnabled: config.IsRecordSuggestionDismissalFilterEnabled,
                paymentInformationIdentificationRules: config.PaymentInformationIdentificationRules,
                paymentInformationIgnoreRules: config.PaymentInformationIgnoreRules,
                appConnectionsUrl: config.AppConnectionsUrl
            );
        }

        /// <summary>
        /// Unlike the overload that takes a message, this one ignores IsWindowsService and goes
        /// down the cloud path with a null message. GetCloudCompanyFile then finds no ClientTime
        /// and throws ArgumentNullException.
        /// </summary>
        public object GetInstance(InstanceContext instanceContext)
        {
            var config = CreateHuxleyConfigurationSettings();

            return GetCloudHostedInstance(null, config);
        }

        /// <summary>
        /// Release mirrors creation. The Windows-service branch disposes factory-made services and
        /// any per-request company file, while the cloud branch disposes the instance only if it is
        /// IDisposable.
        /// </summary>
        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
            if (ApplicationContext.IsWindowsService)
            {
                try
                {
                    ReleaseNetworkOwnedResources(instanceContext, instance);
                }
                finally
                {
                    // This sits in finally so that an exception during disposal above still lets
                    // the thread's cached connection be released and disposed. The ?. covers a
                    // null return.
                    var dbConnection = TlsDbConnectionCache.ReleaseConnection();
                    dbConnection?.Dispose();
                }

                // Returning here keeps the cloud dispose below from running, so a GatewayService
                // created without a factory is not disposed on this path.
                return;
            }

            if (instance is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// Cloud instances always use ServerTierGateway mode and are always flagged as having an
        /// existing session key.
        /// </summary>
        private static object GetCloudHostedInstance(Message message, IHuxleyConfigurationSettings configurationSettings)
        {
            DiagnosticsLogger.Debug("GetCloudHostedInstance(InstanceContext, IHuxleyConfigurationSettings) called.");

            ICompanyFile companyFile = GetCloudCompanyFile(message, configurationSettings);

            return new GatewayService(companyFile.Application, companyFile, hasExistingSessionKey: true, tierMode: TierMode.ServerTierGateway);
        }

        /// <summary>
        /// Builds the cloud company file in one of two ways. If both the CompanyFile and
        /// ApplicationLicenceXml headers are present, it opens the Azure database named by the
        /// CompanyFile id and logs in as Administrator. Otherwise every value comes from the
        /// authenticated caller's claims.
        /// </summary>
        private static ICompanyFile GetCloudCompanyFile(Message message, IHuxleyConfigurationSettings configurationSettings)
        {
            //Reading the V1 application licenses header
            var applicationLicenceXml = message == null ? null : GetHeaderValue(message, "ApplicationLicenceXml");
            var companyFileXml = message == null ? null : GetHeaderValue(message, "CompanyFile");

            var clientTimeStr = message == null ? null : GetHeaderValue(message, "ClientTime");
            // ClientTime is required on both branches below, and a missing header throws before
            // any database work.
            if (string.IsNullOrEmpty(clientTimeStr))
            {
                throw new ArgumentNullException("ClientTime", "Client Time cannot be null");
            }

            // DateTime.Parse throws FormatException on text it cannot read, unlike the TryParse
            // used on the network path.
            var clientTime = DateTime.Parse(clientTimeStr);

            //If the CompanyFileXml and ApplicationLicenseXml Http header could be found.
            //does that mean this is a Flare call.
            if (!string.IsNullOrEmpty(companyFileXml) && !string.IsNullOrEmpty(applicationLicenceXml))
            {
                // The SqlAzure entry must be a format string whose {0} placeholder receives the
                // database id.
                var sqlConnectionStringAzure = System.Configuration.ConfigurationManager.ConnectionStrings["SqlAzure"].ConnectionString;

                //Only Flare will be sending the Guid equivalent of the connection string.
                //The connection string will be built with the database id from the CompanyFileXml,
                //which must be a GUID.
                if (companyFileXml.AsGuid() == null)
                {
                    throw new ArgumentException("The CompanyFile header must be a database id.", "CompanyFile");
                }

                // This line is reached only when the header parsed as a GUID, so only a database
                // id is substituted into the connection string.
                string strSqlDbConnString = string.Format(sqlConnectionStringAzure, companyFileXml);

                // This branch has no data file GUID, so Guid.Empty is used both for the login
                // session and for Build.
                var dataFileGuid = Guid.Empty;

                // The profile is left empty because no file key or product details are available
                // without claims.
                var fileProfile = new FileProfile
                {
                    FileKeyData = new FileKeyData(),
                    ProductProfile = new ProductProfile()
                };

                var applicationBuilder = new CloudApplicationBuilder()
                    .WithApplicationLicenseXml(applicationLicenceXml)
                    .WithConfigurationSetting(configurationSettings)
                    .WithLoginSession(dataFileGuid)
                    .WithConnection(GetConnection(strSqlDbConnString))
                    .WithFileProfile(fileProfile);

                // Build needs the client time and the data file GUID. Both are also used on the
                // claims branch.
                var app = applicationBuilder.Build(clientTime, dataFileGuid);

                // This branch always opens the file as Administrator, because no user name is read
                // here.
                return app.GetCompanyFile("Administrator");
            }

            //Get the claims from the ClaimsPrincipal
            var userClaims = GetClaims();

            // The file key, product profile, licence, login session, connection string, UI access
            // flags, data file GUID and user name all come from the claims.
            var fileKeyData = new FileKeyData
            {
                FileKeyId = userClaims.FileKeyId,
                FileKey = userClaims.FileKey,
                FileCreationDate = userClaims.FileCreationDate
            };

            var productProfile = new ProductProfile
            {
                ComplianceRegion = userClaims.ComplianceRegion,
                ProductCode = userClaims.ProductCode,
                Level = userClaims.ProductLevel
            };

            var claimsFileProfile = new FileProfile
            {
                FileKeyData = fileKeyData,
                ProductProfile = productProfile
            };

            var claimsApplicationBuilder = new CloudApplicationBuilder()
                .WithApplicationLicenseXml(userClaims.ApplicationLicenceXml)
                .WithConfigurationSetting(configurationSettings)
                .WithLoginSession(userClaims.CompanyFileLoginSession)
                .WithConnection(GetConnection(userClaims.DbConnectionString))
                .WithFileProfile(claimsFileProfile)
                .WithUIAccessFlags(userClaims.UIAccessFlags);

            // Unlike the header branch, this branch opens the file under the claimed user name.
            var claimsApp = claimsApplicationBuilder.Build(clientTime, userClaims.DataFileGuid);

            return claimsApp.GetCompanyFile(userClaims.Username);
        }

        /// <summary>
        /// Network path. It reads the licence, the company file path, the session token and the
        /// client time from SOAP headers in the Huxley namespace.
        /// </summary>
        private object GetNetworkHostedInstance(InstanceContext instanceContext, Message message, IHuxleyConfigurationSettings configurationSettings)
        {
            DiagnosticsLogger.Debug("GetNetworkHostedInstance(Message, IHuxleyConfigurationSettings) called.");

            //The new 2-tier supports has different SessionKey requirements.
            // Old   = Must be configured on BOTH the Client & Server.
            // New   = Must be configured on neither the Client nor the Server.
            //
            // This mechanism works in both cases because it considers BOTH scenarios.
            // 
            string applicationLicenceXml = GetHeaderValue(message, "ApplicationLicenceXml");
            string companyFilePath = GetHeaderValue(message, "CompanyFile");
            string sessionKey = GetHeaderValue(message, "SessionToken");

            // A missing or unparsable ClientTime does not fail here. The application gets a null
            // ClientTime instead.
            bool tryParseClientTime = DateTime.TryParse(
                GetHeaderValue(message, "ClientTime"),
                out var clientTime);

            // The licence is parsed before anything else because ValidateVersion throws
            // HuxleyVersionException on a version mismatch. That happens before any database is
            // opened.
            IApplicationLicence applicationLicense = ApplicationLicence.FromXml(applicationLicenceXml);

            //Validate Versions
            ValidateVersion(applicationLicense.ProductVersion);

            // A new Application is created for each request from the server's service factory
            // manager and the freshly built settings.
            var application = new Application(
                ServerServiceFactoryManager.Instance,
                applicationLicense,
                configurationSettings,
                new FileProfileRepository());

            application.ClientTime = tryParseClientTime ? clientTime : (DateTime?)null;
            

            //Get the correct Company File object
            ICompanyFile companyFile = string.IsNullOrWhiteSpace(companyFilePath)
                ? null
                : GetLocalCompanyFile(application, sessionKey, companyFilePath);

            //Get the correct WireService
            return CreateNetworkServiceInstance(instanceContext, application, companyFile, sessionKey);
        }

        /// <summary>
        /// Picks the service object for a network call. With a factory, a company file is required.
        /// If there is no session key, the file was opened for this request only, so it is tied to
        /// the InstanceContext, or disposed at once if the factory throws. A file found through a
        /// session key is left untouched. Without a factory the result is a GatewayService, which
        /// may receive a null company file.
        /// </summary>
        internal object CreateNetworkServiceInstance(
            InstanceContext instanceContext,
            IApplication application,
            ICompanyFile companyFile,
            string requestSessionKey)
        {
            if (_networkServiceFactory != null)
            {
                if (companyFile == null)
                {
                    throw new InvalidOperationException("A company file is required to create a typed wire service.");
                }

                // No session key means GetLocalCompanyFile created a new CompanyFile that this
                // request owns.
                var attachRequestScope = string.IsNullOrEmpty(requestSessionKey);

                try
                {
                    var service = _networkServiceFactory(application, companyFile);

                    // With a null instanceContext no CompanyFileLifetime is added, so release has
                    // nothing to dispose for this file.
                    if (attachRequestScope && instanceContext != null)
                    {
                        instanceContext.Extensions.Add(new CompanyFileLifetime(companyFile));
                    }

                    return service;
                }
                catch
                {
                    // Only a file created for this request is disposed on failure. Session-cached
                    // files stay alive.
                    if (attachRequestScope)
                    {
                        DisposeCompanyFile(companyFile);
                    }

                    throw;
                }
            }

            // hasExistingSessionKey is true only for a session key that is not blank. The mode is
            // TierMode.Old, whereas the cloud path uses ServerTierGateway.
            return new GatewayService(
                application,
                companyFile,
                hasExistingSessionKey: !string.IsNullOrWhiteSpace(requestSessionKey),
                tierMode: TierMode.Old);
        }

        /// <summary>
        /// Disposes the service only when it came from the factory. The company file is disposed in
        /// finally, so a service Dispose that throws still frees the attached file.
        /// </summary>
        internal void ReleaseNetworkOwnedResources(InstanceContext instanceContext, object instance)
        {
            try
            {
                if (_networkServiceFactory != null && instance is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            finally
            {
                DisposeAttachedCompanyFile(instanceContext);
            }
        }

        /// <summary>
        /// The extension is removed before it is disposed, so a second release of the same context
        /// finds nothing and the file is not disposed twice.
        /// </summary>
        private static void DisposeAttachedCompanyFile(InstanceContext instanceContext)
        {
            if (instanceContext == null)
            {
                return;
            }

            var lifetime = instanceContext.Extensions.Find<CompanyFileLifetime>();
            if (lifetime == null)
            {
                return;
            }

            instanceContext.Extensions.Remove(lifetime);
            lifetime.Dispose();
        }

        /// <summary>
        /// Company files that do not implement IDisposable, and null, are ignored.
        /// </summary>
        private static void DisposeCompanyFile(ICompanyFile companyFile)
        {
            var disposable = companyFile as IDisposable;
            if (disposable == null)
            {
                return;
            }

            disposable.Dispose();
        }

        private static void ValidateVersion(Version version)
        {
            if (!Equals(Version, version))
            {
                throw new HuxleyVersionException(version, Version);
            }
        }

        /// <summary>
        /// Resolved through LibraryPathHelper on first access and then cached in _libraryRoot.
        /// </summary>
        private static string LibraryRoot => _libraryRoot ?? (_libraryRoot = new LibraryPathHelper().LibraryRoot);

        /// <summary>
        /// Looks up a header by name in the fixed Huxley namespace and returns null when it is
        /// absent. The message must not be null.
        /// </summary>
        private static string GetHeaderValue(Message message, string headerName)
        {
            int idx = message.Headers.FindHeader(headerName, "http://schemas.valnevik.com/huxley/servicemessageheaders/2010/06/");

            return idx < 0 ? null : message.Headers.GetHeader<string>(idx);
        }

        /// <summary>
        /// Gets the local company file. Any Huxley clients opening a local data file will use
        /// this method to get the company file object.  Any communication to and from the data
        /// file uses the deserialized company file object that is defined in this method.
        /// </summary>
        /// <param name="application">Huxley application.</param>
        /// <param name="sessionKey">The session key.</param>
        /// <param name="libraryPath">The library path.</param>
        /// <returns>
        /// Company file, to service the company file request that the client
        /// sent.
        /// </returns>
        /// <exception cref="HuxleySessionTimeoutException">Missing or timed out session key.</exception>
        private static ICompanyFile GetLocalCompanyFile(IApplication application, string sessionKey, string libraryPath)
        {
            //If there is no session key, then we must create a new CompanyFile object, using the
            //company file path passed in the soap headers (ex. C:\VALNEVIK\Data\MyCompany.myox)
            if (string.IsNullOrEmpty(sessionKey))
            {
                // A relative path becomes absolute under LibraryRoot before the database
                // information is looked up.
                libraryPath = GetAbsoluteLibraryPath(libraryPath);

                // The same appSettings flag as in CreateHuxleyConfigurationSettings, read again
                // here and passed along with the path.
                bool.TryParse(System.Configuration.ConfigurationManager.AppSettings.Get("SqlExpressAllowed"), out var sqlExpressAllowed);

                var connection = DatabaseInformationHelper
                    .GetDatabaseInformation(libraryPath, sqlExpressAllowed)
                    .CreateConnection();

                ISAPIFileProfile fileProfile;
                try
                {
                    // The profile is read over the same connection that the new CompanyFile will
                    // use.
                    fileProfile = GetLocalFileProfile(libraryPath, connection);
                }
                catch
                {
                    // If reading the profile fails, the newly created connection is disposed
                    // before rethrowing so it is not left open.
                    connection.Dispose();
                    throw;
                }

                // A file opened here is not added to CompanyFileSessionCache.
                // CreateNetworkServiceInstance decides its lifetime.
                return new CompanyFile(
                    application,
                    connection,
                    new LocalServiceContext(),
                    fileProfile: fileProfile);
            }

            //Else there was session key, and that means that a company file object already exists.  So we
            //just need to find the object in the session cache, and return it.
            return CompanyFileSessionCache.GetSession(sessionKey) ?? throw new HuxleySessionTimeoutException();
        }

        /// <summary>
        /// Gets an absolute version of the specified relative library path.
        /// If <paramref name="libraryRelativePath"/> specifies a UNC path it is returned unchanged.
        /// Otherwise <paramref name="libraryRelativePath"/> is assumed to specify a path relative
        /// to the <see cref="LibraryRoot"/> and an absolute path is returned.
        /// </summary>
        /// <param name="libraryRelativePath">
        /// A path to an alexandria library or a relative path to an alexandria library.  If libraryPath is a UNC
        /// path it is assumed to be unchanging and is returned as is.
        /// </param>
        /// <returns>An absolute path to the specified alexandria library.</returns>
        private static string GetAbsoluteLibraryPath(string libraryRelativePath)
        {
            string absoluteLibraryPath = libraryRelativePath;

            // Example: with LibraryRoot set to C:\Lib, "\Acme\File" and "Acme\File" both become
            // C:\Lib\Acme\File. "\\srv\share\File" and "D:\File" are returned unchanged.
            if (!libraryRelativePath.StartsWith(@"\\") && (libraryRelativePath.StartsWith(@"\") || !Path.IsPathRooted(libraryRelativePath)))
            {
                // Leading backslashes are trimmed because Path.Combine returns a rooted second
                // argument on its own and would drop LibraryRoot.
                absoluteLibraryPath = Path.Combine(LibraryRoot, libraryRelativePath.TrimStart('\\'));
            }

            return absoluteLibraryPath;
        }

        /// <summary>
        /// Gets the FileProfile for the Local datafile.
        /// </summary>
        /// <param name="libraryPath">Library Path of the Provider</param>
        /// <param name="connection">The connection.</param>
        /// <returns>File Profile details of the datafile.</returns>
        private static ISAPIFileProfile GetLocalFileProfile(string libraryPath, IConnection connection)
        {
            var unitOfWorkProvider = new UnitOfWorkProvider();

            // The unit of work is disposed once the profile has been read. The second argument is
            // passed as true.
            using (var unitOfWork = unitOfWorkProvider.GetUnitOfWork(connection, true))
            {
                return new FileProfileRepository().GetCompanyFileProfile(unitOfWork);
            }
        }

        /// <summary>
        /// Reads claims from Thread.CurrentPrincipal, so the claims identity must already be set on
        /// the calling thread. A missing CompanyFileSessionId claim is treated as an expired login
        /// session, and the claim types that are present get logged.
        /// </summary>
        private static CompanyUserClaims GetClaims()
        {
            var identity = Thread.CurrentPrincipal.Identity;

            var claimsIdentity = identity as IClaimsIdentity;
            if (claimsIdentity == null)
            {
                // The check is by type, so a non-claims identity fails here before authentication
                // is checked.
                throw new InvalidOperationException("The current identity is not an IClaimsIdentity");
            }

            if (!identity.IsAuthenticated)
            {
                throw new InvalidOperationException("The user is not authenticated.");
            }

            var claimsCollection = claimsIdentity.Claims;

            if (!claimsCollection.Any(c => c.ClaimType == "http://valnevik/CompanyFileSessionId"))
            {
                DiagnosticsLogger.Information(
                    "Huxley LoginSession has expired. CompanyFileSessionId doesn't exist in the Claims. ClaimTypes: {0}",
                    claimsCollection.Select(c => c.ClaimType).ConvertToString());

                throw new HuxleySessionTimeoutException();
            }

            // CompanyUserClaims is built from the full claims collection once the session claim is
            // known to exist.
            return new CompanyUserClaims(claimsCollection);
        }

        /// <summary>
        /// Returns a SQL connection based on the connection string.
        /// </summary>
        /// <param name="connectionString">Connection String</param>
        /// <returns>Sql Connection</returns>
        private static SqlAzureConnection GetConnection(string connectionString)
        {
            // The retry count and interval used when opening the database come from the services
            // configuration.
            var config = CloudConfiguration.Configuration.HuxleyServicesConfiguration;
            return new SqlAzureConnection(connectionString, config.DatabaseOpenRetryCount, config.DatabaseOpenRetryIntervalMilliseconds);
        }

        /// <summary>
        /// InstanceContext extension that holds a per-request company file so release can find and
        /// dispose it. Attach and Detach do nothing, so removing it from the context does not
        /// dispose the file by itself.
        /// </summary>
        private sealed class CompanyFileLifetime : IExtension<InstanceContext>, IDisposable
        {
            private ICompanyFile _companyFile;

            public CompanyFileLifetime(ICompanyFile companyFile)
            {
                _companyFile = companyFile;
            }

            public void Attach(InstanceContext owner)
            {

            }

            public void Detach(InstanceContext owner)
            {

            }

            public void Dispose()
            {
                ServerInstanceProvider.DisposeCompanyFile(_companyFile);
                // Clearing the field means a repeated Dispose passes null to DisposeCompanyFile,
                // which then does nothing.
                _companyFile = null;
            }
        }
    }
}

/*
 * Configures every hosted service according to its running mode. ApplyConfiguration, which WCF
 * runs while the host is constructed, adds one endpoint per service contract. In a Windows service
 * those endpoints use network-mode credentials and binding at a .svc address. Otherwise they use a
 * federated binding, the single HTTPS base address unless the app-service-host check is true, and
 * a machine certificate. It then sets per-call instancing, the instance provider, endpoint
 * behaviors, optional operation delays and open throttling, while InitializeRuntime at Open adds
 * federated credentials only outside a Windows service.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.Utilities.ARLive;
using VALNEVIK.Huxley.Utilities.Context;
using Microsoft.IdentityModel.Tokens;
using VALNEVIK.Huxley.Cloud.Configuration;
using VALNEVIK.Huxley.ServiceModel.Behavior;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.ServiceModel.Compression;
using VALNEVIK.Huxley.ServiceModel.Helpers;
using VALNEVIK.Huxley.ServiceModel.Server.Analytics;
using VALNEVIK.Huxley.ServiceModel.Server.Behavior;
using VALNEVIK.Huxley.ServiceModel.Server.Instance;
using VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess;
using HuxleyApplicationContext = VALNEVIK.Huxley.VersionIndependent.Utilities.Context.ApplicationContext;

namespace VALNEVIK.Huxley.ServiceModel.Server.ServiceHost
{
    public class HuxleyServiceHost : System.ServiceModel.ServiceHost
    {
        public HuxleyServiceHost(Type serviceType, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
        }

        /// <summary>
        /// Runs when the host opens, after ApplyConfiguration. In a Windows service it leaves in
        /// place the network-mode credentials and authorization manager that ApplyConfiguration
        /// installed.
        /// </summary>
        protected override void InitializeRuntime()
        {
            //Initialisation of ServiceCredentials and ServiceAuthorizationManager is only required for living service type
            if (HuxleyApplicationContext.IsWindowsService)
            {
                base.InitializeRuntime();
                return;
            }

            if (!BindingHelper.Instance.UseBasicHttpBinding)
            {
                // Hosts that are neither a Windows service nor on basic HTTP get federated
                // credentials, a custom authorization manager and Custom principal mode before the
                // runtime is built.
                FederatedServiceCredentials.ConfigureServiceHost(this);
                Authorization.ServiceAuthorizationManager = new CustomIdentityModelServiceAuthorizationManager();
                Authorization.PrincipalPermissionMode = PrincipalPermissionMode.Custom;
            }

            base.InitializeRuntime();
        }

        private void ReplaceServiceCredentials()
        {
            NetworkModeServiceCredentials.ConfigureServiceHost(this);
        }

        protected override void ApplyConfiguration()
        {
            // The base call runs first so that configuration-file settings are in place before
            // endpoints and behaviors are added below.
            base.ApplyConfiguration();
            var contractTypes = ServiceContractDescriptionHelper.FindServiceContractTypes(Description.ServiceType);
            // A service type with no contract would get no endpoints, so construction fails here
            // instead.
            if (contractTypes == null || contractTypes.Length == 0)
            {
                throw new InvalidOperationException("Unable to find the service type for " + Description.ServiceType);
            }

            if (HuxleyApplicationContext.IsWindowsService)
            {
                ReplaceServiceCredentials();
                var baseServerAddress = ServerHostingHelper.BaseServerAddress;
                // A service type named Foo gives BaseServerAddress followed directly by "Foo.svc",
                // with no separator added.
                string serviceName = $"{Description.ServiceType.Name}.svc";
                string serviceUrlAddress = baseServerAddress + serviceName;
                var networkModeBinding = BindingHelper.Instance.CreateHuxleyServerNetworkModeBinding();
                foreach (var type in contractTypes)
                {
                    AddServiceEndpoint(type, networkModeBinding, new Uri(serviceUrlAddress));
                }
            }
            else
            {
                var companyFileIdentityProviderUrl = CloudConfiguration.Configuration.HuxleyServicesConfiguration.CompanyFileIdentityProviderUrl;
                var valnevikIdentityProviderUrl = CloudConfiguration.Configuration.ValnevikIdentityProviderUrl;

                var binding = BindingHelper.Instance.CreateHuxleyServerBindingWif(
                    valnevikIdentityProviderUrl,
                    companyFileIdentityProviderUrl);

                var appServiceHost = EnvironmentExtensions.IsAppServiceHost();
                Uri endpointAddress = null;
                if (!appServiceHost)
                {
                    // Single throws unless exactly one base address uses https, so these hosts
                    // need exactly one HTTPS base address.
                    endpointAddress = BaseAddresses.Single(uri => uri.Scheme == "https");
                }

                foreach (var type in contractTypes)
                {
                    // An empty address makes each endpoint relative, placing it at the host's base
                    // address for the binding's scheme.
                    AddServiceEndpoint(type, binding, appServiceHost ? string.Empty : endpointAddress.AbsoluteUri);
                }

                if (!BindingHelper.Instance.UseBasicHttpBinding)
                {
                    var serviceCertSubjectName = CloudConfiguration.Configuration.HuxleyServicesConfiguration.ServiceCertificateSubjectName;
                    // The certificate is looked up by subject name in the local machine's personal
                    // store. This step is skipped for basic HTTP binding.
                    this.Credentials.ServiceCertificate.SetCertificate(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.X509FindType.FindBySubjectName, serviceCertSubjectName);
                }
            }

            // These run only after the endpoints exist, because AddHuxleyBehaviors adds a behavior
            // to each endpoint present at that moment.
            ConfigureDefaultServiceBehavior();
            ConfigureServiceDelaysBehaviour();
            ConfigureThrottlingServiceBehavior();
        }

        private void ConfigureDefaultServiceBehavior()
        {
            var serviceBehavior = Description.Behaviors.Find<ServiceBehaviorAttribute>();
            if (serviceBehavior == null)
            {
                serviceBehavior = new ServiceBehaviorAttribute();
                Description.Behaviors.Add(serviceBehavior);
            }
            // PerCall makes WCF ask the instance provider for a new service object on every call.
            serviceBehavior.InstanceContextMode = InstanceContextMode.PerCall;
            serviceBehavior.ConcurrencyMode = ConcurrencyMode.Single;
            // Any accepts a message whatever its To address, so it still reaches an endpoint when
            // the address the caller used differs from the endpoint's own.
            serviceBehavior.AddressFilterMode = AddressFilterMode.Any;
            serviceBehavior.IncludeExceptionDetailInFaults = CloudConfiguration.Configuration.IncludeExceptionDetailInFaults;

            AddHuxleyBehaviors();
        }

        private void ConfigureThrottlingServiceBehavior()
        {
            ServiceThrottlingBehavior serviceThrottlingBehavior = Description.Behaviors.Find<ServiceThrottlingBehavior>();

            if (serviceThrottlingBehavior == null)
            {
                serviceThrottlingBehavior = new ServiceThrottlingBehavior();
                Description.Behaviors.Add(serviceThrottlingBehavior);
            }

            // Setting all three limits to Int32.MaxValue effectively removes WCF throttling for
            // this host.
            serviceThrottlingBehavior.MaxConcurrentCalls = Int32.MaxValue;
            serviceThrottlingBehavior.MaxConcurrentSessions = Int32.MaxValue;
            serviceThrottlingBehavior.MaxConcurrentInstances = Int32.MaxValue;
        }

        private void ConfigureServiceDelaysBehaviour()
        {
            var config = CloudConfiguration.Configuration;

            // Delays are added only when operations are listed and the delay is positive. Zero
            // seconds or a blank list leaves the host unchanged.
            if (string.IsNullOrWhiteSpace(config.DelayedServiceOperations) || config.ServiceDelayTimeSeconds <= 0) 
            {
                return;
            }

            var delayBehavior = Description.Behaviors.Find<DelayBehaviorExtension>();

            // An existing DelayBehaviorExtension, such as one loaded from configuration, is kept
            // as it is.
            if (delayBehavior == null)
            {
                delayBehavior = new DelayBehaviorExtension(
                    DelayBehaviorExtensionElement.CreateFromString(
                        config.DelayedServiceOperations,
                        config.ServiceDelayTimeSeconds));

                Description.Behaviors.Add(delayBehavior);
            }
        }

        /// <summary>
        /// Creates an instance of the Instance Provider assigned for the Windows Service
        /// </summary>
        /// <returns></returns>
        protected virtual IInstanceProvider CreateInstanceProvider()
        {
            // Derived hosts override this. It is called from AddHuxleyBehaviors during
            // ApplyConfiguration, which can run inside the base constructor.
            return new ServerInstanceProvider();
        }

        /// <summary>
        /// Adds the behaviors specific to the Huxley Service
        /// </summary>
        protected virtual void AddHuxleyBehaviors()
        {
            //Add the custom ServerInstanceProvider to our service
            var instanceProvider = CreateInstanceProvider();

            // The behavior collection is keyed by type, so adding a second HuxleyServiceBehavior
            // would throw; TypedWireServiceHost therefore removes this one before adding its own.
            Description.Behaviors.Add(new HuxleyServiceBehavior(instanceProvider));

            //Add our custom behavior which holds message headers and mime handlers
            foreach (var endpoint in Description.Endpoints)
            {
                endpoint.Behaviors.Add(new HuxleyEndpointBehavior(
                    new Huxley.Utilities.ServiceContext.LocalServiceContext(),
                    Huxley.Utilities.Context.ConfigurationHelper.Instance));
            }
        }
    }

    public class HuxleyServiceHostFactory : ServiceHostFactory
    {
        /// <summary>
        /// Static field initializers run before the static constructor body, so Logger is ready if
        /// SDK initialization fails.
        /// </summary>
        private static Huxley.VersionIndependent.Utilities.Logging.ILogger Logger = Huxley.VersionIndependent.Utilities.Logging.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs once per AppDomain before the factory is first used. If initializing with the
        /// configured key throws, the error is logged and the SDK is initialized with null rather
        /// than letting the exception leave the static constructor.
        /// </summary>
        static HuxleyServiceHostFactory()
        {
            try
            {
                FeatureToggleClient.SplitSdk.Initialize(CloudConfiguration.Configuration.HuxleyServicesConfiguration.SplitIoApiKey);
            }
            catch (Exception ex)
            {
                Logger.ErrorException("[HuxleyServiceHostFactory] Failed to initialize SplitIO. The SDK is not available.", ex);
                FeatureToggleClient.SplitSdk.Initialize(null);
            }
        }

        protected override System.ServiceModel.ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            return CreateHuxleyServiceHost(serviceType, baseAddresses);
        }

        /// <summary>
        /// Passes no base addresses. In the non-Windows-service path the https lookup in
        /// ApplyConfiguration then throws unless the app-service-host check is true.
        /// </summary>
        public HuxleyServiceHost CreateServiceHost(Type serviceType)
        {
            return CreateHuxleyServiceHost(serviceType);
        }

        private static HuxleyServiceHost CreateHuxleyServiceHost(Type serviceType, params Uri[] baseAddresses)
        {
            // The logging error handler is added by the initializer, after the constructor has
            // already run ApplyConfiguration.
            return new HuxleyServiceHost(serviceType, baseAddresses)
            {
                Description =
                {
                    Behaviors =
                    {
                        new LoggingErrorHandlerBehavior(new ExceptionWatcher())
                    }
                }
            };
        }
    }
}

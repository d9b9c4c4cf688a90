/*
 * Configures a WCF service host for two modes, chosen by whether the application runs as a Windows
 * service. ApplyConfiguration adds one endpoint per service contract: a network-mode binding at
 * the server base address plus "<TypeName>.svc", or else the OAuth binding at the base address
 * matching the configured scheme. It then applies per-call instancing, unlimited throttling and
 * optional operation delays. InitializeRuntime adds the custom service and endpoint behaviors
 * before the base builds the dispatcher. Outside Windows-service mode, and unless the basic HTTP
 * binding is used, it also installs the company-file OAuth authorization manager with custom
 * principal handling.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.Cloud.Configuration;
using VALNEVIK.Huxley.ServiceModel.Behavior;
using VALNEVIK.Huxley.ServiceModel.Compression;
using VALNEVIK.Huxley.ServiceModel.Helpers;
using VALNEVIK.Huxley.ServiceModel.Server.Behavior;
using VALNEVIK.Huxley.ServiceModel.Server.Instance;
using VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Context;

namespace VALNEVIK.Huxley.ServiceModel.Server.ServiceHost
{
    public class HuxleyServiceHostOAuth : System.ServiceModel.ServiceHost
    {
        private readonly IInstanceProvider _instanceProvider;
        /// <summary>
        /// This is evaluated once per process and used only when configuration gives no role
        /// instance id.
        /// </summary>
        private static readonly Lazy<string> HostName = new Lazy<string>(() => Environment.MachineName);

        public HuxleyServiceHostOAuth(Type serviceType, params Uri[] baseAddresses)
            : this(serviceType, null, baseAddresses)
        {
        }

        public HuxleyServiceHostOAuth(Type serviceType, IInstanceProvider instanceProvider, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
            // The field is assigned after the base constructor has finished, and it is read only
            // later in InitializeRuntime.
            _instanceProvider = instanceProvider;
        }

        protected override void InitializeRuntime()
        {
            // Behaviors must be added before base.InitializeRuntime, which builds the dispatch
            // runtime from the description.
            AddHuxleyBehaviors();

            if (ApplicationContext.IsWindowsService)
            {
                base.InitializeRuntime();
            }
            else
            {
                // With the basic HTTP binding, the OAuth manager is not installed and the default
                // authorization is used.
                if (!BindingHelper.Instance.UseBasicHttpBinding)
                {
                    var logger = IoC.Resolve<RedisLogger.Batched.IBatchLogger>();
                    var cloudConfiguration = IoC.Resolve<ICloudConfiguration>();

                    // A missing services section yields -1, which switches off analytics in the
                    // authorization manager.
                    var elapsedTimeLogThreshold = cloudConfiguration.HuxleyServicesConfiguration != null ?
                        cloudConfiguration.HuxleyServicesConfiguration.AnalyticsOAuthCheckAccessElapsedTimeThresholdMs : -1;
                    Authorization.ServiceAuthorizationManager = new CompanyFileOAuthAuthorizationManager(logger,
                        cloudConfiguration.RoleEnvironmentInstanceId ?? HostName.Value,
                        cloudConfiguration.RoleEnvironmentDeploymentId,
                        elapsedTimeLogThreshold);
                    // Custom mode is set together with the OAuth manager, which sets the thread
                    // principal and security context itself.
                    Authorization.PrincipalPermissionMode = PrincipalPermissionMode.Custom;
                }

                base.InitializeRuntime();
            }
        }

        private void ReplaceServiceCredentials()
        {
            NetworkModeServiceCredentials.ConfigureServiceHost(this);
        }

        protected override void ApplyConfiguration()
        {
            base.ApplyConfiguration();
            // The base configuration runs first. A service type with no service contract stops
            // host construction with an exception.
            var contractTypes = ServiceContractDescriptionHelper.FindServiceContractTypes(Description.ServiceType);
            if (!contractTypes.Any())
            {
                throw new InvalidOperationException("Unable to find the service type for " + Description.ServiceType);
            }

            if (ApplicationContext.IsWindowsService)
            {
                // Note: Needed for network mode communication
                ReplaceServiceCredentials();

                string baseServerAddress = ServerHostingHelper.BaseServerAddress;
                string serviceName = $"{Description.ServiceType.Name}.svc";
                var serviceUrlAddress = baseServerAddress + serviceName;

                var binding = BindingHelper.Instance.CreateHuxleyServerNetworkModeBinding();
                foreach (var contractType in contractTypes)
                {
                    AddServiceEndpoint(contractType, binding, new Uri(serviceUrlAddress));
                }
            }
            else
            {
                // The scheme defaults to "https" unless an app setting overrides it.
                var scheme = IoC.Resolve<IConfigurationHelper>().GetAppSetting("testingHuxleyServerUriScheme", "https");
                var binding = IoC.Resolve<IBindingHelper>().CreateHuxleyServerBindingOAuth();
                bool isAppServiceHost = EnvironmentExtensions.IsAppServiceHost();
                Uri baseAddress = null;

                if (!isAppServiceHost)
                {
                    // Single throws unless exactly one base address uses that scheme, so zero or
                    // duplicate matches stop configuration.
                    baseAddress = BaseAddresses.Single(uri => uri.Scheme == scheme);
                }

                foreach (var contractType in contractTypes)
                {
                    // An App Service host gets an empty relative address, so each endpoint sits at
                    // the base address supplied by hosting.
                    AddServiceEndpoint(contractType, binding,
                               isAppServiceHost ? string.Empty : baseAddress.AbsoluteUri);
                }
            }

            // Add the default behaviours
            ConfigureDefaultServiceBehavior();
            // Delay behavior is added before throttling, and both run after the endpoints exist.
            ConfigureServiceDelaysBehaviour();
            ConfigureThrottlingServiceBehavior();
        }

        private void ConfigureDefaultServiceBehavior()
        {
            var serviceBehaviorAttribute = Description.Behaviors.Find<ServiceBehaviorAttribute>();
            if (serviceBehaviorAttribute == null)
            {
                serviceBehaviorAttribute = new ServiceBehaviorAttribute();
                Description.Behaviors.Add(serviceBehaviorAttribute);
            }

            serviceBehaviorAttribute.InstanceContextMode = InstanceContextMode.PerCall;
            serviceBehaviorAttribute.ConcurrencyMode = ConcurrencyMode.Single;
            // PerCall gives each call its own service instance. AddressFilterMode.Any accepts
            // messages whose To address differs from the endpoint address.
            serviceBehaviorAttribute.AddressFilterMode = AddressFilterMode.Any;

            var cloudConfiguration = IoC.Resolve<ICloudConfiguration>();

            // Exception details are only ever switched on here, never off, so a value already set
            // on the attribute is kept.
            if (cloudConfiguration.IncludeExceptionDetailInFaults)
            {
                serviceBehaviorAttribute.IncludeExceptionDetailInFaults = true;
            }
        }

        private void ConfigureThrottlingServiceBehavior()
        {
            var serviceThrottlingBehavior = Description.Behaviors.Find<ServiceThrottlingBehavior>();
            if (serviceThrottlingBehavior == null)
            {
                serviceThrottlingBehavior = new ServiceThrottlingBehavior();
                Description.Behaviors.Add(serviceThrottlingBehavior);
            }
            // All three limits are set to Int32.MaxValue, which leaves concurrency unbounded by
            // WCF throttling.
            serviceThrottlingBehavior.MaxConcurrentCalls = Int32.MaxValue;
            serviceThrottlingBehavior.MaxConcurrentSessions = Int32.MaxValue;
            serviceThrottlingBehavior.MaxConcurrentInstances = Int32.MaxValue;
        }

        private void ConfigureServiceDelaysBehaviour()
        {
            var cloudConfiguration = IoC.Resolve<ICloudConfiguration>();
            // Delays need both a non-blank operation list and a positive number of seconds.
            // Otherwise nothing is added.
            if (string.IsNullOrWhiteSpace(cloudConfiguration.DelayedServiceOperations) || cloudConfiguration.ServiceDelayTimeSeconds <= 0)
            {
                return;
            }
            var behaviorExtension = Description.Behaviors.Find<DelayBehaviorExtension>();

            // An existing delay behavior is kept as it is, and configuration is not applied to it.
            if (behaviorExtension == null)
            {
                behaviorExtension = new DelayBehaviorExtension(
                    DelayBehaviorExtensionElement.CreateFromString(cloudConfiguration.DelayedServiceOperations, cloudConfiguration.ServiceDelayTimeSeconds));
                Description.Behaviors.Add(behaviorExtension);
            }
        }

        private void AddHuxleyBehaviors()
        {
            // An injected provider takes precedence. Otherwise the network-mode or cloud OAuth
            // provider is chosen by the application mode.
            var instanceProvider = _instanceProvider ?? (ApplicationContext.IsWindowsService ? (IInstanceProvider)new ServerInstanceProviderNetworkModeOAuth() : new ServerInstanceProviderCloudOAuth());
            Description.Behaviors.Add(new HuxleyServiceBehavior(instanceProvider));
            AddSubDomainServiceBehaviors();

            foreach (var serviceEndpoint in Description.Endpoints)
            {
                // Each endpoint present when the runtime initializes gets its own behavior with a
                // fresh LocalServiceContext.
                serviceEndpoint.Behaviors.Add(new HuxleyEndpointBehavior(new LocalServiceContext(), ConfigurationHelper.Instance));
            }
        }

        /// <summary>
        /// This virtual hook is empty here. It runs after the service behavior is added and before
        /// endpoint behaviors are attached.
        /// </summary>
        protected virtual void AddSubDomainServiceBehaviors()
        {
        }
    }
}

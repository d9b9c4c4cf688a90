/*
 * Builds OAuth-enabled service hosts for WCF activation. The static constructor runs once per
 * AppDomain: it initializes the feature-toggle SDK and installs a dynamic assembly resolver. Each
 * instance raises the process-wide HTTP connection limit when configuration asks for more. Every
 * host it creates gets an optional instance provider from the injected resolver and a logging
 * error-handler behavior. Subclasses can replace the service type, the resolver, or how the host
 * object is constructed.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.ARLive.Dynamic.Resolver;
using VALNEVIK.Huxley.ServiceModel.Behavior;
using VALNEVIK.Huxley.Cloud.Configuration;
using VALNEVIK.Huxley.Service.Gateway.Service;
using SplitSdk = VALNEVIK.Huxley.Utilities.ARLive.FeatureToggleClient.SplitSdk;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;
using ILogger = VALNEVIK.Huxley.VersionIndependent.Utilities.Logging.ILogger;

namespace VALNEVIK.Huxley.ServiceModel.Server.ServiceHost
{
    public class HuxleyServiceHostFactoryOAuth : ServiceHostFactory
    {
        private static readonly ILogger Logger;
        private readonly Type _serviceTypeOverride;
        private readonly Func<Type, IInstanceProvider> _instanceProviderResolver;

        static HuxleyServiceHostFactoryOAuth()
        {
            Logger = LogManager.GetCurrentClassLogger();

            try
            {
                // If reading the API key or starting the SDK throws, the failure is logged and the
                // SDK is initialized with null instead, so callers still find it initialized.
                SplitSdk.Initialize(CloudConfiguration.Configuration.HuxleyServicesConfiguration.SplitIoApiKey);
            }
            catch (Exception ex)
            {
                Logger.ErrorException("[HuxleyServiceHostFactoryOAuth] Failed to initialize SplitIO. The SDK is not available.", ex);
                SplitSdk.Initialize(null);
            }

            // Install the DynamicAssemblyResolver so that unresolved assemblies can be resolved
            AppDomain.CurrentDomain.AssemblyResolve += new DynamicAssemblyResolver().ResolveEventHandler;
        }

        /// <summary>
        /// The public constructor used for activation supplies no override, so hosts are built for
        /// GatewayService with no injected instance provider.
        /// </summary>
        public HuxleyServiceHostFactoryOAuth()
            : this(null, null)
        {
        }

        protected HuxleyServiceHostFactoryOAuth(Type serviceTypeOverride, Func<Type, IInstanceProvider> instanceProviderResolver)
        {
            _serviceTypeOverride = serviceTypeOverride;
            _instanceProviderResolver = instanceProviderResolver;

            SetServicePointConnectionLimit();
        }

        private static void SetServicePointConnectionLimit()
        {
            try
            {
                // The limit is only ever raised, never lowered. For example, a current limit of 10
                // and a configured 50 gives 50, while a configured 5 leaves it at 10. Any
                // exception, such as missing configuration, is ignored.
                if (ServicePointManager.DefaultConnectionLimit < CloudConfiguration.Configuration.HuxleyServicesConfiguration.ServicePointConnectionLimit)
                {
                    ServicePointManager.DefaultConnectionLimit = CloudConfiguration.Configuration.HuxleyServicesConfiguration.ServicePointConnectionLimit;
                }
            }
            catch
            {
                // it is not essential to succeed
            }
        }

        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            // The activation constructor string is ignored. The service type comes from the
            // override, or else GatewayService.
            return CreateServiceHost(_serviceTypeOverride ?? typeof(GatewayService), baseAddresses);
        }

        protected override System.ServiceModel.ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            return CreateHuxleyServiceHost(serviceType, baseAddresses);
        }

        public HuxleyServiceHostOAuth CreateServiceHost(Type serviceType)
        {
            // This entry point passes no base addresses, because the params array is empty.
            return CreateHuxleyServiceHost(serviceType);
        }

        private HuxleyServiceHostOAuth CreateHuxleyServiceHost(Type serviceType, params Uri[] baseAddresses)
        {
            // Without a resolver the provider is null, and the host then chooses its own default
            // provider when its runtime is initialized.
            var instanceProvider = _instanceProviderResolver == null ? null : _instanceProviderResolver(serviceType);

            var serviceHost = CreateServiceHostInstance(serviceType, instanceProvider, baseAddresses);

            // Every host built through this factory gets this behavior, whichever entry point
            // created it.
            serviceHost.Description.Behaviors.Add(new LoggingErrorHandlerBehavior(new ExceptionWatcher()));
            return serviceHost;
        }

        /// <summary>
        /// This is a virtual hook so derived factories can build a different host subclass. A null
        /// provider selects the constructor that leaves the choice to the host.
        /// </summary>
        protected virtual HuxleyServiceHostOAuth CreateServiceHostInstance(Type serviceType, IInstanceProvider instanceProvider, Uri[] baseAddresses)
        {
            return instanceProvider == null ? new HuxleyServiceHostOAuth(serviceType, baseAddresses) : new HuxleyServiceHostOAuth(serviceType, instanceProvider, baseAddresses);
        }
    }
}

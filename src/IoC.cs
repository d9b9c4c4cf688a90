/*
 * Builds and holds the process-wide Autofac container for the hosted ServiceModel service and
 * offers static resolve helpers over it. RegisterServices supplies the registrations,
 * CreateContainer builds a container from them, and InitializeContainer creates it once under a
 * lock with a double null check. The container is stored both in the private Container property
 * and in AutofacHostFactory.Container, which the resolve helpers read; SetContainer replaces both
 * under the same lock. On App Service hosts the auditor and trusted-issuer table provider are
 * registered under names, elsewhere unkeyed, and the resolve paths check for the name before
 * falling back. Every public resolve helper calls InitializeContainer first, so the container is
 * built lazily on first use.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Web;
using Autofac;
using Autofac.Core;
using Autofac.Integration.Wcf;
using AR.Cloud.Common.Audit;
using AR.Cloud.Common.Classic.Storage.Table;
using Microsoft.WindowsAzure.Storage;
using VALNEVIK.AccountRight.Cloud.Auth.Http;
using VALNEVIK.AccountRight.Cloud.Auth.OAuth;
using VALNEVIK.Huxley.ApplicationServices.Container.API.Events;
using VALNEVIK.Huxley.CloudContext;
using VALNEVIK.Huxley.Cloud.Configuration;
using VALNEVIK.Huxley.ServiceModel.Compression;
using VALNEVIK.Huxley.ServiceModel.Server.Analytics;
using VALNEVIK.Huxley.Service.Gateway.API;
using VALNEVIK.Huxley.Service.Gateway.Service;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.Utilities.EventEmitter;
using VALNEVIK.Huxley.Utilities.DataPlatformTelemetry;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Network;
using VALNEVIK.RedisLogger.Batched;
using VALNEVIK.RedisLogger.Redis;
using Valnevik.ServiceModel.LiveDirectory;

namespace VALNEVIK.Huxley.ServiceModel.Server
{
    /// <summary>
    /// Autofac setup for the Huxley ServiceModel microservice.
    /// </summary>
    public static class IoC
    {
        /// <summary>
        /// Logger registered for diagnostic messages within the Huxley ServiceModel's IoC setup.
        /// </summary>
        private static readonly ILogger DiagnosticsLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Object used for locking when initializing the container.
        /// </summary>
        private static readonly object InitializeContainerLock = new object();

        /// <summary>
        /// The name of the keyed IAuditor registration. The unkeyed registration serves non-App Service callers.
        /// </summary>
        public const string AuditorRegistrationName = "servicemodel-storage-auditor";

        /// <summary>
        /// The name of the keyed <see cref="ICloudTableProvider"/> registration for the trusted issuer table.
        /// </summary>
        public const string TrustedIssuerTableProviderRegistrationName = "servicemodel-trusted-issuer-table";

        /// <summary>
        /// The hosted Autofac container resolved by ServiceModel.
        /// </summary>
        private static IContainer Container { get; set; }

        /// <summary>
        /// Registers all of the services required for the hosted microservice.
        /// </summary>
        public static void RegisterServices(ContainerBuilder builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            // The auditor's factory resolves INetworkUnavailableRetryAction only when an IAuditor
            // is requested, so it does not matter that the retry action is registered further down
            // this method.
            RegisterAuditor(builder);

            // Registered as existing instances, so these configuration objects are read from
            // CloudConfiguration.Configuration once, when RegisterServices runs, and every resolve
            // returns that same object.
            builder
                .RegisterInstance(CloudConfiguration.Configuration.HuxleyServicesConfiguration)
                .As<IHuxleyServicesConfiguration>();

            builder
                .RegisterInstance(BindingHelper.Instance)
                .As<IBindingHelper>();

            builder
                .RegisterInstance(ConfigurationHelper.Instance)
                .As<IConfigurationHelper>();

            builder
                .RegisterInstance(CloudConfiguration.Configuration)
                .As<ICloudConfiguration>();

            // No lifetime modifier, so Autofac's default instance-per-dependency gives each
            // resolve a new GatewayService with its constructor arguments supplied from this
            // container.
            builder
                .RegisterType<GatewayService>()
                .As<IGatewayService>();

            // The factory runs on the first resolve only; SingleInstance then hands the same
            // started emitter to every later caller of this container.
            builder
                .Register(context =>
                {
                    var eventHubConfiguration = CloudConfiguration.Configuration.EventHubConfiguration;

                    // A missing event hub section fails the resolve here instead of producing an
                    // emitter with no connection string.
                    if (eventHubConfiguration == null)
                    {
                        throw new NullReferenceException($"{nameof(eventHubConfiguration)} is not available.");
                    }

                    var eventEmitter = new EventEmitter(
                        eventHubConfiguration.Enabled,
                        eventHubConfiguration.MaxBatchSize,
                        eventHubConfiguration.MinBatchSize,
                        new AzureEventHubDelivery(eventHubConfiguration.ConnectionString),
                        null,
                        null);

                    // Started before it is returned, so consumers receive a running emitter;
                    // SingleInstance keeps this to one Start call per container.
                    eventEmitter.Start();

                    return eventEmitter;
                })
                .As<IEventEmitter>()
                .SingleInstance();

            RegisterDataPlatformTelemetry(builder);
            // On App Service hosts this adds only a named table provider, which the
            // ICompanyFileTokenValidator factory below checks for at resolve time.
            RegisterTrustedIssuerTableProvider(builder);

            builder.RegisterType<HttpRequestHelper>().As<IHttpRequestHelper>();

            // The token cache is shared for the container's lifetime; its IOAuthCacheRetryAction
            // is resolved once, when the cache is first created.
            builder
                .Register(context =>
                {
                    return new OAuthTokenCache(
                        CloudConfiguration.Configuration.OAuthTokenCacheConnectionString,
                        context.Resolve<IOAuthCacheRetryAction>());
                })
                .As<IOAuthTokenCache>()
                .SingleInstance();

            builder
                .Register(context =>
                {
                    // The audience list always holds exactly one entry, the configured valid
                    // audience, and is built again on each resolve.
                    return new LiveDirectoryTokenValidator(
                        CloudConfiguration.Configuration.IdamAuthority,
                        new List<string>
                        {
                            CloudConfiguration.Configuration.IdamValidAudience
                        });
                })
                .As<ILiveDirectoryTokenValidator>();

            builder
                .Register(context =>
                {
                    return new TokenValidatorHelper();
                })
                .As<ITokenValidatorHelper>();

            // A new TokenValidator per resolve; its cache is the shared singleton, while the HTTP
            // helper, retry action, Live Directory validator and helper are new objects each time
            // because their registrations set no lifetime.
            builder
                .Register(context =>
                {
                    return new TokenValidator(
                        CloudConfiguration.Configuration.OAuthServiceBaseAddress,
                        context.Resolve<IHttpRequestHelper>(),
                        context.Resolve<IOAuthTokenCache>(),
                        context.Resolve<INetworkUnavailableRetryAction>(),
                        context.Resolve<ILiveDirectoryTokenValidator>(),
                        context.Resolve<ITokenValidatorHelper>());
                })
                .As<ITokenValidator>();

            builder
                .Register(context =>
                {
                    // The table name travels as a NamedParameter because both table provider
                    // registrations read it with parameters.Named<string>("tableName"); renaming
                    // it here breaks those factories.
                    var additionalParameters = new List<Parameter>
                    {
                        new NamedParameter(
                            "tableName",
                            AR.Cloud.Common.Classic.Storage.Table.CloudTableNames.CompanyFileTokenCache)
                    };

                    // The named registration exists only when RegisterTrustedIssuerTableProvider
                    // ran on an App Service host, and that method adds exactly one of the two, so
                    // this check picks whichever one was registered.
                    var tableProvider = context.IsRegisteredWithName<ICloudTableProvider>(
                            TrustedIssuerTableProviderRegistrationName)
                        ? context.ResolveNamed<ICloudTableProvider>(
                            TrustedIssuerTableProviderRegistrationName,
                            additionalParameters)
                        : context.Resolve<ICloudTableProvider>(additionalParameters);

                    // The delete delay, in milliseconds, comes from the
                    // IHuxleyServicesConfiguration instance registered above.
                    return new CompanyFileTokenValidator(
                        context.Resolve<IOAuthTokenCache>(),
                        tableProvider,
                        context.Resolve<IHuxleyServicesConfiguration>().CompanyFileTokenCacheEntryDeleteDelayMilliseconds,
                        context.Resolve<INetworkUnavailableRetryAction>());
                })
                .As<ICompanyFileTokenValidator>();

            builder
                .Register(context =>
                {
                    // Delay and count are fixed in code rather than read from configuration, and
                    // each dependent gets its own retry action object.
                    return new OAuthCacheRetryAction(TimeSpan.FromMilliseconds(10), 1);
                })
                .As<IOAuthCacheRetryAction>();

            builder
                .Register(context =>
                {
                    // Same shape as the cache retry action but with a count of 10; the auditor,
                    // table providers and validators all resolve this one.
                    return new NetworkUnavailableRetryAction(TimeSpan.FromMilliseconds(10), 10);
                })
                .As<INetworkUnavailableRetryAction>();

            builder
                .Register(context =>
                {
                    // GetContainer calls InitializeContainer and wraps the static Container, not
                    // the lifetime scope performing this resolve; if SetContainer supplied a
                    // container, that one is wrapped.
                    var container = GetContainer();

                    return new CloudApplicationBuilder()
                        .WithIoCContainer(container);
                })
                .As<ICloudApplicationBuilder>();

            builder
                .Register(context =>
                {
                    var huxleyServicesConfiguration = context.Resolve<IHuxleyServicesConfiguration>();
                    var cloudConfiguration = CloudConfiguration.Configuration;
                    var collaborationConfiguration = cloudConfiguration.CollaborationServicesConfiguration;

                    // Host type is checked at resolve time here; the log central API key is read
                    // only on App Service hosts and passed as null elsewhere.
                    var appServiceHostingEnvironment = EnvironmentExtensions.IsAppServiceHost();

                    var logCentralApiKey = appServiceHostingEnvironment ? cloudConfiguration.GetSetting("WebLogCentralApiKey") : null;

                    return AnalyticsLoggerFactory.Create(appServiceHostingEnvironment,
                        huxleyServicesConfiguration,
                        collaborationConfiguration,
                        logCentralApiKey);
                })
                .As<IRedisLogger>()
                .SingleInstance();

            builder
                .Register(context =>
                {
                    var huxleyServicesConfiguration = context.Resolve<IHuxleyServicesConfiguration>();

                    // Wraps the singleton IRedisLogger, and is itself a singleton, so all
                    // consumers share one batch logger; batch size and period come from
                    // IHuxleyServicesConfiguration.
                    return new BatchLogger(
                        context.Resolve<IRedisLogger>(),
                        huxleyServicesConfiguration.AnalyticsLoggerMessageQueueBatchsize,
                        huxleyServicesConfiguration.AnalyticsLoggerBatchPeriodMilliseconds);
                })
                .As<IBatchLogger>()
                .SingleInstance();

            builder
                .Register(context =>
                {
                    var eventHubConfiguration = CloudConfiguration.Configuration.EventHubConfiguration;

                    if (eventHubConfiguration == null)
                    {
                        throw new NullReferenceException($"{nameof(eventHubConfiguration)} is not available.");
                    }

                    // Uses the same event hub connection string as the emitter above but sends to
                    // one fixed topic; the null check above fails the resolve when the section is
                    // missing.
                    return new ContainerEventPublisher(new SingleTopicAzureEventHubDelivery(
                                                            eventHubConfiguration.ConnectionString,
                                                            "arl-companyFile-events"));
                })
                .As<IContainerEventPublisher>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers the audit storage used by ServiceModel. App Service hosts get a keyed registration.
        /// </summary>
        private static void RegisterAuditor(ContainerBuilder builder)
        {
            // Checked at registration time, so whether the auditor is named or unkeyed is fixed
            // when the container is built.
            if (EnvironmentExtensions.IsAppServiceHost())
            {
                builder
                    .Register(context =>
                    {
                        // Parsed on every resolve because the registration sets no lifetime; a
                        // malformed connection string makes CloudStorageAccount.Parse throw during
                        // resolution.
                        var storageAccount = CloudStorageAccount.Parse(CloudConfiguration.Configuration.AuditConnectionString);
                        var networkUnavailableRetryAction = context.Resolve<INetworkUnavailableRetryAction>();

                        return new Auditor(storageAccount, networkUnavailableRetryAction);
                    })
                    .Named<IAuditor>(AuditorRegistrationName);

                // Return so App Service hosts get only the named registration; a plain
                // Resolve<IAuditor>() finds no default there, which is why ResolveAuditor checks
                // the name first.
                return;
            }

            // Same construction as the named branch, registered as the default IAuditor for other
            // hosts.
            builder
                .Register(context =>
                {
                    var storageAccount =
                        CloudStorageAccount.Parse(CloudConfiguration.Configuration.AuditConnectionString);
                    var networkUnavailableRetryAction = context.Resolve<INetworkUnavailableRetryAction>();

                    return new Auditor(storageAccount, networkUnavailableRetryAction);
                })
                .As<IAuditor>();
        }

        /// <summary>
        /// Registers a trusted-issuer table provider, keyed on App Service hosts and unkeyed otherwise.
        /// </summary>
        private static void RegisterTrustedIssuerTableProvider(ContainerBuilder builder)
        {
            // Mirrors RegisterAuditor: the host check runs once at registration time and exactly
            // one of the two registrations is added.
            if (EnvironmentExtensions.IsAppServiceHost())
            {
                builder
                    .Register((context, parameters) =>
                    {
                        var storageAccount = CloudStorageAccount.Parse(CloudConfiguration.Configuration.TrustedIssuerStorageConnectionString);
                        // The caller must pass a NamedParameter called tableName at resolve time;
                        // without it this lookup fails and so does the resolve.
                        var tableName = parameters.Named<string>("tableName");
                        var networkUnavailableRetryAction = context.Resolve<INetworkUnavailableRetryAction>();

                        return new CloudTableProvider(storageAccount, tableName, networkUnavailableRetryAction);
                    })
                    .Named<ICloudTableProvider>(TrustedIssuerTableProviderRegistrationName);

                // Return so that only the named provider exists on App Service hosts.
                return;
            }

            builder
                .Register((context, parameters) =>
                {
                    var storageAccount = CloudStorageAccount.Parse(CloudConfiguration.Configuration.TrustedIssuerStorageConnectionString);
                    var tableName = parameters.Named<string>("tableName");
                    var networkUnavailableRetryAction = context.Resolve<INetworkUnavailableRetryAction>();

                    return new CloudTableProvider(storageAccount, tableName, networkUnavailableRetryAction);
                })
                .As<ICloudTableProvider>();
        }

        /// <summary>
        /// Resolves the shared ServiceModel audit storage registration.
        /// </summary>
        /// <returns>The auditor.</returns>
        public static IAuditor ResolveAuditor()
        {
            InitializeContainer();

            // Reads the host factory's container; after InitializeContainer or SetContainer it is
            // the same object as the private Container property.
            var currentScope = AutofacHostFactory.Container;

            // Named first and unkeyed second, matching RegisterAuditor, which registers exactly
            // one of them.
            return currentScope.IsRegisteredWithName<IAuditor>(AuditorRegistrationName)
                ? currentScope.ResolveNamed<IAuditor>(AuditorRegistrationName)
                : currentScope.Resolve<IAuditor>();
        }

        /// <summary>
        /// Resolves the shared trusted-issuer table provider registration.
        /// </summary>
        public static ICloudTableProvider ResolveTrustedIssuerTableProvider(string tableName)
        {
            InitializeContainer();

            var currentScope = AutofacHostFactory.Container;
            // The parameter name must be tableName, the name both provider factories read; for
            // example ResolveTrustedIssuerTableProvider("x") builds a provider over table x.
            var tableNameParameter = new NamedParameter("tableName", tableName);

            return currentScope.IsRegisteredWithName<ICloudTableProvider>(TrustedIssuerTableProviderRegistrationName)
                ? currentScope.ResolveNamed<ICloudTableProvider>(
                    TrustedIssuerTableProviderRegistrationName,
                    tableNameParameter)
                : currentScope.Resolve<ICloudTableProvider>(tableNameParameter);
        }

        /// <summary>
        /// Build out the hosted Autofac container.
        /// </summary>
        private static IContainer CreateContainer()
        {
            var builder = new ContainerBuilder();

            // CreateContainer does not store what it builds; InitializeContainer does, so a direct
            // call yields a separate container with its own singletons, such as its own started
            // event emitter.
            RegisterServices(builder);

            return builder.Build();
        }

        /// <summary>
        /// Register Data Platform Telemetry (DPT) delivery components for ServiceModel.
        /// When telemetry is enabled and a Kinesis Firehose client can be created, events are delivered through it.
        /// Construction is wrapped in try/catch; a misconfigured bootstrap disables telemetry rather than aborting container build.
        /// SingleInstance ensures the publisher is shared across all ServiceModel requests.
        /// </summary>
        private static void RegisterDataPlatformTelemetry(ContainerBuilder builder)
        {
            // A failed first resolve is not retried: SingleInstance caches whatever this factory
            // returns, including the disabled fallback from the catch block.
            builder
                .Register(context =>
                {
                    try
                    {
                        var configuration = GetDataPlatformTelemetryConfiguration();

                        // Starts as the no-op delivery and is replaced only when telemetry is
                        // enabled and a Firehose client is created; a null client leaves the no-op
                        // delivery in place.
                        IEventDelivery delivery = new NoOpDataPlatformTelemetryDelivery();

                        if (configuration != null && configuration.IsEnabled)
                        {
                            var streamResolver = new DataPlatformTelemetryStreamResolver(configuration);

                            var firehoseClient =
                                DataPlatformTelemetryEventDelivery.CreateFirehoseClient(configuration);

                            if (firehoseClient != null)
                            {
                                delivery = new DataPlatformTelemetryEventDelivery(
                                    firehoseClient,
                                    streamResolver,
                                    configuration);
                            }
                        }

                        // The emitter is created and started whether or not telemetry is enabled,
                        // receiving the enabled flag and batch bounds from the same configuration.
                        var eventEmitter = new EventEmitter(
                            configuration.IsEnabled,
                            configuration.MaxBatchSize,
                            configuration.MinBatchSize,
                            delivery,
                            null,
                            null);

                        eventEmitter.Start();

                        // The publisher, emitter and delivery share one configuration object.
                        return new DataPlatformTelemetryPublisher(configuration, eventEmitter);
                    }
                    catch (Exception exc)
                    {
                        DiagnosticsLogger.ErrorException(
                            "DataPlatformTelemetry: failed to initialise publisher. Telemetry will be disabled.",
                            exc);

                        // Fallback publisher with a fresh disabled configuration and no emitter
                        // passed to it.
                        return new DataPlatformTelemetryPublisher(
                            new DataPlatformTelemetryConfiguration { IsEnabled = false },
                            null);
                    }
                })
                .As<IDataPlatformTelemetryPublisher>()
                .SingleInstance();
        }

        /// <summary>
        /// Resolve Data Platform Telemetry configuration from cloud settings; falls back to disabled if unavailable.
        /// </summary>
        private static IDataPlatformTelemetryConfiguration GetDataPlatformTelemetryConfiguration()
        {
            var cloudConfig = CloudConfiguration.Configuration.DataPlatformTelemetryConfiguration;

            // A missing telemetry section means disabled rather than an error, unlike the event
            // hub section, whose absence fails the resolve.
            if (cloudConfig == null)
            {
                return new DataPlatformTelemetryConfiguration { IsEnabled = false };
            }

            // Every cloud setting, including stream mappings, goes through FromSettings, and the
            // result feeds both the stream resolver and the Firehose client.
            return DataPlatformTelemetryConfiguration.FromSettings(
                cloudConfig.IsEnabled,
                cloudConfig.MaxBatchSize,
                cloudConfig.MinBatchSize,
                cloudConfig.MaxPartialFailureRetries,
                cloudConfig.Region,
                cloudConfig.AwsAccessKey,
                cloudConfig.AwsSecretKey,
                cloudConfig.StreamMappings);
        }

        /// <summary>
        /// Resolves a type T with the current container in a scope.
        /// </summary>
        /// <typeparam name="T">The type to resolve.</typeparam>
        /// <returns>The resolved object.</returns>
        public static T Resolve<T>(ILifetimeScope scope)
        {
            // The container is initialised even though the caller supplies the scope, so the
            // static container exists after any resolve helper runs.
            InitializeContainer();
            return scope.Resolve<T>();
        }

        /// <summary>
        /// Resolves a type T with the current container.
        /// </summary>
        /// <typeparam name="T">The type to resolve.</typeparam>
        /// <returns>The resolved object.</returns>
        public static T Resolve<T>() where T : class
        {
            InitializeContainer();
            // Passes the host factory's container to the scoped overload, whose own
            // InitializeContainer call finds it set and skips the lock.
            return Resolve<T>(AutofacHostFactory.Container);
        }

        /// <summary>
        /// Resolves a type T with a supplied name-value parameter.
        /// </summary>
        /// <typeparam name="T">The type to resolve.</typeparam>
        /// <param name="name">The parameter name.</param>
        /// <param name="value">The parameter value.</param>
        /// <returns>The resolved object.</returns>
        public static T Resolve<T>(string name, object value)
        {
            // Wraps the single pair in a dictionary; for example Resolve<T>("tableName", "x")
            // becomes one NamedParameter named tableName with value x.
            return Resolve<T>(new Dictionary<string, object> { { name, value } });
        }

        /// <summary>
        /// Resolves a type T with a supplied name-value parameters.
        /// </summary>
        /// <typeparam name="T">The type to resolve.</typeparam>
        /// <param name="parameters">The dictionary of name-value parameter pairs.</param>
        /// <param name="scope">The autofac scope to use during resolution.</param>
        /// <returns>The resolved object.</returns>
        public static T Resolve<T>(IDictionary<string, object> parameters, ILifetimeScope scope)
        {
            InitializeContainer();
            // Each entry becomes a NamedParameter matched by constructor parameter name; an empty
            // dictionary resolves with no extra parameters, and a null one makes Select throw
            // ArgumentNullException.
            var namedParameters = parameters
                .Select(parameter => new NamedParameter(parameter.Key, parameter.Value))
                .ToList();

            return scope.Resolve<T>(namedParameters.ToArray());
        }

        /// <summary>
        /// Resolves a type T with a supplied name-value parameters.
        /// </summary>
        /// <typeparam name="T">The type to resolve.</typeparam>
        /// <param name="name">The name associated with the registration to resolve in the passed scope.</param>
        /// <param name="parameters">The dictionary of name-value parameter pairs.</param>
        /// <param name="scope">The autofac scope to use during resolution.</param>
        /// <returns>The resolved object.</returns>
        public static T Resolve<T>(string name, IDictionary<string, object> parameters, ILifetimeScope scope)
        {
            InitializeContainer();
            var namedParameters = parameters
                .Select(parameter => new NamedParameter(parameter.Key, parameter.Value))
                .ToList();

            // Same conversion as the unnamed overload, but resolves the registration with the
            // given name, as used for keyed registrations such as the auditor.
            return scope.ResolveNamed<T>(name, namedParameters.ToArray());
        }

        /// <summary>
        /// Resolves a type T with a supplied name-value parameters with the current container.
        /// </summary>
        /// <typeparam name="T">The type to resolve.</typeparam>
        /// <param name="parameters">The dictionary of name-value parameter pairs.</param>
        /// <returns>The resolved object.</returns>
        public static T Resolve<T>(IDictionary<string, object> parameters)
        {
            InitializeContainer();
            // The second InitializeContainer call inside the scoped overload is cheap because the
            // outer null check passes without locking.
            return Resolve<T>(parameters, AutofacHostFactory.Container);
        }

        /// <summary>
        /// Sets the container.
        /// </summary>
        /// <param name="container">The container.</param>
        public static void SetContainer(IContainer container)
        {
            // Takes the same lock as InitializeContainer so a replacement cannot interleave with a
            // lazy build; passing null makes the next InitializeContainer build a new container.
            lock (InitializeContainerLock)
            {
                AutofacHostFactory.Container = Container = container;
            }
        }

        /// <summary>
        /// Returns a wrapping IIocContainer type.
        /// </summary>
        public static BusinessLayer.IIocContainer GetContainer()
        {
            InitializeContainer();
            // Each call returns a new wrapper, but every wrapper resolves from the same static
            // Container.
            return new AutofacContainer(Container);
        }

        /// <summary>
        /// Initializes the container using the factory method if it has not already been initialized.
        /// </summary>
        public static void InitializeContainer()
        {
            // Double-checked initialisation: the unlocked check keeps later calls lock-free, and
            // the check inside the lock stops two threads that both saw null from building two
            // containers, each with its own singletons.
            if (AutofacHostFactory.Container == null)
            {
                lock (InitializeContainerLock)
                {
                    if (AutofacHostFactory.Container == null)
                    {
                        // Chained assignment sets Container first and AutofacHostFactory.Container
                        // second, so the value the outer check reads becomes non-null only after
                        // Container is set.
                        AutofacHostFactory.Container = Container = CreateContainer();
                    }
                }
            }
        }
    }
}

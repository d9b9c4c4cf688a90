/*
 * Times each synchronously dispatched WCF operation and sends one analytics event per call to an
 * optional batch logger. The service behavior replaces each DispatchOperation's invoker with a
 * TypedWireOperationInvoker by three routes: operation behaviors added in Validate, a walk of the
 * channel dispatchers in ApplyDispatchBehavior, and the same walk when the host raises Opening. An
 * invoker that is already wrapped is left alone, so the routes never stack. Each wrapped call runs
 * through TypedWireOperationExecutor.Execute, which times the inner invoke and builds a
 * TypedWireServiceDispatchEvent from the options, the captured OperationContext and any exception.
 * Logging failures are caught and only written to a diagnostics logger.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Context;
using VALNEVIK.Huxley.ServiceModel.Helpers;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Services.Core.OperationsCache;
using VALNEVIK.RedisLogger.Batched;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.ServiceModel.Server.Analytics
{
    /// <summary>
    /// Options for TypedWire operation observability.
    /// </summary>
    public sealed class TypedWireOperationObservabilityOptions
    {
        /// <summary>
        /// Default label written to each event's SerializerType.
        /// </summary>
        public const string DataContractSerializerTypeName = "DataContractSerializer";

        /// <summary>
        /// A SerializerType later set to null is replaced by this default when each event is built.
        /// </summary>
        public TypedWireOperationObservabilityOptions()
        {
            SerializerType = DataContractSerializerTypeName;
        }

        /// <summary>
        /// Null turns off event emission; the executor checks it on every call, while wrapping and
        /// timing still happen.
        /// </summary>
        public IBatchLogger AnalyticsLogger { get; set; }

        public string SerializerType { get; set; }

        public string EnvironmentInstanceId { get; set; }

        public string EnvironmentDeploymentId { get; set; }

        /// <summary>
        /// Called once per event; a null provider or one that throws leaves ApplicationVersion
        /// null.
        /// </summary>
        public Func<string> ApplicationVersionProvider { get; set; }
    }

    /// <summary>
    /// Shared factory for TW/Web operation observability wiring.
    /// </summary>
    public static class TypedWireOperationObservabilityFactory
    {
        /// <summary>
        /// When running as a Windows service, no logger is resolved, so this behavior wraps
        /// operations but emits no events.
        /// </summary>
        public static TypedWireOperationObservabilityBehavior CreateCloudOAuthBehavior()
        {
            var options = CreateBaseOptions();

            // For non WindowsService; if APIS is not available, no batch logging
            if (!ApplicationContext.IsWindowsService)
            {
                try
                {
                    // If IBatchLogger resolves but the configuration lookup throws, the logger
                    // stays set and both environment ids stay null.
                    options.AnalyticsLogger = IoC.Resolve<IBatchLogger>();
                    var cloudConfiguration = IoC.Resolve<Huxley.Cloud.Configuration.ICloudConfiguration>();
                    if (cloudConfiguration != null)
                    {
                        options.EnvironmentInstanceId = cloudConfiguration.RoleEnvironmentInstanceId;
                        options.EnvironmentDeploymentId = cloudConfiguration.RoleEnvironmentDeploymentId;
                    }
                }
                catch
                {
                    // The analytics logger is optional. Operation behavior must remain enabled for cache dispatch parity.
                }
            }

            return new TypedWireOperationObservabilityBehavior(options);
        }

        public static TypedWireOperationObservabilityBehavior CreateNetworkCacheOnlyBehavior()
        {
            var options = CreateBaseOptions();
            // Explicitly null, so calls still run inside ServiceOperationContext but
            // LogAnalyticsEvent returns at once.
            options.AnalyticsLogger = null;
            return new TypedWireOperationObservabilityBehavior(options);
        }

        private static TypedWireOperationObservabilityOptions CreateBaseOptions()
        {
            return new TypedWireOperationObservabilityOptions
            {
                SerializerType = TypedWireOperationObservabilityOptions.DataContractSerializerTypeName,
                ApplicationVersionProvider = () => Assembly.GetExecutingAssembly().GetName().Version.ToString()
            };
        }
    }

    /// <summary>
    /// Shared operation execution wrapper so TW dispatch and close paths produce identical analytics events.
    /// </summary>
    public sealed class TypedWireOperationExecutor
    {
        /// <summary>
        /// Holds the caller's options object by reference, so later changes to it reach events
        /// built afterwards.
        /// </summary>
        private readonly TypedWireOperationObservabilityOptions _options;
        private static readonly ILogger DiagnosticsLogger = LogManager.GetCurrentClassLogger();

        public TypedWireOperationExecutor(TypedWireOperationObservabilityOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            _options = options;
        }

        /// <summary>
        /// The operation runs inside a ServiceOperationContext that carries operationName. One
        /// event is logged whether the call succeeds or throws, and the call's result or exception
        /// always reaches the caller unchanged.
        /// </summary>
        public object Execute(string operationName, Func<object> invoke)
        {
            if (operationName == null)
            {
                throw new ArgumentNullException("operationName");
            }

            if (invoke == null)
            {
                throw new ArgumentNullException("invoke");
            }

            // Captured before the call, so the event reads the context that was current when the
            // operation began.
            var operationContext = OperationContext.Current;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                object result;
                // The stopwatch stops only after this block, so the measured time includes
                // creating and disposing the context.
                using (new ServiceOperationContext(operationName))
                {
                    result = invoke();
                }

                stopwatch.Stop();
                // LogAnalyticsEvent handles its own exceptions, so a logging failure never
                // prevents the result from being returned.
                LogAnalyticsEvent(operationName, stopwatch.ElapsedMilliseconds, operationContext, null);
                return result;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                LogAnalyticsEvent(operationName, stopwatch.ElapsedMilliseconds, operationContext, ex);
                // A bare throw keeps the original stack trace after the failure event is logged.
                throw;
            }
        }

        /// <summary>
        /// The null check sits outside the try and costs nothing; everything after it, including
        /// IsEnabled and logger.Log, is inside the catch.
        /// </summary>
        internal void LogAnalyticsEvent(string operationName, long operationElapsedTimeMilliseconds, OperationContext operationContext, Exception exception)
        {
            var logger = _options.AnalyticsLogger;
            if (logger == null)
            {
                return;
            }

            try
            {
                // Checked inside the try, so a throwing IsEnabled is logged as a diagnostic error
                // and does not propagate.
                if (!logger.IsEnabled)
                {
                    return;
                }

                var analyticsEvent = new TypedWireServiceDispatchEvent
                {
                    EnvironmentInstanceId = _options.EnvironmentInstanceId,
                    EnvironmentDeploymentId = _options.EnvironmentDeploymentId,
                    ApplicationVersion = ResolveApplicationVersion(),
                    Operation = operationName,
                    OperationElapsedTimeMilliseconds = operationElapsedTimeMilliseconds,
                    Arguments = null,
                    UserId = TryGetLoggedOnUserId(),
                    SerializerType = _options.SerializerType ?? TypedWireOperationObservabilityOptions.DataContractSerializerTypeName,
                    OperationStatus = exception == null
                        ? TypedWireServiceDispatchEvent.OpStatus.Success
                        : TypedWireServiceDispatchEvent.OpStatus.Failure
                };

                // Runs after the base fields are set and only adds URL, session, trace and address
                // details when they are available.
                AddOperationContextInfo(analyticsEvent, operationContext);
                AddOperationExceptionInfo(analyticsEvent, exception);
                logger.Log(analyticsEvent);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.ErrorException("TypedWire analytics logging failed for operation " + operationName + ".", ex);
            }
        }

        private string ResolveApplicationVersion()
        {
            if (_options.ApplicationVersionProvider == null)
            {
                return null;
            }

            try
            {
                return _options.ApplicationVersionProvider();
            }
            catch
            {
                return null;
            }
        }

        private static string TryGetLoggedOnUserId()
        {
            try
            {
                // Any exception, including a missing identity, yields a null UserId.
                return new ClaimsIdentityHelper().GetLoggedOnUserId().ToString();
            }
            catch (Exception)
            {
                // Some Huxley Web operations do not have an OAuth/bearer identity.
                // That is a normal analytics case, not a failure of the original call.
                return null;
            }
        }

        /// <summary>
        /// No-op without an operation context. Request metadata and CallTraceId need a
        /// RequestContext; the source address is read from the incoming message properties
        /// regardless.
        /// </summary>
        private static void AddOperationContextInfo(TypedWireServiceDispatchEvent analyticsEvent, OperationContext operationContext)
        {
            if (operationContext == null)
            {
                return;
            }

            var requestContext = operationContext.RequestContext;
            if (requestContext != null)
            {
                ApplyRequestMessageMetadata(analyticsEvent, requestContext.RequestMessage);

                var callSessionInfo = CallSessionOperationContext.GetOrCreateFromOperatonContext(operationContext);
                // CallTraceId takes the SessionId of the object returned by
                // GetOrCreateFromOperatonContext for this context.
                analyticsEvent.CallTraceId = callSessionInfo.SessionId;
            }

            var requestProperties = operationContext.IncomingMessageProperties;
            ApplySourceIpAddress(analyticsEvent, requestProperties);
        }

        internal static void ApplyRequestMessageMetadata(TypedWireServiceDispatchEvent analyticsEvent, Message requestMessage)
        {
            if (analyticsEvent == null || requestMessage == null)
            {
                return;
            }

            // With no To header, Url and DataFielGuid stay null; with one, DataFielGuid is never
            // null because ExtractDataFileGuid falls back to Guid.Empty's string.
            analyticsEvent.Url = requestMessage.Headers.To != null ? requestMessage.Headers.To.ToString() : null;
            analyticsEvent.DataFielGuid = requestMessage.Headers.To != null ? ExtractDataFileGuid(requestMessage.Headers.To.LocalPath) : null;
            // Header values come from the GetHttpHeader extension; the value is stored exactly as
            // that method returns it.
            analyticsEvent.LoginSessionId = requestMessage.GetHttpHeader("x-myobarl-cflsid");
            analyticsEvent.CollabFileId = requestMessage.GetHttpHeader("x-myobarl-cfid");
        }

        internal static void ApplySourceIpAddress(TypedWireServiceDispatchEvent analyticsEvent, MessageProperties properties)
        {
            if (analyticsEvent == null || properties == null)
            {
                return;
            }

            // Without the remote-endpoint property, SourceIpAddress stays unset.
            if (!properties.ContainsKey(RemoteEndpointMessageProperty.Name))
            {
                return;
            }

            // A value of another type under that key gives a null address.
            var remoteEndpointProperty = properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            analyticsEvent.SourceIpAddress = remoteEndpointProperty != null ? remoteEndpointProperty.Address : null;
        }

        /// <summary>
        /// Returns the first '/'-separated segment that Guid.TryParse accepts, in its original
        /// text. For example, "/svc/{guid}/op" splits into "", "svc", the GUID text and "op", and
        /// the third segment is returned. A null or empty path, or no parsable segment, gives
        /// Guid.Empty's string form.
        /// </summary>
        internal static string ExtractDataFileGuid(string localPath)
        {
            if (string.IsNullOrEmpty(localPath))
            {
                return Guid.Empty.ToString();
            }

            var dataFileGuid = localPath
                .Split('/')
                .FirstOrDefault(x => Guid.TryParse(x, out _));

            return dataFileGuid ?? Guid.Empty.ToString();
        }

        /// <summary>
        /// Walks the InnerException chain and records at most depth entries; the default of 3
        /// matches the list capacity set in the event constructor. For example, A wrapping B
        /// wrapping C wrapping D records A, B and C, and D is dropped. A null exception adds
        /// nothing and leaves the status untouched. The three lists stay index-aligned per
        /// exception.
        /// </summary>
        internal static void AddOperationExceptionInfo(TypedWireServiceDispatchEvent analyticsEvent, Exception operationException, int depth = 3)
        {
            for (var current = operationException; current != null && depth > 0; current = current.InnerException)
            {
                analyticsEvent.OperationStatus = TypedWireServiceDispatchEvent.OpStatus.Failure;
                analyticsEvent.OperationExceptionType.Add(current.GetType().FullName);
                analyticsEvent.OperationExceptionMessage.Add(current.Message);
                analyticsEvent.OperationExceptionStackTrace.Add(current.StackTrace);
                depth--;
            }
        }
    }

    /// <summary>
    /// Dispatch invoker wrapper for the existing Huxley/TypedWire WCF operation path.
    /// </summary>
    public sealed class TypedWireOperationInvoker : IOperationInvoker
    {
        private readonly IOperationInvoker _inner;
        private readonly TypedWireOperationExecutor _executor;
        /// <summary>
        /// Fixed when the wrapper is created and used as the Operation value of every event from
        /// this invoker.
        /// </summary>
        private readonly string _operationName;

        public TypedWireOperationInvoker(IOperationInvoker inner, TypedWireOperationExecutor executor, string operationName)
        {
            if (inner == null)
            {
                throw new ArgumentNullException("inner");
            }

            if (executor == null)
            {
                throw new ArgumentNullException("executor");
            }

            if (operationName == null)
            {
                throw new ArgumentNullException("operationName");
            }

            _inner = inner;
            _executor = executor;
            _operationName = operationName;
        }

        public bool IsSynchronous
        {
            // Delegating keeps WCF on the same sync or async path the inner invoker chose.
            get { return _inner.IsSynchronous; }
        }

        public object[] AllocateInputs()
        {
            return _inner.AllocateInputs();
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            // An out parameter cannot be captured by a lambda, so a local receives the outputs and
            // is copied out after Execute returns.
            object[] localOutputs = null;
            // Execute rethrows any failure, so WCF sees the inner invoker's exception unchanged.
            var result = _executor.Execute(_operationName, () => _inner.Invoke(instance, inputs, out localOutputs));
            outputs = localOutputs;
            return result;
        }

        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            // Only the synchronous path is observed; an async operation runs unobserved.
            return _inner.InvokeBegin(instance, inputs, callback, state);
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            return _inner.InvokeEnd(instance, out outputs, result);
        }
    }

    /// <summary>
    /// Service behavior that produces one analytics event per Huxley Web/TW operation.
    /// Dispatch invoker wrapping and shared execution are the only cross-cutting responsibilities:
    /// no duplicated handling in ProcessMessages, XMLFacade, or TypedWire reply/close logic.
    /// </summary>
    public sealed class TypedWireOperationObservabilityBehavior : IServiceBehavior
    {
        /// <summary>
        /// Guards the hook flag, because Validate and ApplyDispatchBehavior both call
        /// EnsureLifecycleHooks.
        /// </summary>
        private readonly object _lifecycleHookLock = new object();
        private readonly TypedWireOperationObservabilityOptions _options;
        /// <summary>
        /// The flag belongs to this behavior instance, so after the first subscription no later
        /// host gets an Opening handler from it.
        /// </summary>
        private bool _lifecycleHooked;
        /// <summary>
        /// Created lazily by EnsureExecutor and shared by every invoker and operation behavior that
        /// this instance creates.
        /// </summary>
        private TypedWireOperationExecutor _executor;

        public TypedWireOperationObservabilityBehavior(TypedWireOperationObservabilityOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            _options = options;
        }

        public TypedWireOperationObservabilityOptions Options
        {
            get { return _options; }
        }


        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
            // No binding parameters are required for this observability behavior.
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // Runs first so the operation behaviors added below receive a non-null executor.
            EnsureExecutor();
            if (serviceDescription != null)
            {
                AttachOperationBehaviors(serviceDescription);
            }
            if (serviceHostBase != null)
            {
                EnsureLifecycleHooks(serviceHostBase);
            }
        }

        /// <summary>
        /// Wraps the dispatch operations directly and hooks Opening. Because several routes can
        /// reach the same operation, the first one to wrap it fixes the operation name its events
        /// carry.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // With a null host, nothing is wrapped and no executor is created here.
            if (serviceHostBase == null)
            {
                return;
            }

            EnsureExecutor();
            WrapDispatchOperations(serviceHostBase);
            EnsureLifecycleHooks(serviceHostBase);
        }

        /// <summary>
        /// Returns true only when a new wrapper was installed; null inputs, a null invoker or an
        /// already-wrapped invoker give false.
        /// </summary>
        internal static bool TryWrapDispatchOperation(DispatchOperation dispatchOperation, TypedWireOperationExecutor executor, string operationName)
        {
            if (dispatchOperation == null || executor == null)
            {
                return false;
            }

            var wrappedInvoker = WrapInvokerIfNeeded(dispatchOperation.Invoker, executor, operationName ?? "TypedWire_Unknown");
            // Reference equality means WrapInvokerIfNeeded returned the invoker it was given, so
            // nothing was changed.
            if (ReferenceEquals(wrappedInvoker, dispatchOperation.Invoker))
            {
                return false;
            }

            dispatchOperation.Invoker = wrappedInvoker;
            return true;
        }

        /// <summary>
        /// Idempotent: an invoker that is already a TypedWireOperationInvoker is returned as is, so
        /// nested wrappers never log the same call twice.
        /// </summary>
        internal static IOperationInvoker WrapInvokerIfNeeded(IOperationInvoker invoker, TypedWireOperationExecutor executor, string operationName)
        {
            if (invoker == null || executor == null || invoker is TypedWireOperationInvoker)
            {
                return invoker;
            }

            return new TypedWireOperationInvoker(invoker, executor, operationName ?? "TypedWire_Unknown");
        }

        private void EnsureExecutor()
        {
            if (_executor == null)
            {
                _executor = new TypedWireOperationExecutor(_options);
            }
        }

        /// <summary>
        /// Adds one operation behavior to each operation that lacks one; the Find check keeps a
        /// repeated Validate from adding duplicates.
        /// </summary>
        private void AttachOperationBehaviors(ServiceDescription serviceDescription)
        {
            foreach (var endpoint in serviceDescription.Endpoints)
            {
                if (endpoint == null || endpoint.Contract == null)
                {
                    continue;
                }

                foreach (var operation in endpoint.Contract.Operations)
                {
                    if (operation == null)
                    {
                        continue;
                    }

                    if (operation.Behaviors.Find<TypedWireOperationObservabilityOperationBehavior>() != null)
                    {
                        continue;
                    }

                    operation.Behaviors.Add(new TypedWireOperationObservabilityOperationBehavior(_executor));
                }
            }
        }

        private void EnsureLifecycleHooks(ServiceHostBase serviceHostBase)
        {
            // The lock makes the check and the subscription atomic, so concurrent calls subscribe
            // only once.
            lock (_lifecycleHookLock)
            {
                if (_lifecycleHooked)
                {
                    return;
                }

                serviceHostBase.Opening += OnHostOpening;
                _lifecycleHooked = true;
            }
        }

        /// <summary>
        /// Runs while the host is Opening, a state WrapDispatchOperations does not skip, so the
        /// dispatchers built by then get wrapped.
        /// </summary>
        private void OnHostOpening(object sender, EventArgs e)
        {
            var host = sender as ServiceHostBase;
            if (host == null)
            {
                return;
            }

            EnsureExecutor();
            WrapDispatchOperations(host);
        }

        private void WrapDispatchOperations(ServiceHostBase serviceHostBase)
        {
            // WCF does not allow the dispatch runtime to change once the host is open, so calls in
            // these states leave it untouched.
            if (serviceHostBase.State == CommunicationState.Opened ||
                serviceHostBase.State == CommunicationState.Closing ||
                serviceHostBase.State == CommunicationState.Closed ||
                serviceHostBase.State == CommunicationState.Faulted)
            {
                return;
            }

            foreach (var dispatcherBase in serviceHostBase.ChannelDispatchers)
            {
                // Entries that are not ChannelDispatcher are skipped.
                var channelDispatcher = dispatcherBase as ChannelDispatcher;
                if (channelDispatcher == null)
                {
                    continue;
                }

                foreach (var endpointDispatcher in channelDispatcher.Endpoints)
                {
                    foreach (var dispatchOperation in endpointDispatcher.DispatchRuntime.Operations)
                    {
                        TryWrapDispatchOperation(dispatchOperation, _executor, BuildOperationName(endpointDispatcher, dispatchOperation));
                    }
                }
            }
        }

        /// <summary>
        /// For example, contract "IOrders" and operation "Get" give "IOrders_Get"; a null contract
        /// name gives "TypedWire_Get".
        /// </summary>
        private static string BuildOperationName(EndpointDispatcher endpointDispatcher, DispatchOperation dispatchOperation)
        {
            var contractName = endpointDispatcher != null && endpointDispatcher.ContractName != null
                ? endpointDispatcher.ContractName
                : "TypedWire";
            return contractName + "_" + dispatchOperation.Name;
        }
    }

    /// <summary>
    /// Wraps its operation's invoker during WCF's operation-level dispatch pass, using the executor
    /// shared by the service behavior.
    /// </summary>
    internal sealed class TypedWireOperationObservabilityOperationBehavior : IOperationBehavior
    {
        private readonly TypedWireOperationExecutor _executor;

        public TypedWireOperationObservabilityOperationBehavior(TypedWireOperationExecutor executor)
        {
            _executor = executor;
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
            // No binding parameters are required for service-side observability.
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
            // Observability is server-side only.
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            // The result is ignored; if the invoker is already wrapped, the name chosen earlier
            // stays.
            TypedWireOperationObservabilityBehavior.TryWrapDispatchOperation(dispatchOperation, _executor, BuildOperationName(operationDescription, dispatchOperation));
        }

        public void Validate(OperationDescription operationDescription)
        {
            // Nothing to validate per operation.
        }

        /// <summary>
        /// The contract name comes from DeclaringContract, falling back to "TypedWire". The
        /// operation name prefers the DispatchOperation name, then the description name, then
        /// "Unknown". For example, both arguments null give "TypedWire_Unknown".
        /// </summary>
        private static string BuildOperationName(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            var contractName = operationDescription != null && operationDescription.DeclaringContract != null && operationDescription.DeclaringContract.Name != null
                ? operationDescription.DeclaringContract.Name
                : "TypedWire";
            var operationName = dispatchOperation != null && dispatchOperation.Name != null
                ? dispatchOperation.Name
                : operationDescription != null ? operationDescription.Name : "Unknown";
            return contractName + "_" + operationName;
        }
    }
}

/*
 * WCF service behavior that installs itself as an error handler on every channel dispatcher of the
 * host and passes each error to the ExceptionWatcher it was constructed with. It adds no binding
 * parameters and performs no validation, so only ApplyDispatchBehavior and HandleError do work.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace VALNEVIK.Huxley.ServiceModel.Behavior
{
    /// <summary>
    /// Hands every error of the host's calls to the exception watcher; the fault itself is left
    /// as WCF makes it.
    /// </summary>
    public class LoggingErrorHandlerBehavior : IServiceBehavior, IErrorHandler
    {
        private readonly ExceptionWatcher _exceptionWatcher;

        public LoggingErrorHandlerBehavior(ExceptionWatcher exceptionWatcher)
        {
            _exceptionWatcher = exceptionWatcher;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                // Dispatchers exist only once the host is opened, so registration has to happen
                // here rather than in AddBindingParameters. Every dispatcher shares this single
                // instance and its watcher.
                channelDispatcher.ErrorHandlers.Add(this);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public bool HandleError(Exception error)
        {
            _exceptionWatcher.Watch(error);
            // Returning false marks the error as not handled, so WCF still aborts the session and
            // instance context as it would without this handler.
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
        }
    }
}

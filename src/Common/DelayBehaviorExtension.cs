/*
 * Slows chosen service operations by wrapping their dispatch invokers. While the host opens,
 * Validate adds a DelayOperationBehavior to each operation whose name is in the element's set. WCF
 * later runs that behavior's ApplyDispatchBehavior, which replaces the operation's invoker with a
 * DelayInvoker around the existing one. The DelayInvoker sleeps for the delay on the dispatch
 * thread and then hands the call to the inner invoker, so the operation still runs, only later.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace VALNEVIK.Huxley.ServiceModel.Behavior
{
    /// <summary>
    /// Holds back each call of the listed operations by the configured delay before it runs.
    /// </summary>
    public class DelayBehaviorExtension : IServiceBehavior
    {
        private readonly DelayBehaviorExtensionElement _element;

        public DelayBehaviorExtension(DelayBehaviorExtensionElement element)
        {
            _element = element;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (var endpoint in serviceDescription.Endpoints)
            {
                foreach (var operation in endpoint.Contract.Operations)
                {
                    // Contains uses the set's comparer, and sets made by CreateFromString ignore
                    // case, so "getdata" matches an operation named "GetData".
                    if (_element.Operations.Contains(operation.Name))
                    {
                        operation.Behaviors.Add(new DelayOperationBehavior(_element.Delay));
                    }
                }
            }
        }

        private sealed class DelayOperationBehavior : IOperationBehavior
        {
            private readonly TimeSpan _delay;

            public DelayOperationBehavior(TimeSpan delay)
            {
                _delay = delay;
            }

            public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
            {
            }

            public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
            {
                // Wrapping keeps the original invoker, which still makes the actual call to the
                // service method.
                dispatchOperation.Invoker = new DelayInvoker(dispatchOperation.Invoker, _delay);
            }

            public void Validate(OperationDescription operationDescription)
            {
            }
        }

        private sealed class DelayInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker _inner;
            private readonly TimeSpan _delay;

            public DelayInvoker(IOperationInvoker inner, TimeSpan delay)
            {
                _inner = inner;
                _delay = delay;
            }

            /// <summary>
            /// Forwarding IsSynchronous keeps WCF on the same synchronous or asynchronous path as
            /// before the wrapping.
            /// </summary>
            public bool IsSynchronous => _inner.IsSynchronous;

            public object[] AllocateInputs()
            {
                return _inner.AllocateInputs();
            }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                // Sleep holds the dispatch thread, so each delayed call ties up a thread for the
                // whole delay; a zero delay only yields the thread.
                Thread.Sleep(_delay);
                return _inner.Invoke(instance, inputs, out outputs);
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                // The asynchronous path sleeps before starting and InvokeEnd adds no delay, so
                // each call is delayed once on either path.
                Thread.Sleep(_delay);
                return _inner.InvokeBegin(instance, inputs, callback, state);
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
            {
                return _inner.InvokeEnd(instance, out outputs, result);
            }
        }
    }
}

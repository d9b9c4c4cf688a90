/*
 * Test services for running code inside a WCF operation. OperationProbe.InOperation hosts
 * OperationProbe on a fixed loopback address and puts the given action into the static Body. It
 * then calls Run through TestSupport.Call with optional SOAP and HTTP headers, closes the host,
 * and rethrows any exception the action raised on the service side. AsyncOperationProbe implements
 * a Begin/End operation completed by a task. OperationProbeInstanceProvider creates a fresh
 * instance of a given service type for each request and does nothing on release.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.Threading.Tasks;

namespace VALNEVIK.Huxley.ServiceModel.Server.Tests
{
    [ServiceContract]
    public interface IOperationProbe
    {
        [OperationContract]
        void Run();
    }

    [ServiceContract]
    public interface IAsyncOperationProbe
    {
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginRun(AsyncCallback callback, object state);

        string EndRun(IAsyncResult result);
    }

    public class AsyncOperationProbe : IAsyncOperationProbe
    {
        public IAsyncResult BeginRun(AsyncCallback callback, object state)
        {
            // The caller's state becomes the task's AsyncState, which the Begin/End pattern hands
            // back through IAsyncResult; the callback runs once the task finishes, with the task
            // as the result.
            var run = Task.Factory.StartNew(_ => "ran", state);
            run.ContinueWith(done => callback?.Invoke(done));
            return run;
        }

        public string EndRun(IAsyncResult result)
        {
            // Result blocks until the task finishes and wraps any failure in an
            // AggregateException.
            return ((Task<string>)result).Result;
        }
    }

    public class OperationProbeInstanceProvider : IInstanceProvider
    {
        private readonly Type _serviceType;

        public OperationProbeInstanceProvider(Type serviceType)
        {
            _serviceType = serviceType;
        }

        public object GetInstance(InstanceContext instanceContext)
        {
            return Activator.CreateInstance(_serviceType);
        }

        public object GetInstance(InstanceContext instanceContext, System.ServiceModel.Channels.Message message)
        {
            return Activator.CreateInstance(_serviceType);
        }

        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
        }
    }

    /// <summary>
    /// Runs a test's code inside a real WCF operation on a loopback host, for the parts that WCF
    /// would call there but Mono's WCF does not.
    /// </summary>
    public class OperationProbe : IOperationProbe
    {
        /// <summary>
        /// Body is static and shared by every OperationProbe instance, which works because test
        /// parallelization is turned off for the assembly.
        /// </summary>
        public static Action Body { get; set; }

        public void Run()
        {
            Body();
        }

        public static void InOperation(Action body, IDictionary<string, string> httpHeaders = null, IDictionary<string, string> messageHeaders = null)
        {
            // The exception is caught inside the service so it does not become a fault; it is
            // rethrown after the call with its original stack trace.
            Exception failure = null;
            Body = () =>
            {
                try
                {
                    body();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            };

            // Fixed port: each InOperation call opens and closes its own host here, so two calls
            // cannot overlap.
            var address = "http://127.0.0.1:18733/probe";
            var host = new System.ServiceModel.ServiceHost(typeof(OperationProbe));
            host.AddServiceEndpoint(typeof(IOperationProbe), new BasicHttpBinding(), address);
            host.Open();
            try
            {
                TestSupport.Call<IOperationProbe, object>(address, messageHeaders ?? new Dictionary<string, string>(), probe =>
                {
                    probe.Run();
                    return null;
                }, httpHeaders);
            }
            finally
            {
                host.Close();
            }

            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;

namespace VALNEVIK.Huxley.ServiceModel.Server.Tests
{
    [ServiceContract]
    public interface IOperationProbe
    {
        [OperationContract]
        void Run();
    }

    public class OperationProbeInstanceProvider : IInstanceProvider
    {
        public object GetInstance(InstanceContext instanceContext)
        {
            return new OperationProbe();
        }

        public object GetInstance(InstanceContext instanceContext, System.ServiceModel.Channels.Message message)
        {
            return new OperationProbe();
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
        public static Action Body { get; set; }

        public void Run()
        {
            Body();
        }

        public static void InOperation(Action body, IDictionary<string, string> httpHeaders = null, IDictionary<string, string> messageHeaders = null)
        {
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

using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.ServiceModel.Behavior
{
    /// <summary>
    /// Endpoint behavior of the Huxley hosts, built with the local service context and the
    /// configuration; the message header and MIME handlers it carries belong to the client
    /// side, so the server's dispatch runtime is left as it is.
    /// </summary>
    public class HuxleyEndpointBehavior : IEndpointBehavior
    {
        public HuxleyEndpointBehavior(LocalServiceContext serviceContext, IConfigurationHelper configurationHelper)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}

/*
 * Hooks the server into WCF dispatch when the host applies behaviors. Every channel dispatcher
 * gets the error handling from HuxleyBehaviorBase. Every dispatcher endpoint creates service
 * objects through the one instance provider given to the constructor. Every endpoint in the
 * service description then has its serializer replaced. Binding parameters and validation are left
 * unchanged.
 */
using VALNEVIK.Huxley.ServiceModel.Common;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace VALNEVIK.Huxley.ServiceModel.Server.Behavior
{
    public class HuxleyServiceBehavior : HuxleyBehaviorBase, IServiceBehavior
    {
        private readonly IInstanceProvider _serverInstanceProvider;

        public HuxleyServiceBehavior(IInstanceProvider serverInstanceProvider)
        {
            _serverInstanceProvider = serverInstanceProvider;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {

        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher cd in serviceHostBase.ChannelDispatchers)
            {
                ApplyErrorHandlingBehavior(cd);
                foreach (var ed in cd.Endpoints)
                {
                    // One provider object is shared by every endpoint of every channel dispatcher,
                    // so it is the only source of service instances for this host.
                    ed.DispatchRuntime.InstanceProvider = _serverInstanceProvider;
                }
            }

            // Serializer replacement walks the description's endpoints, not the dispatcher
            // endpoints used above.
            foreach (var endpoint in serviceDescription.Endpoints)
            {
                ReplaceSerializer(endpoint);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {

        }
    }
}

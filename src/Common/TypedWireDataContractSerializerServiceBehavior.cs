using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace VALNEVIK.Huxley.ServiceModel.Common
{
    /// <summary>
    /// Puts the data contract serializer settings of TypedWire on every endpoint; added after
    /// the Huxley behavior so its settings are the ones that stand.
    /// </summary>
    public class TypedWireDataContractSerializerServiceBehavior : HuxleyBehaviorBase, IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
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

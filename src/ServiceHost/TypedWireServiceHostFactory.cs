/*
 * Builds TypedWireServiceHost instances whose service objects come from a caller-supplied function
 * taking an ICompanyFile, wrapped in a TypedWireNetworkInstanceProvider.
 */
using System;
using System.ServiceModel.Description;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.ServiceModel.Behavior;
using VALNEVIK.Huxley.ServiceModel.Server.Behavior;
using VALNEVIK.Huxley.ServiceModel.Server.Instance;

namespace VALNEVIK.Huxley.ServiceModel.Server.ServiceHost
{
    /// <summary>
    /// Factory for TypedWire-native services using an instance provider.
    /// </summary>
    public class TypedWireServiceHostFactory
    {
        public TypedWireServiceHost CreateServiceHost(Type serviceType, Func<ICompanyFile, object> serviceFactory)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException(nameof(serviceType));
            }

            if (serviceFactory == null)
            {
                throw new ArgumentNullException(nameof(serviceFactory));
            }

            // No base addresses are passed. The logging error handler added here lands after the
            // typed-wire behaviors until InitializeRuntime moves those back to the end.
            return new TypedWireServiceHost(serviceType, new TypedWireNetworkInstanceProvider(serviceFactory))
            {
                Description =
                {
                    Behaviors =
                    {
                        new LoggingErrorHandlerBehavior(new ExceptionWatcher())
                    }
                }
            };
        }
    }
}

/*
 * Returns every interface a service type implements, directly or inherited, that is itself marked
 * ServiceContractAttribute; the array is empty when there are none.
 */
using System;
using System.Linq;
using System.ServiceModel;

namespace VALNEVIK.Huxley.ServiceModel.Helpers
{
    public static class ServiceContractDescriptionHelper
    {
        public static Type[] FindServiceContractTypes(Type serviceType)
        {
            return serviceType.GetInterfaces()
                .Where(type => type.IsDefined(typeof(ServiceContractAttribute), false))
                .ToArray();
        }
    }
}

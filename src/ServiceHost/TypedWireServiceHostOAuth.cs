/*
 * Provides the OAuth typed-wire host and its factory. The factory resolves the service type from
 * the hosting constructor string and passes the instance provider resolver to its base. Its host
 * creation override returns a TypedWireServiceHostOAuth, which adds the typed-wire serializer and
 * a cloud OAuth observability behavior when its base asks for sub-domain behaviors.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.ServiceModel.Server.Analytics;

namespace VALNEVIK.Huxley.ServiceModel.Server.ServiceHost
{
    public class TypedWireServiceHostOAuth : HuxleyServiceHostOAuth
    {
        public TypedWireServiceHostOAuth(Type serviceType, IInstanceProvider instanceProvider, Uri[] baseAddresses)
            : base(serviceType, instanceProvider, baseAddresses)
        {
        }

        /// <summary>
        /// Adds the typed-wire serializer behavior first, then the cloud OAuth observability
        /// behavior.
        /// </summary>
        protected override void AddSubDomainServiceBehaviors()
        {
            Description.Behaviors.Add(new TypedWireDataContractSerializerServiceBehavior());
            Description.Behaviors.Add(TypedWireOperationObservabilityFactory.CreateCloudOAuthBehavior());
        }
    }

    public class TypedWireServiceHostFactoryOAuth : HuxleyServiceHostFactoryOAuth
    {
        /// <summary>
        /// The throw expression rejects a null resolver before the base constructor runs; null is
        /// passed as the base's first argument.
        /// </summary>
        public TypedWireServiceHostFactoryOAuth(Func<Type, IInstanceProvider> instanceProviderResolver)
            : base(null, instanceProviderResolver ?? throw new ArgumentNullException(nameof(instanceProviderResolver)))
        {
        }

        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            // WCF activation passes the hosted service name as constructorString. It is resolved
            // to a Type here and handed to the Type-based overload.
            var serviceType = ResolveServiceType(constructorString);
            return CreateServiceHost(serviceType, baseAddresses);
        }

        protected override HuxleyServiceHostOAuth CreateServiceHostInstance(Type serviceType, IInstanceProvider instanceProvider, Uri[] baseAddresses)
        {
            return new TypedWireServiceHostOAuth(serviceType, instanceProvider, baseAddresses);
        }

        private static Type ResolveServiceType(string constructorString)
        {
            if (string.IsNullOrWhiteSpace(constructorString))
            {
                throw new ArgumentException("Service type is required.", nameof(constructorString));
            }

            // Resolution tries three ways in order: Type.GetType on the whole string, then the
            // same name in each loaded assembly, then the part before the first comma in each
            // loaded assembly.
            var directlyResolvedType = Type.GetType(constructorString, false);
            if (directlyResolvedType != null)
            {
                return directlyResolvedType;
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var resolvedType = assembly.GetType(constructorString, false, false);
                if (resolvedType != null)
                {
                    return resolvedType;
                }
            }

            // "Ns.MyService, Ns.Services" becomes "Ns.MyService", which matches the type in any
            // loaded assembly even if the named assembly could not be resolved. Assemblies not yet
            // loaded are not searched.
            var simpleName = constructorString.Contains(",")
                ? constructorString.Split(',')[0].Trim()
                : constructorString.Trim();

            var fallbackType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(simpleName, false, false))
                .FirstOrDefault(t => t != null);

            // When several loaded assemblies define the name, the first one returned by
            // GetAssemblies wins.
            if (fallbackType != null)
            {
                return fallbackType;
            }

            throw new InvalidOperationException($"Unable to resolve typed-wire service type '{constructorString}'.");
        }
    }
}

/*
 * Hosts typed-wire services with an instance provider passed in at construction. It replaces the
 * provider the base host chose and fixes the order of service behaviors: the HuxleyServiceBehavior
 * holding that provider, then the typed-wire serializer behavior, then a new network observability
 * behavior. The replacement runs in the constructor and again in InitializeRuntime at Open, so
 * behaviors added in between do not break that order.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.ServiceModel.Server.Analytics;
using VALNEVIK.Huxley.ServiceModel.Server.Behavior;

namespace VALNEVIK.Huxley.ServiceModel.Server.ServiceHost
{
    /// <summary>
    /// Custom ServiceHost that injects an IInstanceProvider for typed-wire services.
    /// </summary>
    public class TypedWireServiceHost : HuxleyServiceHost
    {
        private readonly IInstanceProvider _instanceProvider;

        public TypedWireServiceHost(Type serviceType, IInstanceProvider instanceProvider, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
            if (instanceProvider == null)
            {
                throw new ArgumentNullException(nameof(instanceProvider));
            }

            _instanceProvider = instanceProvider;
            ReplaceTypedWireBehaviors();
        }

        /// <summary>
        /// The base constructor runs ApplyConfiguration, which calls this before _instanceProvider
        /// is assigned, so ServerInstanceProvider is used at that point. The constructor then swaps
        /// that behavior out once the field is set.
        /// </summary>
        protected override IInstanceProvider CreateInstanceProvider()
        {
            return _instanceProvider ?? base.CreateInstanceProvider();
        }

        protected override void InitializeRuntime()
        {
            ReplaceTypedWireBehaviors();
            base.InitializeRuntime();
        }

        private void ReplaceTypedWireBehaviors()
        {
            if (_instanceProvider == null)
            {
                return;
            }

            var huxleyBehavior = Description.Behaviors.Find<HuxleyServiceBehavior>();
            if (huxleyBehavior != null)
            {
                // Removing first is required because the type-keyed collection would reject a
                // second HuxleyServiceBehavior.
                Description.Behaviors.Remove(huxleyBehavior);
            }

            Description.Behaviors.Add(new HuxleyServiceBehavior(_instanceProvider));
            EnsureTypedWireSerializerAfterHuxley(Description.Behaviors);
            EnsureTypedWireNetworkObservability(Description.Behaviors);
        }

        internal static void EnsureTypedWireSerializerAfterHuxley(KeyedByTypeCollection<IServiceBehavior> behaviors)
        {
            if (behaviors == null)
            {
                throw new ArgumentNullException(nameof(behaviors));
            }

            var typedWireSerializerBehavior = behaviors.Find<TypedWireDataContractSerializerServiceBehavior>();
            if (typedWireSerializerBehavior != null)
            {
                // Removing and re-adding moves an existing serializer behavior to the end of the
                // collection, after the HuxleyServiceBehavior just added; when none exists, a new
                // one is added.
                behaviors.Remove(typedWireSerializerBehavior);
            }
            else
            {
                typedWireSerializerBehavior = new TypedWireDataContractSerializerServiceBehavior();
            }

            behaviors.Add(typedWireSerializerBehavior);
        }

        internal static void EnsureTypedWireNetworkObservability(KeyedByTypeCollection<IServiceBehavior> behaviors)
        {
            if (behaviors == null)
            {
                throw new ArgumentNullException(nameof(behaviors));
            }

            var observabilityBehavior = behaviors.Find<TypedWireOperationObservabilityBehavior>();
            if (observabilityBehavior != null)
            {
                behaviors.Remove(observabilityBehavior);
            }

            // Any existing observability behavior is discarded and a new one from
            // CreateNetworkCacheOnlyBehavior is added at the end.
            behaviors.Add(TypedWireOperationObservabilityFactory.CreateNetworkCacheOnlyBehavior());
        }
    }
}

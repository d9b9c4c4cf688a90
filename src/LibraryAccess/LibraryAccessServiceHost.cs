/*
 * Hosts the library access service and adds a LibraryAccessServiceBehavior once the base
 * configuration has been applied, so every endpoint dispatches through that behavior's instance
 * provider.
 */
using System;
using System.ServiceModel;

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
	public class LibraryAccessServiceHost : System.ServiceModel.ServiceHost
	{
		public LibraryAccessServiceHost(Type serviceType, params Uri[] baseAddresses)
			: base(serviceType, baseAddresses)
		{
		}

		protected override void ApplyConfiguration()
		{
			base.ApplyConfiguration();
			Description.Behaviors.Add(new LibraryAccessServiceBehavior());
		}
	}
}

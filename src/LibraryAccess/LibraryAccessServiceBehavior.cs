/*
 * Installs one instance provider on the dispatch runtime of every endpoint of every channel
 * dispatcher of the host. It is a LibraryAccessInstanceProvider unless another is passed in, and
 * the same provider object serves all endpoints. The binding-parameter and validation hooks do
 * nothing.
 */
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
	public class LibraryAccessServiceBehavior : IServiceBehavior
	{
		private readonly IInstanceProvider _provider;

		public LibraryAccessServiceBehavior()
			: this(new LibraryAccessInstanceProvider())
		{
		}

		public LibraryAccessServiceBehavior(IInstanceProvider provider)
		{
			_provider = provider;
		}

		public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
			foreach (var cd in serviceHostBase.ChannelDispatchers)
			{
				// The cast assumes every entry in ChannelDispatchers is a ChannelDispatcher; any
				// other kind would throw InvalidCastException.
				foreach (var ed in ((ChannelDispatcher) cd).Endpoints)
				{
					ed.DispatchRuntime.InstanceProvider = _provider;
				}
			}
		}

		public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
		}
	}
}

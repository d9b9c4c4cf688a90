/*
 * Adapts a factory that needs only a company file to ServerInstanceProvider, whose factory also
 * receives the application; the adapter simply drops that argument. Every IInstanceProvider call
 * is forwarded unchanged to the wrapped provider.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.API.Core;

namespace VALNEVIK.Huxley.ServiceModel.Server.Instance
{
	public sealed class TypedWireNetworkInstanceProvider : IInstanceProvider
	{
		private readonly ServerInstanceProvider _inner;

		public TypedWireNetworkInstanceProvider(Func<ICompanyFile, object> serviceFactory)
		{
			// A null factory is rejected when the provider is constructed rather than on the first
			// request.
			if (serviceFactory == null)
			{
				throw new ArgumentNullException("serviceFactory");
			}

			_inner = new ServerInstanceProvider((application, companyFile) => serviceFactory(companyFile));
		}

		public object GetInstance(InstanceContext instanceContext)
		{
			return _inner.GetInstance(instanceContext);
		}

		public object GetInstance(InstanceContext instanceContext, Message message)
		{
			return _inner.GetInstance(instanceContext, message);
		}

		public void ReleaseInstance(InstanceContext instanceContext, object instance)
		{
			_inner.ReleaseInstance(instanceContext, instance);
		}
	}
}

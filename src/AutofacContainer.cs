/*
 * Wraps an Autofac container behind the business layer's IIocContainer interface, forwarding each
 * class-typed resolve request straight to it.
 */
using Autofac;

namespace VALNEVIK.Huxley.ServiceModel.Server
{
    public class AutofacContainer : BusinessLayer.IIocContainer
    {
        private readonly IContainer _container;

        public AutofacContainer(IContainer container)
        {
            _container = container;
        }

        public T Resolve<T>() where T : class
        {
            return _container.Resolve<T>();
        }
    }
}

// Stand-in for Autofac.Integration.Wcf (Autofac.Wcf), which no registry serves here: the
// container that the WCF hosting factory resolves from.
using Autofac;

namespace Autofac.Integration.Wcf
{
    public static class AutofacHostFactory
    {
        public static IContainer Container { get; set; }
    }
}

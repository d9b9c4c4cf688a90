// Stand-in for the ARLive dynamic assembly resolver: an assembly that fails to bind is
// answered with a loaded one of the same simple name, else with the file of that name in the
// program's folder.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VALNEVIK.ARLive.Dynamic.Resolver
{
    public class DynamicAssemblyResolver
    {
        public Assembly ResolveEventHandler(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name);
            if (loaded != null)
            {
                return loaded;
            }

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}

/*
 * Starts one WCF service host, chosen by the first command-line argument, and outside the cloud
 * modes also a library access server; it then blocks on the console and shuts both down. Main
 * records the mode in ApplicationContext first, so the library access check further down reads it.
 * Each host is created through Open, which catches any failure, prints it and leaves the host out
 * of the list. Main then carries on, and only hosts that actually opened are closed at the end.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using VALNEVIK.Huxley.Service.Gateway.Service;
using VALNEVIK.Huxley.ServiceModel.Server.Instance;
using VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess;
using VALNEVIK.Huxley.ServiceModel.Server.ServiceHost;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Context;

namespace VALNEVIK.Huxley.ServiceModel.Server.Example
{
    /// <summary>
    /// Does the host's part: the Windows service's in the network modes, IIS's in the cloud
    /// modes. The argument picks the host; it serves until Enter or end of input.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no argument the program runs in "network" mode.
            var mode = args.Length > 0 ? args[0] : "network";
            var hosts = new List<ServiceHostBase>();
            // Any mode starting with "cloud" counts as IIS hosting: "cloud-oauth" gives false and
            // "typedwire" gives true.
            ApplicationContext.IsWindowsService = !mode.StartsWith("cloud");
            // The base address is read in every mode, network ones included, and a missing
            // CloudBaseAddress setting makes the Uri constructor throw before any host starts.
            var baseAddress = new[] { new Uri(ConfigurationManager.AppSettings["CloudBaseAddress"]) };

            // The switch runs inside Open, so an unknown mode's ArgumentException is printed
            // rather than ending the program, and Main goes on waiting for input with no host.
            Open(hosts, () =>
            {
                switch (mode)
                {
                    case "network":
                        return new HuxleyServiceHostFactory().CreateServiceHost(typeof(GatewayService));
                    case "network-oauth":
                        return new HuxleyServiceHostFactoryOAuth().CreateServiceHost(typeof(GatewayService));
                    case "typedwire":
                        return new TypedWireServiceHostFactory().CreateServiceHost(typeof(GatewayService),
                            companyFile => new GatewayService(companyFile.Application, companyFile, false, TierMode.Old));
                    case "cloud-oauth":
                        return new HuxleyServiceHostFactoryOAuth().CreateServiceHost("GatewayService", baseAddress);
                    case "cloud-typedwire":
                        return new TypedWireServiceHostFactoryOAuth(type => new ServerInstanceProviderCloudOAuth(
                                companyFile => new GatewayService(companyFile.Application, companyFile, true, TierMode.LocalCloud)))
                            .CreateServiceHost(typeof(GatewayService).FullName, baseAddress);
                    default:
                        throw new ArgumentException("Unknown mode " + mode + ": network, network-oauth, typedwire, cloud-oauth or cloud-typedwire.");
                }
            });

            LibraryAccessServer libraryAccessServer = null;
            if (ApplicationContext.IsWindowsService)
            {
                libraryAccessServer = new LibraryAccessServer(typeof(LibraryAccessServer).Assembly.GetName().Version.ToString());
                try
                {
                    libraryAccessServer.Start();
                    // The printed pipe address is put together here from the assembly version; it
                    // is not read back from the server.
                    Console.WriteLine("Library access: net.pipe://localhost/HuxleyServer-{0}/HuxleyLibraryAccessPipe", typeof(LibraryAccessServer).Assembly.GetName().Version);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Library access server failed to start: " + ex.Message);
                    // Cleared on failure, so the shutdown step skips Stop for a server that never
                    // started.
                    libraryAccessServer = null;
                }
            }

            // ReadLine also returns, with null, when input ends, so an already closed input ends
            // serving straight away.
            Console.ReadLine();

            libraryAccessServer?.Stop();
            foreach (var host in hosts)
            {
                host.Close();
            }
        }

        private static void Open(List<ServiceHostBase> hosts, Func<ServiceHostBase> createHost)
        {
            try
            {
                // A host joins the list only after Open succeeds, so a host that failed to open is
                // never closed later.
                var host = createHost();
                host.Open();
                hosts.Add(host);
                foreach (var endpoint in host.Description.Endpoints)
                {
                    Console.WriteLine("Serving " + endpoint.Contract.Name + " on " + endpoint.Address);
                }
            }
            catch (Exception ex)
            {
                // The whole exception, stack trace included, is printed here, while the library
                // access failure prints only its message.
                Console.WriteLine("Service host failed to start: " + ex);
            }
        }
    }
}

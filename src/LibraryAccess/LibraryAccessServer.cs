/*
 * Hosts the library access service on a named pipe whose address depends on the version string
 * given at construction. Start builds and opens the host, and Stop closes it and clears the field.
 */
using System;
using System.ServiceModel;
using VALNEVIK.Huxley.BusinessLayer.Framework.Core;
using VALNEVIK.Huxley.BusinessLayer.Repositories;
using VALNEVIK.Huxley.Context;
using VALNEVIK.Huxley.Service.Factory;

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
    /// <summary>
    /// Generally there will be one instance per process. It provides a library access service host for other processes such as Sql servers.
    /// </summary>
    public class LibraryAccessServer : ILibraryAccessServer
    {
        private readonly string _version;
        private System.ServiceModel.ServiceHost _host;

        public LibraryAccessServer(string version)
        {
            _version = version;
        }

        public void Start()
        {   
            // The version is formatted into the URI seed, so hosts for different versions listen
            // on different pipe addresses.
            var address = new Uri(string.Format(StringConstants.LibraryAccessNamedPipeUriSeed, _version));

            _host = new LibraryAccessServiceHost(typeof(LibraryAccessService), address);

            _host.AddServiceEndpoint(typeof(ILibraryAccessService), new NetNamedPipeBinding() , StringConstants.LibraryAccessNamedPipeName);
           
            _host.Open();
        }

        public void Stop()
        {
            if (_host == null || _host.State ==  CommunicationState.Closed)
            {
                return;
            }

            _host.Close();
            // Clearing the field makes any later Stop return early.
            _host = null;
        }
    }
}

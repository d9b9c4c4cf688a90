/*
 * Exercises the server's WCF hosts end to end over loopback HTTP. Each test builds a host from one
 * of the host factories and opens it. It then calls GatewayService or a probe through
 * TestSupport.Call with the network message headers, and closes the host in a finally block so
 * later tests can open a host on the same address. The tests check that the company file named in
 * the headers is the one served, and that version and session problems come back as faults naming
 * the server's exception type. They also check that files outside the library root are refused,
 * and how the typed-wire host wraps invokers, disposes company files and orders its behaviors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.BusinessLayer.Core;
using VALNEVIK.Huxley.BusinessLayer.Framework.Core;
using VALNEVIK.Huxley.BusinessLayer.Repositories;
using VALNEVIK.Huxley.Context;
using VALNEVIK.Huxley.DataAccessLayer.Utilities;
using VALNEVIK.Huxley.Service.Factory;
using VALNEVIK.Huxley.Service.Gateway.API;
using VALNEVIK.Huxley.Service.Gateway.Service;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.ServiceModel.Helpers;
using VALNEVIK.Huxley.ServiceModel.Server.Analytics;
using VALNEVIK.Huxley.ServiceModel.Server.Behavior;
using VALNEVIK.Huxley.ServiceModel.Server.Instance;
using VALNEVIK.Huxley.ServiceModel.Server.ServiceHost;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Context;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Server.Tests
{
    public class NetworkHostingTests
    {
        /// <summary>
        /// Every gateway call in this class goes here, so the hosts created for GatewayService are
        /// expected to listen at this address under the server's base address.
        /// </summary>
        private static readonly string GatewayAddress = ServerHostingHelper.BaseServerAddress + "GatewayService.svc";

        public NetworkHostingTests()
        {
            // xUnit builds a new instance of the class for each test, so every test runs with the
            // application flagged as a Windows service.
            ApplicationContext.IsWindowsService = true;
        }

        [Fact]
        public void GatewayHost_ServesTheCompanyFileNamedInTheHeaders()
        {
            // CreateCompanyFile returns a library-relative name, which the CompanyFile header
            // carries as is; dataFileGuid is read from the new file so the reply can be matched
            // against it.
            var companyFile = TestSupport.CreateCompanyFile(out var dataFileGuid);
            var host = new HuxleyServiceHostFactory().CreateServiceHost(typeof(GatewayService));
            host.Open();
            try
            {
                var info = TestSupport.Call<IGatewayService, GatewayCompanyFileInfo>(GatewayAddress, TestSupport.NetworkHeaders(companyFile), gateway => gateway.GetCompanyFileInfo());

                Assert.Equal(dataFileGuid, info.DataFileGuid);
                // The plain network host reports "Old"; the OAuth host reports "IwsDirect" and the
                // typed-wire factory here reports "ServerTierGateway", so the tier mode shows
                // which path served the call.
                Assert.Equal("Old", info.TierMode);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void GatewayHost_FaultsWithHuxleyVersionExceptionForAnotherProductVersion()
        {
            var companyFile = TestSupport.CreateCompanyFile(out _);
            var host = new HuxleyServiceHostFactory().CreateServiceHost(typeof(GatewayService));
            host.Open();
            try
            {
                // Version 0.9 in the licence header differs from the server assembly version that
                // NetworkHeaders uses by default, so the call must fail; the fault detail carries
                // the full type name of the server's exception rather than the exception itself.
                var fault = Assert.Throws<FaultException<ExceptionDetail>>(() => TestSupport.Call<IGatewayService, GatewayCompanyFileInfo>(
                    GatewayAddress, TestSupport.NetworkHeaders(companyFile, version: new Version(0, 9)), gateway => gateway.GetCompanyFileInfo()));

                Assert.Equal(typeof(HuxleyVersionException).FullName, fault.Detail.Type);
            }
            finally
            {
                host.Close();
            }
        }
    
        [Fact]
        public void OAuthHost_ServesTheSessionsCompanyFileAgainAfterReleasingTheThreadsConnection()
        {
            // Unlike the other tests, the OAuth headers carry the full path under the library root
            // rather than the relative name.
            var path = Path.Combine(TestSupport.LibraryRoot, TestSupport.CreateCompanyFile(out var dataFileGuid));
            // The test opens the company file itself and registers it under a fresh session token,
            // so the OAuth host is expected to find it through the SessionToken header instead of
            // opening its own.
            var application = new Application(ServerServiceFactoryManager.Instance, new ApplicationLicence(), null, new FileProfileRepository());
            var companyFile = new CompanyFile(application, new SqlCeConnection(path), new LocalServiceContext());
            var sessionToken = Guid.NewGuid().ToString();
            CompanyFileSessionCache.AddSession(sessionToken, companyFile);
            var host = new HuxleyServiceHostFactoryOAuth().CreateServiceHost(typeof(GatewayService));
            host.Open();
            try
            {
                var info = Call(TestSupport.NetworkHeaders(path, sessionToken));

                Assert.Equal(dataFileGuid, info.DataFileGuid);
                Assert.Equal("IwsDirect", info.TierMode);

                // Mono's WCF never calls ReleaseInstance, so the test makes the calls that WCF would.
                var provider = new ServerInstanceProviderNetworkModeOAuth();
                // The request message carries the same headers, so GetInstance resolves the same
                // session; the instance is used for one operation and then released, as after a
                // real call.
                var instance = provider.GetInstance(new InstanceContext(new object()), TestSupport.RequestMessage(TestSupport.NetworkHeaders(path, sessionToken)));
                ((IGatewayService)instance).GetCompanyFileInfo();
                provider.ReleaseInstance(null, instance);
                // Releasing must leave the session's company file open, because the session cache
                // still holds it, and the next call through the host must still be served from it.
                Assert.False(companyFile.IsDisposed);
                Assert.Equal(dataFileGuid, Call(TestSupport.NetworkHeaders(path, sessionToken)).DataFileGuid);

                // A token with no entry in the session cache faults with
                // HuxleySessionTimeoutException's type name.
                var fault = Assert.Throws<FaultException<ExceptionDetail>>(() => Call(TestSupport.NetworkHeaders(path, "unknown-session")));
                Assert.Equal(typeof(HuxleySessionTimeoutException).FullName, fault.Detail.Type);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void OAuthProvider_RefusesCompanyFilesOutsideTheLibraryRoot()
        {
            // No instance context is passed, so the path must be rejected from the message headers
            // alone.
            var provider = new ServerInstanceProviderNetworkModeOAuth();

            // One absolute path under the temp directory and one relative path climbing out with
            // "..", both outside the library root.
            foreach (var path in new[] { Path.Combine(Path.GetTempPath(), "outside.myox"), Path.Combine("..", "outside.myox") })
            {
                Assert.Throws<UnauthorizedAccessException>(() => provider.GetInstance(null, TestSupport.RequestMessage(TestSupport.NetworkHeaders(path))));
            }
        }

        [Fact]
        public void TypedWireHost_ServesTheFactorysInstanceWrappedOnceAndDisposesTheCompanyFileOnRelease()
        {
            var companyFilePath = TestSupport.CreateCompanyFile(out var dataFileGuid);
            ICompanyFile opened = null;
            // The delegate records the company file the host opened, so the test can later check
            // whether it was disposed, and builds the gateway with the ServerTierGateway tier mode
            // that the reply reports back.
            var host = new TypedWireServiceHostFactory().CreateServiceHost(typeof(GatewayService), companyFile =>
            {
                opened = companyFile;
                return new GatewayService(companyFile.Application, companyFile, false, TierMode.ServerTierGateway);
            });
            host.Open();
            try
            {
                // Gathers the invoker of every operation on every endpoint of every channel
                // dispatcher.
                var invokers = host.ChannelDispatchers.Cast<ChannelDispatcher>().SelectMany(d => d.Endpoints).SelectMany(e => e.DispatchRuntime.Operations).Select(o => o.Invoker).ToList();
                Assert.NotEmpty(invokers);
                // Each invoker must be a TypedWireOperationInvoker whose private _inner field is
                // not itself one, i.e. wrapped exactly once; the field is found by name through
                // reflection, so renaming it breaks this test.
                Assert.All(invokers, invoker => Assert.IsNotType<TypedWireOperationInvoker>(
                    typeof(TypedWireOperationInvoker).GetField("_inner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Assert.IsType<TypedWireOperationInvoker>(invoker))));

                var info = Call(TestSupport.NetworkHeaders(companyFilePath));

                Assert.Equal(dataFileGuid, info.DataFileGuid);
                Assert.Equal("ServerTierGateway", info.TierMode);

                // Calls the first endpoint's instance provider directly, so the test can see the
                // release step.
                var provider = (IInstanceProvider)host.ChannelDispatchers.Cast<ChannelDispatcher>().First().Endpoints.First().DispatchRuntime.InstanceProvider;
                var instanceContext = new InstanceContext(new object());
                var instance = provider.GetInstance(instanceContext, TestSupport.RequestMessage(TestSupport.NetworkHeaders(companyFilePath)));
                // The company file stays open while the instance is alive and must be disposed by
                // ReleaseInstance.
                Assert.False(((CompanyFile)opened).IsDisposed);
                provider.ReleaseInstance(instanceContext, instance);
                Assert.True(((CompanyFile)opened).IsDisposed);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void TypedWireHost_DisposesTheCompanyFileWhenTheFactoryThrows()
        {
            var companyFilePath = TestSupport.CreateCompanyFile(out _);
            ICompanyFile opened = null;
            var host = new TypedWireServiceHostFactory().CreateServiceHost(typeof(GatewayService), companyFile =>
            {
                opened = companyFile;
                // The factory fails after the host has already opened the company file; the call
                // must fault and the file must still end up disposed.
                throw new InvalidOperationException("factory failed");
            });
            host.Open();
            try
            {
                Assert.ThrowsAny<FaultException>(() => Call(TestSupport.NetworkHeaders(companyFilePath)));
                Assert.True(((CompanyFile)opened).IsDisposed);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void TypedWireHost_KeepsAnOperationsExceptionDetailFromTheCaller()
        {
            var companyFilePath = TestSupport.CreateCompanyFile(out _);
            // OperationProbe's static Body decides what the operation does, so it is set just
            // before the call.
            var host = new TypedWireServiceHostFactory().CreateServiceHost(typeof(OperationProbe), companyFile => new OperationProbe());
            host.Open();
            try
            {
                OperationProbe.Body = () => throw new InvalidOperationException("internal detail");
                // Assert.Throws matches the exact type, so a FaultException<ExceptionDetail> like
                // the gateway faults above would fail this assertion.
                var fault = Assert.Throws<FaultException>(() => TestSupport.Call<IOperationProbe, object>(
                    ServerHostingHelper.BaseServerAddress + "OperationProbe.svc", TestSupport.NetworkHeaders(companyFilePath), probe => { probe.Run(); return null; }));

                // The operation's own exception message must not reach the caller in the fault.
                Assert.DoesNotContain("internal detail", fault.Message);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void TypedWireBehaviors_StandOnceEachAfterTheHuxleyBehavior()
        {
            // The two typed-wire behaviors start ahead of HuxleyServiceBehavior, the reverse of
            // the wanted order; KeyedByTypeCollection holds at most one item per type.
            var behaviors = new KeyedByTypeCollection<IServiceBehavior>
            {
                TypedWireOperationObservabilityFactory.CreateNetworkCacheOnlyBehavior(),
                new TypedWireDataContractSerializerServiceBehavior(),
                new HuxleyServiceBehavior(null)
            };

            // A second pass must neither add nor move behaviors, so both Ensure methods are
            // checked for repeat calls.
            for (var pass = 0; pass < 2; pass++)
            {
                TypedWireServiceHost.EnsureTypedWireSerializerAfterHuxley(behaviors);
                TypedWireServiceHost.EnsureTypedWireNetworkObservability(behaviors);
            }

            // Expected end state: the Huxley behavior first, then the serializer behavior, then
            // the observability behavior, each once.
            Assert.Equal(new[] { typeof(HuxleyServiceBehavior), typeof(TypedWireDataContractSerializerServiceBehavior), typeof(TypedWireOperationObservabilityBehavior) },
                behaviors.Select(b => b.GetType()));
        }

        /// <summary>
        /// Shorthand for a GetCompanyFileInfo call on the gateway address with the given headers.
        /// </summary>
        private static GatewayCompanyFileInfo Call(IDictionary<string, string> headers)
        {
            return TestSupport.Call<IGatewayService, GatewayCompanyFileInfo>(GatewayAddress, headers, gateway => gateway.GetCompanyFileInfo());
        }
    }
}

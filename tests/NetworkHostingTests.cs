using System;
using System.ServiceModel;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.Service.Gateway.API;
using VALNEVIK.Huxley.Service.Gateway.Service;
using VALNEVIK.Huxley.ServiceModel.Helpers;
using VALNEVIK.Huxley.ServiceModel.Server.ServiceHost;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Context;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Server.Tests
{
    public class NetworkHostingTests
    {
        private static readonly string GatewayAddress = ServerHostingHelper.BaseServerAddress + "GatewayService.svc";

        public NetworkHostingTests()
        {
            ApplicationContext.IsWindowsService = true;
        }

        [Fact]
        public void GatewayHost_ServesTheCompanyFileNamedInTheHeaders()
        {
            var companyFile = TestSupport.CreateCompanyFile(out var dataFileGuid);
            var host = new HuxleyServiceHostFactory().CreateServiceHost(typeof(GatewayService));
            host.Open();
            try
            {
                var info = TestSupport.Call<IGatewayService, GatewayCompanyFileInfo>(GatewayAddress, TestSupport.NetworkHeaders(companyFile), gateway => gateway.GetCompanyFileInfo());

                Assert.Equal(dataFileGuid, info.DataFileGuid);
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
                var fault = Assert.Throws<FaultException<ExceptionDetail>>(() => TestSupport.Call<IGatewayService, GatewayCompanyFileInfo>(
                    GatewayAddress, TestSupport.NetworkHeaders(companyFile, version: new Version(0, 9)), gateway => gateway.GetCompanyFileInfo()));

                Assert.Equal(typeof(HuxleyVersionException).FullName, fault.Detail.Type);
            }
            finally
            {
                host.Close();
            }
        }
    }
}

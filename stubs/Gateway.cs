// Stand-in for the gateway service (VALNEVIK.Huxley.Service.Gateway), whose real operations
// belong to the accounting engine: its one operation reports the company file it was built
// with.
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.Service.Gateway.API;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using VALNEVIK.RedisLogger.Batched;

namespace VALNEVIK.Huxley.Service.Gateway.API
{
    [ServiceContract]
    public interface IGatewayService
    {
        [OperationContract]
        GatewayCompanyFileInfo GetCompanyFileInfo();
    }

    [DataContract]
    public class GatewayCompanyFileInfo
    {
        [DataMember]
        public Guid DataFileGuid { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string TierMode { get; set; }
    }
}

namespace VALNEVIK.Huxley.Service.Gateway.Service
{
    public class GatewayService : IGatewayService
    {
        private readonly ICompanyFile _companyFile;
        private readonly TierMode _tierMode;

        public GatewayService(IApplication application, ICompanyFile companyFile, bool hasExistingSessionKey, TierMode tierMode)
        {
            _companyFile = companyFile;
            _tierMode = tierMode;
        }

        public GatewayService(IApplication application, ICompanyFile companyFile, bool userWasAlreadyLoggedIn, TierMode tierMode, IBatchLogger analyticsLogger, string instanceId, string deploymentId)
            : this(application, companyFile, userWasAlreadyLoggedIn, tierMode)
        {
        }

        public GatewayCompanyFileInfo GetCompanyFileInfo()
        {
            return new GatewayCompanyFileInfo
            {
                DataFileGuid = _companyFile?.DataFileGuid ?? Guid.Empty,
                UserName = _companyFile?.UserName,
                TierMode = _tierMode.ToString()
            };
        }
    }
}

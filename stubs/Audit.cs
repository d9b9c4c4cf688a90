// Stand-in for the cloud audit and table storage library (AR.Cloud.Common): Azure table
// storage can't be had here, so the auditor writes each record through Trace.
using System;
using System.Diagnostics;
using Microsoft.WindowsAzure.Storage;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Network;

namespace AR.Cloud.Common.Audit
{
    public enum AuditEventType
    {
        CompanyFileAccessDenied
    }

    public interface IAuditor
    {
        void Log(Guid companyFileId, string userId, string description, AuditEventType eventType, string details, Guid userAuthenticationId, string sourceIpAddress, string loginSessionId, string data);
    }

    public class Auditor : IAuditor
    {
        private readonly CloudStorageAccount _storageAccount;

        public Auditor(CloudStorageAccount storageAccount, INetworkUnavailableRetryAction networkUnavailableRetryAction)
        {
            _storageAccount = storageAccount;
        }

        public void Log(Guid companyFileId, string userId, string description, AuditEventType eventType, string details, Guid userAuthenticationId, string sourceIpAddress, string loginSessionId, string data)
        {
            Trace.WriteLine($"Audit {eventType} to {_storageAccount.TableEndpoint}: file {companyFileId}, session {loginSessionId}, user {userId ?? userAuthenticationId.ToString()}, from {sourceIpAddress}: {description} {details} {data}");
        }
    }
}

namespace AR.Cloud.Common.Classic.Storage.Table
{
    public static class CloudTableNames
    {
        public const string CompanyFileTokenCache = "CompanyFileTokenCache";
    }

    public interface ICloudTableProvider
    {
        string TableName { get; }
    }

    public class CloudTableProvider : ICloudTableProvider
    {
        public CloudTableProvider(CloudStorageAccount storageAccount, string tableName, INetworkUnavailableRetryAction networkUnavailableRetryAction)
        {
            TableName = tableName;
        }

        public string TableName { get; }
    }
}

/*
 * Read-only view of the cloud deployment's settings: the nested service, collaboration, event hub
 * and telemetry configurations, storage connection strings, identity endpoints and audience, and
 * role instance identifiers.
 */
using VALNEVIK.Huxley.Utilities.DataPlatformTelemetry;

namespace VALNEVIK.Huxley.Cloud.Configuration
{
    public interface ICloudConfiguration
    {
        IHuxleyServicesConfiguration HuxleyServicesConfiguration { get; }
        ICollaborationServicesConfiguration CollaborationServicesConfiguration { get; }
        EventHubConfiguration EventHubConfiguration { get; }
        DataPlatformTelemetryConfiguration DataPlatformTelemetryConfiguration { get; }
        string AuditConnectionString { get; }
        string TrustedIssuerStorageConnectionString { get; }
        string OAuthTokenCacheConnectionString { get; }
        string OAuthServiceBaseAddress { get; }
        string IdamAuthority { get; }
        string IdamValidAudience { get; }
        string ValnevikIdentityProviderUrl { get; }
        string RoleEnvironmentInstanceId { get; }
        string RoleEnvironmentDeploymentId { get; }
        string DelayedServiceOperations { get; }
        int ServiceDelayTimeSeconds { get; }
        bool IncludeExceptionDetailInFaults { get; }

        /// <summary>
        /// By-name lookup for settings that have no property of their own; the contract leaves the
        /// result for an unknown name to the implementation.
        /// </summary>
        string GetSetting(string name);
    }
}

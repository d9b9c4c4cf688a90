/*
 * Loads the settings objects from appSettings once, on the first read of Configuration.
 * Constructing CloudConfiguration runs the property initializers, and each of these Loads one
 * settings section. The Lazy factory then Loads the instance's own writable properties, skipping
 * the get-only section properties. Load converts each key that is present with the property type's
 * TypeConverter in the invariant culture.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using VALNEVIK.Huxley.Utilities.DataPlatformTelemetry;

namespace VALNEVIK.Huxley.Cloud.Configuration
{
    /// <summary>
    /// The server's configuration, read once from the appSettings keys named as the properties
    /// (the event hub and telemetry sections take their section name as a prefix, for example
    /// "EventHubConnectionString"); a missing key keeps the default.
    /// </summary>
    public class CloudConfiguration : ICloudConfiguration
    {
        /// <summary>
        /// Lazy in its default mode also caches a failure: a bad value such as "abc" for an int
        /// setting makes every later read of Configuration throw the same exception.
        /// </summary>
        private static readonly Lazy<CloudConfiguration> Instance = new Lazy<CloudConfiguration>(() => Load(new CloudConfiguration(), string.Empty));

        public static ICloudConfiguration Configuration => Instance.Value;

        public IHuxleyServicesConfiguration HuxleyServicesConfiguration { get; } = Load(new HuxleyServicesConfiguration(), string.Empty);
        public ICollaborationServicesConfiguration CollaborationServicesConfiguration { get; } = Load(new CollaborationServicesConfiguration(), string.Empty);
        /// <summary>
        /// With this prefix the keys read are EventHubEnabled, EventHubMaxBatchSize,
        /// EventHubMinBatchSize and EventHubConnectionString.
        /// </summary>
        public EventHubConfiguration EventHubConfiguration { get; } = Load(new EventHubConfiguration(), "EventHub");
        public DataPlatformTelemetryConfiguration DataPlatformTelemetryConfiguration { get; } = Load(new DataPlatformTelemetryConfiguration(), "DataPlatformTelemetry");
        public string AuditConnectionString { get; set; } = "UseDevelopmentStorage=true";
        public string TrustedIssuerStorageConnectionString { get; set; } = "UseDevelopmentStorage=true";
        public string OAuthTokenCacheConnectionString { get; set; }
        public string OAuthServiceBaseAddress { get; set; }
        public string IdamAuthority { get; set; }
        public string IdamValidAudience { get; set; }
        public string ValnevikIdentityProviderUrl { get; set; }
        public string RoleEnvironmentInstanceId { get; set; }
        public string RoleEnvironmentDeploymentId { get; set; }
        public string DelayedServiceOperations { get; set; }
        public int ServiceDelayTimeSeconds { get; set; }
        public bool IncludeExceptionDetailInFaults { get; set; }

        public string GetSetting(string name)
        {
            // Returns the raw string, or null when the key is absent, with no conversion and no
            // default.
            return ConfigurationManager.AppSettings[name];
        }

        private static T Load<T>(T target, string prefix)
        {
            // Properties are listed from T, so T must be the concrete settings type for all of its
            // properties to load.
            foreach (var property in typeof(T).GetProperties())
            {
                var value = ConfigurationManager.AppSettings[prefix + property.Name];
                if (value != null && property.CanWrite)
                {
                    property.SetValue(target, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
                }
            }

            return target;
        }
    }
}

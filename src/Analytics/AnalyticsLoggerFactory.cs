/*
 * Builds the logger used for analytics events. Outside an app service it returns a Redis logger
 * that writes to the configured list. Inside an app service it returns a LogCentral logger
 * configured from the collaboration settings and the optional API key. Both loggers take their
 * on/off state from AnalyticsLoggerEnabled.
 */
using VALNEVIK.Huxley.Cloud.Configuration;
using VALNEVIK.RedisLogger.Redis;

namespace VALNEVIK.Huxley.ServiceModel.Server.Analytics
{
    public static class AnalyticsLoggerFactory
    {
        public static IRedisLogger Create(
            bool isAppService,
            IHuxleyServicesConfiguration services,
            ICollaborationServicesConfiguration collaboration,
            string logCentralApiKey = null)
        {
            // The collaboration settings and logCentralApiKey are read only on the app-service
            // path below.
            if (!isAppService)
            {
                // The flag is inverted because this constructor takes a disabled switch.
                return new VALNEVIK.RedisLogger.Redis.RedisLogger(
                    services.AnalyticsRedisConnectionString,
                    services.AnalyticsRedisListId,
                    disabled: !services.AnalyticsLoggerEnabled);
            }

            return new LogCentralAnalyticsLogger(
                services.AnalyticsLoggerEnabled,
                collaboration.LogCentralQueueName,
                collaboration.LogCentralApiUrl,
                logCentralApiKey,
                collaboration.LogCentralLogFileSizeInMB,
                collaboration.LogCentralNumberOfLogFiles);
        }
    }
}

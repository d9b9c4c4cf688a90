/*
 * Log central settings: queue name, API URL, and log file size and count.
 */
namespace VALNEVIK.Huxley.Cloud.Configuration
{
    public interface ICollaborationServicesConfiguration
    {
        string LogCentralQueueName { get; }
        string LogCentralApiUrl { get; }
        int LogCentralLogFileSizeInMB { get; }
        int LogCentralNumberOfLogFiles { get; }
    }
}

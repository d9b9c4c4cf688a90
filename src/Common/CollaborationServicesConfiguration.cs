/*
 * Log settings loaded by CloudConfiguration from unprefixed keys; the file size and file count
 * stay 10 and 5 unless set.
 */
namespace VALNEVIK.Huxley.Cloud.Configuration
{
    public class CollaborationServicesConfiguration : ICollaborationServicesConfiguration
    {
        public string LogCentralQueueName { get; set; }
        public string LogCentralApiUrl { get; set; }
        public int LogCentralLogFileSizeInMB { get; set; } = 10;
        public int LogCentralNumberOfLogFiles { get; set; } = 5;
    }
}

/*
 * Event hub settings read by CloudConfiguration from keys prefixed "EventHub"; disabled unless
 * EventHubEnabled is set to true.
 */
namespace VALNEVIK.Huxley.Cloud.Configuration
{
    public class EventHubConfiguration
    {
        public bool Enabled { get; set; }
        public int MaxBatchSize { get; set; } = 100;
        public int MinBatchSize { get; set; } = 1;
        public string ConnectionString { get; set; }
    }
}

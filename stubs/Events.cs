// Stand-in for the event and telemetry libraries (Azure Event Hubs, Kinesis Firehose), which
// can't be had here: the emitters and publishers the container registers, with no service
// behind them.
using System;
using VALNEVIK.Huxley.Utilities.EventEmitter;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.Utilities.EventEmitter
{
    public interface IEventDelivery
    {
    }

    public interface IEventEmitter
    {
    }

    public class EventEmitter : IEventEmitter
    {
        public EventEmitter(bool enabled, int maxBatchSize, int minBatchSize, IEventDelivery delivery, TimeSpan? flushInterval, ILogger logger)
        {
        }

        public void Start()
        {
        }
    }

    public class AzureEventHubDelivery : IEventDelivery
    {
        public AzureEventHubDelivery(string connectionString)
        {
        }
    }
}

namespace VALNEVIK.Huxley.Utilities.DataPlatformTelemetry
{
    public interface IDataPlatformTelemetryConfiguration
    {
        bool IsEnabled { get; }
        int MaxBatchSize { get; }
        int MinBatchSize { get; }
    }

    public class DataPlatformTelemetryConfiguration : IDataPlatformTelemetryConfiguration
    {
        public bool IsEnabled { get; set; }
        public int MaxBatchSize { get; set; } = 100;
        public int MinBatchSize { get; set; } = 1;
        public int MaxPartialFailureRetries { get; set; }
        public string Region { get; set; }
        public string AwsAccessKey { get; set; }
        public string AwsSecretKey { get; set; }
        public string StreamMappings { get; set; }

        public static IDataPlatformTelemetryConfiguration FromSettings(bool isEnabled, int maxBatchSize, int minBatchSize, int maxPartialFailureRetries, string region, string awsAccessKey, string awsSecretKey, string streamMappings)
        {
            return new DataPlatformTelemetryConfiguration
            {
                IsEnabled = isEnabled,
                MaxBatchSize = maxBatchSize,
                MinBatchSize = minBatchSize,
                MaxPartialFailureRetries = maxPartialFailureRetries,
                Region = region,
                AwsAccessKey = awsAccessKey,
                AwsSecretKey = awsSecretKey,
                StreamMappings = streamMappings
            };
        }
    }

    public class NoOpDataPlatformTelemetryDelivery : IEventDelivery
    {
    }

    public class DataPlatformTelemetryStreamResolver
    {
        public DataPlatformTelemetryStreamResolver(IDataPlatformTelemetryConfiguration configuration)
        {
        }
    }

    public class DataPlatformTelemetryEventDelivery : IEventDelivery
    {
        public DataPlatformTelemetryEventDelivery(object firehoseClient, DataPlatformTelemetryStreamResolver streamResolver, IDataPlatformTelemetryConfiguration configuration)
        {
        }

        /// <summary>
        /// No Kinesis Firehose can be reached from here, so no client is made.
        /// </summary>
        public static object CreateFirehoseClient(IDataPlatformTelemetryConfiguration configuration)
        {
            return null;
        }
    }

    public interface IDataPlatformTelemetryPublisher
    {
        bool IsEnabled { get; }
    }

    public class DataPlatformTelemetryPublisher : IDataPlatformTelemetryPublisher
    {
        public DataPlatformTelemetryPublisher(IDataPlatformTelemetryConfiguration configuration, IEventEmitter eventEmitter)
        {
            IsEnabled = configuration.IsEnabled && eventEmitter != null;
        }

        public bool IsEnabled { get; }
    }
}

namespace VALNEVIK.Huxley.ApplicationServices.Container.API.Events
{
    public class SingleTopicAzureEventHubDelivery : IEventDelivery
    {
        public SingleTopicAzureEventHubDelivery(string connectionString, string topic)
        {
        }
    }

    public interface IContainerEventPublisher
    {
    }

    public class ContainerEventPublisher : IContainerEventPublisher
    {
        public ContainerEventPublisher(IEventDelivery delivery)
        {
        }
    }
}

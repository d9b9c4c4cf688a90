using System;
using System.Collections.Generic;
using VALNEVIK.Huxley.ServiceModel.Server.Analytics;
using VALNEVIK.RedisLogger.Batched;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Server.Tests
{
    public class AnalyticsTests
    {
        [Fact]
        public void Execute_LogsOneFailureWithTheExceptionChainOutermostFirstAndRethrows()
        {
            var logger = new RecordingBatchLogger();
            var executor = new TypedWireOperationExecutor(new TypedWireOperationObservabilityOptions { AnalyticsLogger = logger });
            var failure = new InvalidOperationException("outer", new ArgumentException("inner"));

            var thrown = Assert.Throws<InvalidOperationException>(() => executor.Execute("IContract_Operation", () => throw failure));

            Assert.Same(failure, thrown);
            var logged = Assert.IsType<TypedWireServiceDispatchEvent>(Assert.Single(logger.Events));
            Assert.Equal(TypedWireServiceDispatchEvent.OpStatus.Failure, logged.OperationStatus);
            Assert.Equal("IContract_Operation", logged.Operation);
            Assert.Equal(new[] { "outer", "inner" }, logged.OperationExceptionMessage);
        }
    }

    internal sealed class RecordingBatchLogger : IBatchLogger
    {
        public List<LogEvent> Events { get; } = new List<LogEvent>();

        public bool IsEnabled => true;

        public void Log(LogEvent logEvent)
        {
            lock (Events)
            {
                Events.Add(logEvent);
            }
        }
    }
}

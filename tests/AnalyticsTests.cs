/*
 * Tests for the dispatch analytics around typed-wire service operations. Two tests open a real
 * OAuth host on loopback and call it through TestSupport. The rest drive the operation executor,
 * the invoker wrapping, the analytics logger factory and the container directly.
 * RecordingBatchLogger stands in for the analytics sink; tests that register it in the container
 * have to reset the container when they finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Autofac;
using Autofac.Integration.Wcf;
using AR.Cloud.Common.Audit;
using VALNEVIK.AccountRight.Cloud.Auth.OAuth;
using VALNEVIK.Huxley.Cloud.Configuration;
using VALNEVIK.Huxley.ServiceModel.Server.Analytics;
using VALNEVIK.Huxley.ServiceModel.Server.ServiceHost;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Context;
using VALNEVIK.RedisLogger.Batched;
using VALNEVIK.RedisLogger.Redis;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Server.Tests
{
    public class AnalyticsTests
    {
        [Fact]
        public void TypedWireOAuthHost_LogsOneDispatchEventPerCall()
        {
            ApplicationContext.IsWindowsService = false;
            var logger = new RecordingBatchLogger();
            var builder = new ContainerBuilder();
            // The real registrations come first, and the recorder is registered after them so that
            // Autofac resolves IBatchLogger to it: with Autofac the last registration wins.
            IoC.RegisterServices(builder);
            builder.RegisterInstance(logger).As<IBatchLogger>();
            IoC.SetContainer(builder.Build());
            var dataFileGuid = Guid.NewGuid();
            // The first path segment after api is a GUID, so the event's data file GUID can be
            // checked against dataFileGuid.
            var address = $"http://127.0.0.1:18737/api/{dataFileGuid}/TypedWire.svc";
            // The values "session" and "file" come back as LoginSessionId and CollabFileId, which
            // ties each header to its event field.
            var httpHeaders = new Dictionary<string, string> { { "x-myobarl-cflsid", "session" }, { "x-myobarl-cfid", "file" } };
            // The factory gets an instance-provider callback, so OperationProbe instances come
            // from the test provider and not from the container.
            var host = new TypedWireServiceHostFactoryOAuth(type => new OperationProbeInstanceProvider(type))
                .CreateServiceHost(typeof(OperationProbe).FullName, new[] { new Uri(address) });
            host.Open();
            try
            {
                // OperationProbe.Body is static, so each call runs whatever body was set last; an
                // empty body gives the success path.
                OperationProbe.Body = () => { };
                TestSupport.Call<IOperationProbe, object>(address, new Dictionary<string, string>(), probe => { probe.Run(); return null; }, httpHeaders);

                // Assert.Single proves one successful call logs exactly one event, and that event
                // is a TypedWireServiceDispatchEvent.
                var success = Assert.IsType<TypedWireServiceDispatchEvent>(Assert.Single(logger.Events));
                Assert.Equal("IOperationProbe_Run", success.Operation);
                Assert.Equal(TypedWireServiceDispatchEvent.OpStatus.Success, success.OperationStatus);
                // The elapsed time is nullable, and it is filled in for a completed call.
                Assert.NotNull(success.OperationElapsedTimeMilliseconds);
                Assert.Equal(address, success.Url);
                Assert.Equal(dataFileGuid.ToString(), success.DataFielGuid);
                Assert.Equal("session", success.LoginSessionId);
                Assert.Equal("file", success.CollabFileId);
                // The client connects over loopback, so the recorded source address is the
                // loopback address.
                Assert.Equal("127.0.0.1", success.SourceIpAddress);

                // The inner exception is there so the logged message chain has more than one
                // entry; the test checks only that it contains "outer".
                OperationProbe.Body = () => throw new InvalidOperationException("outer", new ArgumentException("inner"));
                // A service-side exception reaches the client as a FaultException or a subclass of
                // it, so ThrowsAny is used and not Throws.
                Assert.ThrowsAny<FaultException>(() => TestSupport.Call<IOperationProbe, object>(address, new Dictionary<string, string>(), probe => { probe.Run(); return null; }, httpHeaders));

                var failure = Assert.IsType<TypedWireServiceDispatchEvent>(logger.Events.Last());
                // The count of two shows the failed call added one event only, on top of the
                // earlier success.
                Assert.Equal(2, logger.Events.Count);
                Assert.Equal(TypedWireServiceDispatchEvent.OpStatus.Failure, failure.OperationStatus);
                Assert.Contains("outer", failure.OperationExceptionMessage);
            }
            finally
            {
                host.Close();
                // Clearing the container keeps the recorder registration from leaking into later
                // tests that share the static IoC.
                IoC.SetContainer(null);
            }
        }

        [Fact]
        public void TypedWireOAuthHost_RunsAnAsyncOperationThroughItsWrappedInvoker()
        {
            ApplicationContext.IsWindowsService = false;
            // Each hosting test uses its own port, and this address has no data file GUID segment.
            var address = "http://127.0.0.1:18738/AsyncProbe.svc";
            var host = new TypedWireServiceHostFactoryOAuth(type => new OperationProbeInstanceProvider(type))
                .CreateServiceHost(typeof(AsyncOperationProbe).FullName, new[] { new Uri(address) });
            host.Open();
            try
            {
                // Calling BeginRun and then EndRun uses the asynchronous pattern, so the wrapped
                // invoker has to pass the async operation through and return its result, "ran".
                Assert.Equal("ran", TestSupport.Call<IAsyncOperationProbe, string>(address, new Dictionary<string, string>(), probe => probe.EndRun(probe.BeginRun(null, null))));
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void Execute_LogsOneFailureWithTheExceptionChainOutermostFirstAndRethrows()
        {
            var logger = new RecordingBatchLogger();
            var executor = new TypedWireOperationExecutor(new TypedWireOperationObservabilityOptions { AnalyticsLogger = logger });
            // Four nested exceptions, so the test can show how deep the logged chain goes.
            var failure = new InvalidOperationException("outer", new ArgumentException("middle", new FormatException("inner", new TimeoutException("fourth"))));

            // The operation throws the prepared instance, and Execute must let it out after
            // logging.
            var thrown = Assert.Throws<InvalidOperationException>(() => executor.Execute("IContract_Operation", () => throw failure));

            // Same, not just an equal type: Execute rethrows the original object and does not wrap
            // it.
            Assert.Same(failure, thrown);
            var logged = Assert.IsType<TypedWireServiceDispatchEvent>(Assert.Single(logger.Events));
            Assert.Equal(TypedWireServiceDispatchEvent.OpStatus.Failure, logged.OperationStatus);
            Assert.Equal("IContract_Operation", logged.Operation);
            // Only the three outermost messages appear, outermost first; the innermost "fourth" is
            // not in the logged chain.
            Assert.Equal(new[] { "outer", "middle", "inner" }, logged.OperationExceptionMessage);
        }

        [Fact]
        public void Execute_ReturnsTheResultWhenTheAnalyticsLoggerThrows()
        {
            // The logger throws on every Log call, so this checks that a failure in analytics
            // never reaches the caller.
            var executor = new TypedWireOperationExecutor(new TypedWireOperationObservabilityOptions { AnalyticsLogger = new ThrowingBatchLogger() });

            // Execute still returns 42 even though the logger threw.
            Assert.Equal(42, executor.Execute("IContract_Operation", () => 42));
        }

        [Fact]
        public void ExtractDataFileGuid_TakesTheFirstGuidSegmentElseTheEmptyGuid()
        {
            var first = Guid.NewGuid().ToString();

            // The path holds two GUIDs, and only the first one, first, is returned.
            Assert.Equal(first, TypedWireOperationExecutor.ExtractDataFileGuid($"/api/{first}/{Guid.NewGuid()}/items"));
            // An empty path falls back to the empty GUID in string form.
            Assert.Equal(Guid.Empty.ToString(), TypedWireOperationExecutor.ExtractDataFileGuid(string.Empty));
            // A path with no GUID segment, "/api/items", gives the same fallback.
            Assert.Equal(Guid.Empty.ToString(), TypedWireOperationExecutor.ExtractDataFileGuid("/api/items"));
        }

        [Fact]
        public void WrapInvokerIfNeeded_NeverWrapsTwice()
        {
            var executor = new TypedWireOperationExecutor(new TypedWireOperationObservabilityOptions());
            // A plain invoker is wrapped once, into a TypedWireOperationInvoker.
            var wrapped = TypedWireOperationObservabilityBehavior.WrapInvokerIfNeeded(new NullInvoker(), executor, "C_Op");

            Assert.IsType<TypedWireOperationInvoker>(wrapped);
            // Passing in an invoker that is already wrapped returns that same object, so applying
            // the behavior twice cannot nest wrappers.
            Assert.Same(wrapped, TypedWireOperationObservabilityBehavior.WrapInvokerIfNeeded(wrapped, executor, "C_Op"));
        }

        [Fact]
        public void AnalyticsLoggerFactory_GivesRedisOffAppServiceAndLogCentralOnIt()
        {
            // A random queue name gives each run its own output file under the temp folder.
            var services = new HuxleyServicesConfiguration { AnalyticsLoggerEnabled = true };
            var collaboration = new CollaborationServicesConfiguration { LogCentralQueueName = Guid.NewGuid().ToString("N"), LogCentralApiUrl = "https://logcentral.example/" };

            // With the first argument false, the factory returns the Redis logger whatever the
            // other settings are.
            Assert.IsType<VALNEVIK.RedisLogger.Redis.RedisLogger>(AnalyticsLoggerFactory.Create(false, services, collaboration));
            // With the first argument true and a whitespace key, the logger that comes back is
            // disabled.
            Assert.False(AnalyticsLoggerFactory.Create(true, services, collaboration, " ").IsEnabled);

            // A non-blank key gives an enabled LogCentralAnalyticsLogger, which is disposed at the
            // end of the using block.
            using (var logCentral = Assert.IsType<LogCentralAnalyticsLogger>(AnalyticsLoggerFactory.Create(true, services, collaboration, "key")))
            {
                Assert.True(logCentral.IsEnabled);
                logCentral.Log("event-json");
            }

            // The file is read only after disposal, and it must hold exactly the one logged line,
            // under temp/LogCentral/<queue name>.log.
            Assert.Equal(new[] { "event-json" }, File.ReadAllLines(Path.Combine(Path.GetTempPath(), "LogCentral", collaboration.LogCentralQueueName + ".log")));
        }

        [Fact]
        public void LogCentralLogger_DropsNullAndEmptyMessages()
        {
            var writer = new RecordingWriter();
            // RecordingWriter has Write and Dispose, and it captures what the logger passes on for
            // writing.
            var logger = new LogCentralAnalyticsLogger(true, writer);

            logger.Log((string)null);
            logger.Log(string.Empty);
            // The batch overload filters entries one by one: the null and empty entries are
            // dropped and the two real ones keep their order.
            logger.Log(new[] { "one", null, string.Empty, "two" });

            Assert.Equal(new[] { "one", "two" }, writer.Messages);
        }

        [Fact]
        public void IoC_FindsKeyedRegistrationsOnAppServiceAndUnkeyedElsewhere()
        {
            // The same checks run with and without WEBSITE_SITE_NAME, and the expected results
            // flip on appService.
            foreach (var appService in new[] { false, true })
            {
                Environment.SetEnvironmentVariable("WEBSITE_SITE_NAME", appService ? "site" : null);
                try
                {
                    IoC.SetContainer(null);
                    // Before the container is built, resolving the cloud configuration still
                    // returns the static CloudConfiguration.Configuration instance.
                    Assert.Same(CloudConfiguration.Configuration, IoC.Resolve<ICloudConfiguration>(new Dictionary<string, object>()));
                    IoC.InitializeContainer();

                    // When WEBSITE_SITE_NAME is absent, the auditor is registered without a name;
                    // when it is set, there is no unnamed registration.
                    Assert.Equal(!appService, AutofacHostFactory.Container.IsRegistered<IAuditor>());
                    // When WEBSITE_SITE_NAME is set, the auditor is registered under
                    // IoC.AuditorRegistrationName, and ResolveAuditor finds it in both modes.
                    Assert.Equal(appService, AutofacHostFactory.Container.IsRegisteredWithName<IAuditor>(IoC.AuditorRegistrationName));
                    Assert.IsType<Auditor>(IoC.ResolveAuditor());
                    Assert.Equal("Issuers", IoC.ResolveTrustedIssuerTableProvider("Issuers").TableName);
                    Assert.IsType<CompanyFileTokenValidator>(IoC.Resolve<ICompanyFileTokenValidator>());
                    // The Redis logger interface resolves to the LogCentralAnalyticsLogger only
                    // when WEBSITE_SITE_NAME is set.
                    Assert.Equal(appService, IoC.Resolve<IRedisLogger>() is LogCentralAnalyticsLogger);
                    Assert.Same(CloudConfiguration.Configuration.HuxleyServicesConfiguration, IoC.GetContainer().Resolve<IHuxleyServicesConfiguration>());
                }
                finally
                {
                    // The variable and the container are reset in finally, so the next loop pass
                    // and later tests start clean even if an assertion fails.
                    Environment.SetEnvironmentVariable("WEBSITE_SITE_NAME", null);
                    IoC.SetContainer(null);
                }
            }
        }

        /// <summary>
        /// An analytics sink that throws on every event while still reporting itself enabled, so
        /// the logging path is actually taken.
        /// </summary>
        private sealed class ThrowingBatchLogger : IBatchLogger
        {
            public bool IsEnabled => true;

            public void Log(LogEvent logEvent)
            {
                throw new InvalidOperationException("analytics down");
            }
        }

        /// <summary>
        /// A synchronous invoker that returns null with no outputs, used only as something to wrap.
        /// </summary>
        private sealed class NullInvoker : System.ServiceModel.Dispatcher.IOperationInvoker
        {
            public bool IsSynchronous => true;

            public object[] AllocateInputs() => new object[0];

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                outputs = new object[0];
                return null;
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) => throw new NotSupportedException();

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) => throw new NotSupportedException();
        }

        /// <summary>
        /// Collects the messages the LogCentralAnalyticsLogger hands on; Dispose does nothing.
        /// </summary>
        private sealed class RecordingWriter
        {
            public List<string> Messages { get; } = new List<string>();

            public void Write(string message)
            {
                Messages.Add(message);
            }

            public void Dispose()
            {
            }
        }
    }

    /// <summary>
    /// Shared sink that keeps every event in arrival order for assertions.
    /// </summary>
    internal sealed class RecordingBatchLogger : IBatchLogger
    {
        public List<LogEvent> Events { get; } = new List<LogEvent>();

        public bool IsEnabled => true;

        public void Log(LogEvent logEvent)
        {
            // The lock on the list serializes adds, because events from hosted calls are logged on
            // service threads and not on the test thread.
            lock (Events)
            {
                Events.Add(logEvent);
            }
        }
    }
}

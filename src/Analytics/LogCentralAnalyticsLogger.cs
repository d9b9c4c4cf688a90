/*
 * Forwards log messages to a logger object created at runtime by reflection from a type named by
 * an assembly-qualified string, so this assembly needs no compile-time reference to that type. The
 * public constructor calls CreateAnalyticsLogger, which returns null when logging is disabled or
 * apiUrl or apiKey is blank; otherwise it loads the type, finds a static factory method and
 * invokes it. The internal constructor looks up Write(string) and Dispose() once. Log then calls
 * Write for each message, and Flush and Dispose both invoke the underlying Dispose. Invoke unwraps
 * reflection's wrapper exception so callers see the exception the called method threw.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using VALNEVIK.RedisLogger.Redis;

namespace VALNEVIK.Huxley.ServiceModel.Server.Analytics
{
    /// <summary>
    /// Bridges Huxley Web/TW to the shared Huxley.Cloud LogCentral Serilog file-buffer producer.
    /// Huxley.Cloud owns the Serilog dependency and Kinesis file-buffer shipping behavior.
    /// </summary>
    public sealed class LogCentralAnalyticsLogger : IRedisLogger
    {
        /// <summary>
        /// Passed to Type.GetType; the type and assembly names must both match exactly, or creating
        /// an enabled logger throws.
        /// </summary>
        public const string AnalyticsLoggerTypeName = "VALNEVIK.Huxley.Cloud.Instrumentation.Serilog.SerilogAnalyticsLogger, Huxley.Cloud";

        private readonly bool _enabled;
        /// <summary>
        /// Null when logging is disabled or the API settings are blank; every public member checks
        /// it before making a reflective call.
        /// </summary>
        private readonly object _analyticsLogger;
        /// <summary>
        /// Resolved once in the constructor and reused for every message, so the method lookup is
        /// not repeated per write.
        /// </summary>
        private readonly MethodInfo _write;
        private readonly MethodInfo _dispose;

        /// <summary>
        /// Chains to the internal constructor so that method lookup and validation happen in one
        /// place; the object it passes may be null.
        /// </summary>
        public LogCentralAnalyticsLogger(
            bool enabled,
            string queue,
            string apiUrl,
            string apiKey,
            int bufferFileSizeMegabytes,
            int retainedBufferFileCount)
            : this(
                enabled,
                CreateAnalyticsLogger(
                    enabled,
                    queue,
                    apiUrl,
                    apiKey,
                    bufferFileSizeMegabytes,
                    retainedBufferFileCount))
        {
        }

        /// <summary>
        /// Accepts any already-built object that exposes a public Write(string) and a parameterless
        /// Dispose().
        /// </summary>
        internal LogCentralAnalyticsLogger(bool enabled, object analyticsLogger)
        {
            _enabled = enabled;
            _analyticsLogger = analyticsLogger;

            // A null object gives a no-op logger: the lookups are skipped and _write and _dispose
            // stay null.
            if (analyticsLogger == null)
            {
                return;
            }

            // Exact-signature lookups, so a Write overload that takes another parameter type does
            // not match.
            _write = analyticsLogger.GetType().GetMethod("Write", new[] { typeof(string) });
            _dispose = analyticsLogger.GetType().GetMethod("Dispose", Type.EmptyTypes);

            // Fails at construction instead of at the first log call; if both methods are missing,
            // only Write is reported.
            if (_write == null || _dispose == null)
            {
                throw new MissingMethodException(analyticsLogger.GetType().FullName,
                    _write == null ? "Write" : "Dispose");
            }
        }

        public bool IsEnabled
        {
            // For example, enabled=true with a blank apiKey gives a null object, so this reports
            // false.
            get { return _enabled && _analyticsLogger != null; }
        }

        public void Log(string message)
        {
            // Null or empty messages are dropped without calling the underlying logger.
            if (!_enabled || _analyticsLogger == null || string.IsNullOrEmpty(message))
            {
                return;
            }

            Invoke(_analyticsLogger, _write, new object[] { message });
        }

        public void Log(IEnumerable<string> messages)
        {
            // The null-logger check is left to the single-message Log, which each element passes
            // through; null or empty elements are skipped there.
            if (!_enabled || messages == null)
            {
                return;
            }

            foreach (var message in messages)
            {
                Log(message);
            }
        }

        public void Flush()
        {
            if (_analyticsLogger == null)
            {
                return;
            }

            // Flushing is done by invoking Dispose on the underlying object. This check ignores
            // _enabled, so a disabled instance that still holds an object disposes it too.
            Invoke(_analyticsLogger, _dispose, null);
        }

        public void Dispose()
        {
            Flush();
        }

        private static object CreateAnalyticsLogger(
            bool enabled,
            string queue,
            string apiUrl,
            string apiKey,
            int bufferFileSizeMegabytes,
            int retainedBufferFileCount)
        {
            // Returning null here makes the public constructor produce a no-op instance instead of
            // throwing.
            if (!enabled || string.IsNullOrWhiteSpace(apiUrl) || string.IsNullOrWhiteSpace(apiKey))
            {
                return null;
            }

            // throwOnError is true, so a missing assembly or type throws instead of returning
            // null.
            var loggerType = Type.GetType(AnalyticsLoggerTypeName, true);
            // Requires a public static method whose parameters are exactly (string, string,
            // string, int, int), in that order.
            var factory = loggerType.GetMethod(
                "CreateForHuxleyWeb",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[]
                {
                    typeof(string),
                    typeof(string),
                    typeof(string),
                    typeof(int),
                    typeof(int)
                },
                null);

            if (factory == null)
            {
                throw new MissingMethodException(loggerType.FullName, "CreateForHuxleyWeb");
            }

            // The target is null because the factory is static; the argument order matches the
            // signature looked up above.
            return Invoke(
                null,
                factory,
                new object[]
                {
                    queue,
                    apiUrl,
                    apiKey,
                    bufferFileSizeMegabytes,
                    retainedBufferFileCount
                });
        }

        /// <summary>
        /// Reflection wraps any exception thrown by the called method in TargetInvocationException;
        /// this rethrows the inner exception with its original stack trace.
        /// </summary>
        private static object Invoke(object target, MethodInfo method, object[] arguments)
        {
            try
            {
                return method.Invoke(target, arguments);
            }
            catch (TargetInvocationException ex)
            {
                if (ex.InnerException == null)
                {
                    // With no inner exception, the wrapper itself is rethrown unchanged.
                    throw;
                }

                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                // ExceptionDispatchInfo.Throw never returns; this line only satisfies the rule
                // that every path must return or throw.
                throw;
            }
        }
    }
}

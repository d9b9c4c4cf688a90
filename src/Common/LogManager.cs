/*
 * Hands out loggers that write each message as one Trace line holding a UTC round-trip timestamp,
 * the level and the logger name. That name is the given type's full name. Without a type, the
 * declaring type of the method one stack frame up is used, and Huxley when that cannot be found.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Logging
{
    /// <summary>
    /// Creates loggers named after their class that write through System.Diagnostics.Trace.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// NoInlining keeps this method in its own stack frame; if it were inlined, frame 1 would
        /// be the caller's caller and the logger would carry the wrong name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetCurrentClassLogger(Type loggerType = null)
        {
            var type = loggerType ?? new StackFrame(1, false).GetMethod()?.DeclaringType;
            return new TraceLogger(type?.FullName ?? "Huxley");
        }

        private sealed class TraceLogger : ILogger
        {
            private readonly string _name;

            public TraceLogger(string name)
            {
                _name = name;
            }

            public void Debug(string message)
            {
                Write("Debug", message);
            }

            public void Information(string format, params object[] args)
            {
                // The message is formatted only when arguments are passed, so a message containing
                // braces is written verbatim instead of throwing FormatException.
                Write("Information", args == null || args.Length == 0 ? format : string.Format(format, args));
            }

            public void Warning(string message)
            {
                Write("Warning", message);
            }

            public void ErrorException(string message, Exception exception)
            {
                Write("Error", message + Environment.NewLine + exception);
            }

            private void Write(string level, string message)
            {
                Trace.WriteLine($"{DateTime.UtcNow:o} {level} {_name}: {message}");
            }
        }
    }
}

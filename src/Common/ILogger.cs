/*
 * Logging contract with four levels; only Information takes a format string and arguments, and
 * errors carry their exception.
 */
using System;

namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Logging
{
    public interface ILogger
    {
        void Debug(string message);

        void Information(string format, params object[] args);

        void Warning(string message);

        void ErrorException(string message, Exception exception);
    }
}

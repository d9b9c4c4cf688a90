/*
 * Logs an unhandled service-call exception at error level through one logger shared by all
 * instances, and does not rethrow it.
 */
using System;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.ServiceModel.Behavior
{
    public class ExceptionWatcher
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public void Watch(Exception exception)
        {
            Logger.ErrorException("Unhandled exception in a service call.", exception);
        }
    }
}

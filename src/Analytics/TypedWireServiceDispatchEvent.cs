/*
 * Holds the fields of one analytics event for a dispatched operation; the event is passed to the
 * base LogEvent under its type name, and the executor fills its settable properties.
 */
using System.Collections.Generic;
using VALNEVIK.RedisLogger.Batched;

namespace VALNEVIK.Huxley.ServiceModel.Server.Analytics
{
    /// <summary>
    /// This class is for TypedWire Analytics
    /// </summary>
    public class TypedWireServiceDispatchEvent : LogEvent
    {
        public TypedWireServiceDispatchEvent() : base("TypedWireServiceDispatchEvent", null, null)
        {
            // The lists are non-null from construction so exception details can be appended
            // directly; a capacity of 3 matches the default chain depth recorded per event.
            OperationExceptionType = new List<string>(3);
            OperationExceptionMessage = new List<string>(3);
            OperationExceptionStackTrace = new List<string>(3);
        }

        public enum OpStatus
        {
            /// <summary>
            /// Explicitly 0, so a new event reports Success until a failure sets its status.
            /// </summary>
            Success = 0,
            Failure = 1,
        }

        public string ApplicationVersion { get; set; }
        public string EnvironmentDeploymentId { get; set; }
        public string EnvironmentInstanceId { get; set; }

        public string SerialNumber { get; set; }
        public string UserId { get; set; }
        public string CollabFileId { get; set; }
        public string DataFielGuid { get; set; }
        public string Url { get; set; }
        public string LoginSessionId { get; set; }
        public string Operation { get; set; }

        /// <summary>
        /// Nullable, so an event built outside the executor can leave the duration unset.
        /// </summary>
        public long? OperationElapsedTimeMilliseconds { get; set; }
        public OpStatus OperationStatus { get; set; }
        public IList<string> OperationExceptionType { get; set; }
        public IList<string> OperationExceptionMessage { get; set; }
        public IList<string> OperationExceptionStackTrace { get; set; }
        public string CallTraceId { get; set; }
        public string Arguments { get; set; }
        public string SourceIpAddress { get; set; }
        public string SerializerType { get; set; }

    }
}

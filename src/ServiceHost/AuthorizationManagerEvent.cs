/*
 * Defines the analytics record for one authorization check, which is sent through a batched
 * logger. The event name goes to the base constructor, and every property is a plain settable
 * field that the OAuth authorization manager fills in.
 */
using VALNEVIK.RedisLogger.Batched;

namespace VALNEVIK.Huxley.ServiceModel.Server.ServiceHost
{
    public class AuthorizationManagerEvent : LogEvent
    {
        public AuthorizationManagerEvent() : base("AuthorizationManagerEvent")
        {
        }

        public string ApplicationVersion { get; set; }
        public string EnvironmentDeploymentId { get; set; }
        public string EnvironmentInstanceId { get; set; }
        public string CollabFileId { get; set; }
        public string Url { get; set; }
        public string LoginSessionId { get; set; }
        public string CallTraceId { get; set; }
        public string Operation { get; set; }
        /// <summary>
        /// This is nullable, so an event can exist without a timing, but the manager in this
        /// document always sets it.
        /// </summary>
        public long? OperationElapsedTimeMilliseconds { get; set; }
        public string Status { get; set; }
        public string Details { get; set; }
        public string SourceIpAddress { get; set; }
        public string UserId { get; set; }
    }
}

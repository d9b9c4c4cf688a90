// Stand-in for the VALNEVIK.RedisLogger library, which no registry serves: analytics events
// are sent as JSON in batches and pushed onto a Redis list through StackExchange.Redis.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using StackExchange.Redis;
using VALNEVIK.RedisLogger.Redis;

namespace VALNEVIK.RedisLogger.Batched
{
    public class LogEvent
    {
        public LogEvent(string eventName, string eventId = null, DateTime? timestamp = null)
        {
            EventName = eventName;
            EventId = eventId ?? Guid.NewGuid().ToString();
            Timestamp = timestamp ?? DateTime.UtcNow;
        }

        public string EventName { get; }

        public string EventId { get; }

        public DateTime Timestamp { get; }
    }

    public interface IBatchLogger
    {
        bool IsEnabled { get; }

        void Log(LogEvent logEvent);
    }

    /// <summary>
    /// Queues each event as JSON and hands the queue to the Redis logger once it holds a batch,
    /// or when the period ends.
    /// </summary>
    public class BatchLogger : IBatchLogger
    {
        private readonly IRedisLogger _redisLogger;
        private readonly int _batchSize;
        private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
        private readonly Timer _timer;

        public BatchLogger(IRedisLogger redisLogger, int batchSize, int batchPeriodMilliseconds)
        {
            _redisLogger = redisLogger;
            _batchSize = Math.Max(1, batchSize);
            var period = batchPeriodMilliseconds > 0 ? batchPeriodMilliseconds : Timeout.Infinite;
            _timer = new Timer(state => Flush(), null, period, period);
        }

        public bool IsEnabled => _redisLogger.IsEnabled;

        public void Log(LogEvent logEvent)
        {
            _queue.Enqueue(JsonConvert.SerializeObject(logEvent));
            if (_queue.Count >= _batchSize)
            {
                Flush();
            }
        }

        private void Flush()
        {
            var batch = new List<string>();
            string message;
            while (batch.Count < _batchSize && _queue.TryDequeue(out message))
            {
                batch.Add(message);
            }

            if (batch.Count > 0)
            {
                _redisLogger.Log(batch);
            }
        }
    }
}

namespace VALNEVIK.RedisLogger.Redis
{
    public interface IRedisLogger : IDisposable
    {
        bool IsEnabled { get; }

        void Log(string message);

        void Log(IEnumerable<string> messages);

        void Flush();
    }

    /// <summary>
    /// Pushes each message onto the Redis list as it is logged; connects on the first push, and
    /// never when disabled.
    /// </summary>
    public class RedisLogger : IRedisLogger
    {
        private readonly string _listId;
        private readonly bool _disabled;
        private readonly Lazy<ConnectionMultiplexer> _connection;

        public RedisLogger(string connectionString, string listId, bool disabled)
        {
            _listId = listId;
            _disabled = disabled || string.IsNullOrWhiteSpace(connectionString);
            _connection = new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(connectionString));
        }

        public bool IsEnabled => !_disabled;

        public void Log(string message)
        {
            Log(new[] { message });
        }

        public void Log(IEnumerable<string> messages)
        {
            if (!IsEnabled)
            {
                return;
            }

            _connection.Value.GetDatabase().ListRightPush(_listId, messages.Select(message => (RedisValue)message).ToArray());
        }

        public void Flush()
        {
        }

        public void Dispose()
        {
            if (_connection.IsValueCreated)
            {
                _connection.Value.Dispose();
            }
        }
    }
}

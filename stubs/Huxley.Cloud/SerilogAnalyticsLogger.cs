// Stand-in for the Huxley.Cloud assembly's LogCentral Serilog producer: LogCentral and its
// Kinesis shipping can't be had here, so each message is appended to a local buffer file,
// rolled at the given size and kept to the given count of files.
using System;
using System.IO;

namespace VALNEVIK.Huxley.Cloud.Instrumentation.Serilog
{
    public sealed class SerilogAnalyticsLogger : IDisposable
    {
        private readonly object _lock = new object();
        private readonly long _fileSizeBytes;
        private readonly int _retainedFileCount;
        private bool _disposed;

        private SerilogAnalyticsLogger(string bufferPath, long fileSizeBytes, int retainedFileCount)
        {
            BufferPath = bufferPath;
            _fileSizeBytes = fileSizeBytes;
            _retainedFileCount = Math.Max(1, retainedFileCount);
        }

        /// <summary>
        /// The buffer file: the queue's name under the LogCentral folder of the temporary folder.
        /// </summary>
        public string BufferPath { get; }

        public static SerilogAnalyticsLogger CreateForHuxleyWeb(string queue, string apiUrl, string apiKey, int bufferFileSizeMegabytes, int retainedBufferFileCount)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "LogCentral")).FullName;
            return new SerilogAnalyticsLogger(Path.Combine(folder, queue + ".log"), bufferFileSizeMegabytes * 1024L * 1024L, retainedBufferFileCount);
        }

        public void Write(string message)
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                if (_fileSizeBytes > 0 && File.Exists(BufferPath) && new FileInfo(BufferPath).Length >= _fileSizeBytes)
                {
                    Roll();
                }

                File.AppendAllText(BufferPath, message + Environment.NewLine);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
            }
        }

        private void Roll()
        {
            var oldest = _retainedFileCount - 1;
            File.Delete(oldest == 0 ? BufferPath : BufferPath + "." + oldest);
            for (var index = _retainedFileCount - 2; index >= 0; index--)
            {
                var source = index == 0 ? BufferPath : BufferPath + "." + index;
                if (File.Exists(source))
                {
                    File.Move(source, BufferPath + "." + (index + 1));
                }
            }
        }
    }
}

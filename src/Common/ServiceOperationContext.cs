using System;

namespace VALNEVIK.Huxley.Services.Core.OperationsCache
{
    /// <summary>
    /// Ambient scope naming the service operation that runs on this thread; scopes nest.
    /// </summary>
    public sealed class ServiceOperationContext : IDisposable
    {
        [ThreadStatic]
        private static ServiceOperationContext _current;

        private readonly ServiceOperationContext _previous;

        public ServiceOperationContext(string operationName)
        {
            OperationName = operationName;
            _previous = _current;
            _current = this;
        }

        public static ServiceOperationContext Current => _current;

        public string OperationName { get; }

        public void Dispose()
        {
            _current = _previous;
        }
    }
}

using System;
using System.ServiceModel;

namespace VALNEVIK.Huxley.API.ExceptionsHelper
{
    public static class LibraryExceptionExtensions
    {
        /// <summary>
        /// Wraps a library failure as a fault that carries the original exception's type,
        /// message and inner exceptions to the caller.
        /// </summary>
        public static FaultException<ExceptionDetail> WrapLibraryException(this Exception exception)
        {
            return new FaultException<ExceptionDetail>(new ExceptionDetail(exception), exception.Message);
        }
    }
}

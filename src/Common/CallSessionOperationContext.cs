/*
 * Gives each WCF operation a single session id by storing one instance as an extension of the
 * current OperationContext. The first lookup creates and attaches it, and later lookups in the
 * same operation find that same instance.
 */
using System;
using System.ServiceModel;

namespace VALNEVIK.Huxley.ServiceModel.Common
{
    /// <summary>
    /// Identifies one call: the same session id is seen by everything that handles the call.
    /// </summary>
    public class CallSessionOperationContext : IExtension<OperationContext>
    {
        public string SessionId { get; } = Guid.NewGuid().ToString();

        public static CallSessionOperationContext Current => GetOrCreateFromOperatonContext(OperationContext.Current);

        public static CallSessionOperationContext GetOrCreateFromOperatonContext(OperationContext operationContext)
        {
            if (operationContext == null)
            {
                // Without an operation context nothing is stored, so every call here returns a new
                // instance with a new id.
                return new CallSessionOperationContext();
            }

            var context = operationContext.Extensions.Find<CallSessionOperationContext>();
            if (context == null)
            {
                context = new CallSessionOperationContext();
                operationContext.Extensions.Add(context);
            }

            return context;
        }

        public void Attach(OperationContext owner)
        {
        }

        public void Detach(OperationContext owner)
        {
        }
    }
}

using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.API;

namespace VALNEVIK.Huxley.ServiceModel.Common
{
    public abstract class HuxleyBehaviorBase
    {
        /// <summary>
        /// Passes the Huxley exceptions the client acts on (version mismatch, expired session)
        /// back as faults that carry the exception's type and message.
        /// </summary>
        protected void ApplyErrorHandlingBehavior(ChannelDispatcher channelDispatcher)
        {
            if (!channelDispatcher.ErrorHandlers.OfType<HuxleyErrorHandler>().Any())
            {
                channelDispatcher.ErrorHandlers.Add(new HuxleyErrorHandler());
            }
        }

        /// <summary>
        /// Lifts the data contract serializer's object graph limit on every operation, so whole
        /// company file payloads pass.
        /// </summary>
        protected void ReplaceSerializer(ServiceEndpoint endpoint)
        {
            foreach (var operation in endpoint.Contract.Operations)
            {
                var serializerBehavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (serializerBehavior != null)
                {
                    serializerBehavior.MaxItemsInObjectGraph = int.MaxValue;
                }
            }
        }

        private sealed class HuxleyErrorHandler : IErrorHandler
        {
            public bool HandleError(System.Exception error)
            {
                return false;
            }

            public void ProvideFault(System.Exception error, MessageVersion version, ref Message fault)
            {
                if (!(error is HuxleyVersionException) && !(error is HuxleySessionTimeoutException))
                {
                    return;
                }

                var faultException = new FaultException<ExceptionDetail>(new ExceptionDetail(error), error.Message);
                fault = Message.CreateMessage(version, faultException.CreateMessageFault(), faultException.Action);
            }
        }
    }
}

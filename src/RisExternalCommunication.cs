/*
 * One service instance serves all callers concurrently: SendMessage stores the caller's callback
 * channel and then raises OnMessage, while SendRisAction calls back through the last stored
 * channel, so it needs an earlier SendMessage.
 */
using System.ServiceModel;
using Velneto.RISr2.Interface.Common;

namespace RisExternalCommunication
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RisExternalCommunication : IRisExternalCommunication
    {
        private IRisExternalCallback callback = null;

        public event MessageHandler OnMessage;

        public object SendMessage(ref RisExternalMessage msg)
        {
            callback = OperationContext.Current.GetCallbackChannel<IRisExternalCallback>();
            return OnMessage(ref msg);
        }

        public object SendRisAction(ref RisExternalMessage msg)
        {
            return callback.SendRisAction(ref msg);
        }
    }
}

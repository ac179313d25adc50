using System.Runtime.Serialization;
using System.ServiceModel;

namespace Velneto.RISr2.Interface.Common
{
    /// <summary>
    /// A msg between the RIS Integration and the external RIS: the method to call and its arguments
    /// </summary>
    [DataContract]
    public class RisExternalMessage
    {
        [DataMember]
        public string MethodName { get; set; }

        [DataMember]
        public object[] MethodArgs { get; set; }
    }

    public delegate object MessageHandler(ref RisExternalMessage msg);

    /// <summary>
    /// The service that the external RIS connects to (duplex: the external RIS is called back through IRisExternalCallback)
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IRisExternalCallback))]
    public interface IRisExternalCommunication
    {
        /// <summary>
        /// Raised for each msg sent by the external RIS; the handler's result is the reply
        /// </summary>
        event MessageHandler OnMessage;

        /// <summary>
        /// Called by the external RIS to send a msg
        /// </summary>
        [OperationContract]
        object SendMessage(ref RisExternalMessage msg);

        /// <summary>
        /// Sends a msg to the connected external RIS and returns its reply
        /// </summary>
        object SendRisAction(ref RisExternalMessage msg);
    }

    public interface IRisExternalCallback
    {
        [OperationContract]
        object SendRisAction(ref RisExternalMessage msg);
    }
}

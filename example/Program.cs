/*
 * Starts a RIS integration with a host partner that echoes each message it is handed to the
 * console, prints the integration's URI, and stops the integration when Enter is pressed.
 */
using System;
using RisIntegration;
using Velneto.RISr2.Interface.Common;

namespace Example
{
    /// <summary>
    /// The host RIS's part: prints each msg it is handed and replies to it
    /// </summary>
    class HostPartner : IRisIntegration
    {
        public object DoRisIntegrationAction(ref RisExternalMessage msg)
        {
            // A null MethodArgs is replaced by an empty array so that Join prints "Name()".
            Console.WriteLine("Host RIS handed: {0}({1})", msg.MethodName, string.Join(", ", msg.MethodArgs ?? new object[0]));
            // The returned string is the reply to the message.
            return "Done: " + msg.MethodName;
        }

        public void Stop() { }

        public string GetRisIntegrationUri() { return null; }

        public void SetIntegrationPartner(IRisIntegration partner) { }
    }

    class Program
    {
        static void Main()
        {
            RisIntegration.RisIntegration integration = new RisIntegration.RisIntegration(new HostPartner());
            Console.WriteLine(integration.GetRisIntegrationUri());
            Console.WriteLine("Press Enter to stop");
            Console.ReadLine();
            integration.Stop();
        }
    }
}

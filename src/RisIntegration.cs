/*
 * Hosts a WCF endpoint through which an external RIS talks to this process, and relays messages
 * between that endpoint and a partner IRisIntegration. The constructor reads RISIntegration.config
 * to choose between a dual HTTP binding and a named-pipe binding and to set a receive timeout. It
 * then opens a ServiceHost around one RisExternalCommunication object, at an address that includes
 * the process id. Incoming messages reach comm_OnMessage: "RegisterForCM" starts a background
 * login and Central Management registration, and every other message goes to the partner. Outgoing
 * requests go through DoRisIntegrationAction to comm.SendRisAction, and Stop closes the host.
 */
using System;
using System.IO;
using System.Xml;
using Velneto.RISr2.Interface.Common;
using Velneto.RISr2.Lib;
using Velneto.RISr2.Lib.LogWriter;
using LogWriter = Velneto.RISr2.Lib.LogWriter;
using RisExternalCommunication;
using CentralManagement.Client;
using CentralManagement.Common.Enums;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Diagnostics;
using Velneto.RISr2.Lib.util;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using CentralManagement.Common;
using AuthServer.Proxy;

namespace RisIntegration
{
    /// <summary>
    /// Implemented here and by the partner on the RIS side, so each side can hand messages to the
    /// other through DoRisIntegrationAction.
    /// </summary>
    public interface IRisIntegration
    {
        /// <summary>
        /// Handles msgs sent from IRisExternalCommunication object (msg's actionType is "DO")
        /// </summary>
        /// <param name="msg"></param>
        object DoRisIntegrationAction(ref RisExternalMessage msg);
    
        /// <summary>
        /// Shuts down the RIS Integration - Called from the RisExecutableWrapper
        /// </summary>
        void Stop();

        /// <summary>
        /// Returns the RISIntegration uri to the host RIS
        /// </summary>
        /// <returns></returns>
        string GetRisIntegrationUri();

        /// <summary>
        /// Register to receive callbacks/events from the host RIS
        /// </summary>
        void SetIntegrationPartner(IRisIntegration partner);
    }

    /// <summary>
    /// Construction loads the config and opens the host, so a successfully built instance is
    /// already listening.
    /// </summary>
    public class RisIntegration : IRisIntegration
    {
        /// <summary>
        /// Opened in the constructor and closed only by Stop.
        /// </summary>
        private ServiceHost host = null;
        /// <summary>
        /// Receives every incoming message except RegisterForCM; if it is null, forwarding throws
        /// inside comm_OnMessage, which logs the error and returns null.
        /// </summary>
        private IRisIntegration integrationPartner = null;
        /// <summary>
        /// The same object is wired to OnMessage and served by the host, so calls on the endpoint
        /// surface in comm_OnMessage.
        /// </summary>
        private IRisExternalCommunication comm = null;
		/// <summary>
		/// Any value above zero selects HTTP on that port; -1, or zero from the config, selects
		/// named pipes.
		/// </summary>
		private long httpPort = -1;
        private string url;

		private const string CONFIG_FILE_NAME = "RISIntegration.config";
        /// <summary>
        /// Filled by LoadConfiguration and applied as the binding's ReceiveTimeout.
        /// </summary>
        private TimeSpan wcfTimeOut;

        /// <summary>
        /// Constructor - Creates the Host Service for the RIS Integration and loads its config file
        /// </summary>
        public RisIntegration(IRisIntegration partner)
        {
            try
            {
				// Must run first because httpPort and wcfTimeOut decide the binding below; a
				// missing file or bad attribute throws here and the constructor rethrows.
				LoadConfiguration();

				integrationPartner = partner;

                LogWriter.LogManager.Debug("RisPacsIntegration", "Creating RisExternalCommunication");
                comm = new RisExternalCommunication.RisExternalCommunication();
                // The handler is attached before the host is opened.
                comm.OnMessage += new MessageHandler(comm_OnMessage);

				Uri baseAddress;
				Binding binding;
				// Only a positive port selects HTTP; for example Use="true" with Port="0" still
				// ends up on named pipes.
				if (this.httpPort > 0)
				{
					LogWriter.LogManager.Debug("RisPacsIntegration", "Using HTTP");
					baseAddress = new Uri(string.Format("http://localhost:{0}", this.httpPort));
					// Size and content quotas are raised to int.MaxValue so large messages are
					// accepted, while nesting depth stays at 64 and the name table at 16384; the
					// pipe branch does the same.
					binding = new WSDualHttpBinding();

					((WSDualHttpBinding)binding).MaxReceivedMessageSize = int.MaxValue;
					((WSDualHttpBinding)binding).ReaderQuotas.MaxArrayLength = int.MaxValue;
					((WSDualHttpBinding)binding).ReaderQuotas.MaxBytesPerRead = int.MaxValue;
					((WSDualHttpBinding)binding).ReaderQuotas.MaxDepth = 64;
					((WSDualHttpBinding)binding).ReaderQuotas.MaxStringContentLength = int.MaxValue;
					((WSDualHttpBinding)binding).ReaderQuotas.MaxNameTableCharCount = 16384;

				}
				else
				{
					LogWriter.LogManager.Debug("RisPacsIntegration", "Using Net.Pipe");
					baseAddress = new Uri("net.pipe://localhost");
					binding = new NetNamedPipeBinding();

					((NetNamedPipeBinding)binding).MaxBufferSize = int.MaxValue;
					((NetNamedPipeBinding)binding).MaxReceivedMessageSize = int.MaxValue;
					((NetNamedPipeBinding)binding).ReaderQuotas.MaxArrayLength = int.MaxValue;
					((NetNamedPipeBinding)binding).ReaderQuotas.MaxBytesPerRead = int.MaxValue;
					((NetNamedPipeBinding)binding).ReaderQuotas.MaxDepth = 64;
					((NetNamedPipeBinding)binding).ReaderQuotas.MaxStringContentLength = int.MaxValue;
					((NetNamedPipeBinding)binding).ReaderQuotas.MaxNameTableCharCount = 16384;
				}

                // base address is easy to remember
                string baseName = "RisIntegration" + Process.GetCurrentProcess().Id;
                url = baseAddress + baseName;

                // http://msdn.microsoft.com/en-us/library/system.servicemodel.channels.binding.receivetimeout(v=vs.110).aspx
                binding.ReceiveTimeout = wcfTimeOut;

                LogWriter.LogManager.Debug("RisPacsIntegration", "Creating ServiceHost with url = " + url);
                host = new ServiceHost(comm, baseAddress);

                // source: http://msdn.microsoft.com/en-us/library/ms731897(v=vs.90).aspx                
                host.AddServiceEndpoint(typeof(IRisExternalCommunication), binding, baseName);

                LogWriter.LogManager.Debug("RisPacsIntegration", "Opening ServiceHost");                
                host.Open();
                LogWriter.LogManager.Debug("RisPacsIntegration", "ServiceHost opened with state: " + host.State);
            }
            catch (Exception e)
            {
                LogWriter.LogManager.Error("RisPacsIntegration", "Constructor Exception: " + e);
                // After logging, the failure propagates to the caller instead of leaving a
                // half-built object.
                throw e;
            }            
        }

		/// External RIS sent us a msg
        private object comm_OnMessage(ref RisExternalMessage msg)
        {
            object retVal = null;
            try
            {                
                LogWriter.LogManager.Debug("RisPacsIntegration", "comm_OnMessage: " + msg);
                // Arguments are expected in this order: user id, CM url, auth server url; fewer
                // than three, or non-string values, throw and are caught below.
                if (msg.MethodName == "RegisterForCM")               
				{
					string UserID = (string)msg.MethodArgs[0];
					string CMURL = (string)msg.MethodArgs[1];
					string AuthServerURL = (string)msg.MethodArgs[2];

					AuthServerProxy.Instance.Configure(AuthServerURL);
					string wsUserID = "R2Config"; //for CM
					// Fire-and-forget, so the RIS gets null back before registration finishes; a
					// failed login is only logged and registration is still attempted.
					Task.Run(async () =>
					{
						LoginStatus loginStatus = await AuthServerProxy.Instance.doLogin(wsUserID, PasswordGenerator.GeneratePassword(wsUserID, wsUserID.ToLower()), null);
						if (!loginStatus.LoginSuccessful)
						{
							var risLogger = LogManager.GetCachedLogger("Authentication");
							risLogger.Error($"RisPacsIntegration failed to Authenticate (to get token): ErrorCode: {loginStatus.ErrorCode}, ErrorDescription: {loginStatus.ErrorDescription}");
						}
						await RegisterForCM(UserID, CMURL);
					}).ContinueWith(t => LogWriter.LogManager.GetCachedLogger(CMLoggers.CommonErrorHandling.DisplayName()).Info("Ris Pacs integration RegisterForCM failed: " + t.Exception.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
				}
				else
                {
                    // Send the msg to the RIS
                    retVal = this.integrationPartner.DoRisIntegrationAction(ref msg);
                }
            }
            catch (Exception ex)
            {                
                // Covers failures from the partner as well, logging them under the same text and
                // returning null to the RIS.
                LogWriter.LogManager.GetCachedLogger(CMLoggers.CommonErrorHandling.DisplayName()).Info("Ris Pacs integration RegisterForCM failed: " + ex.ToString());
                retVal = null;
            }

            return retVal;
        }

        /// <summary>
        /// Registers as a Consumer with the Subscribed action; exceptions are logged and swallowed,
        /// so the returned task does not fault because of them.
        /// </summary>
        public async Task RegisterForCM(string RISUserID, string CMURL)
        {
            try
            {

                await EMClientLogic.RegisterToEM(
                CMURL,
                        ComponentRolesEnum.Consumer,
                        ComponentActionsEnum.Subscribed,
                        RISUserID, null, null);
            }
            catch (Exception ex)
            {                
                LogWriter.LogManager.GetCachedLogger(CMLoggers.CommonErrorHandling.DisplayName()).Info("Ris Pacs integration RegisterForCM failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Sends a "request" to the RIS (this callback is used by the RIS to handle requests sent to it via this RIS Integration's IRisExternalCommunication)
        /// </summary>
        public object DoRisIntegrationAction(ref RisExternalMessage msg)
        {            
            LogWriter.LogManager.Debug("RisPacsIntegration", "DoRisIntegrationAction (before): " + msg);
            // The message is passed by ref, so changes made on the RIS side show in the second log
            // line and reach the caller.
            var retVal = comm.SendRisAction(ref msg);
            LogWriter.LogManager.Debug("RisPacsIntegration", "DoRisIntegrationAction (after): " + msg);
            return retVal;
        }

        /// <summary>
        /// Shuts down the RIS Integration - Called from the RisExecutableWrapper
        /// </summary>
        public void Stop()
        {
            try
            {
                LogWriter.LogManager.Debug("RisPacsIntegration", "Stop");
                // Failures while closing are logged rather than thrown, so shutdown continues in
                // the caller.
                host.Close();                                               
            }
			catch (Exception e)
            {
                LogWriter.LogManager.Error("RisPacsIntegration", "Stop() Exception: " + e);
            }            
        }

        /// <summary>
        /// Returns the RISIntegration uri to the host RIS
        /// </summary>
        /// <returns></returns>
        public string GetRisIntegrationUri()
        {
            // Set in the constructor to the same address the endpoint listens on.
            return url;                        
        }

        /// <summary>
        /// Register to receive callbacks/events from the host RIS
        /// </summary>
        public void SetIntegrationPartner(IRisIntegration newPartner)
        {
            // Takes effect from the next incoming message, because comm_OnMessage reads the field
            // on each call.
            this.integrationPartner = newPartner;
        }

        public void LoadConfiguration()
        {
            string strAppData = FolderHelper.getRISDirectoryPath(FolderHelper.RISFolders.RIS);
            // The config sits in the RisPacsIntegration subfolder of the RIS directory.
            string risIntegratorFolder = strAppData + "\\RisPacsIntegration";
			string configFilePath = Path.Combine(risIntegratorFolder, CONFIG_FILE_NAME);


			XmlDocument rdXML = XMLHelper.getXmlDocument(System.IO.File.ReadAllText(configFilePath));
			// Only the first HTTP element is read; its Use attribute must parse as a bool, and
			// Port is read only when Use is true.
			var xmlHTTPPort = rdXML.GetElementsByTagName("HTTP")[0];
			if (bool.Parse(xmlHTTPPort.getAttribute("Use").Value))
			{

				this.httpPort = long.Parse(xmlHTTPPort.getAttribute("Port").Value);
			}
			else 
			{
				this.httpPort = -1;
			}
			LogManager.Debug("RisPacsIntegration", "LoadConfiguration - httpPort = " + this.httpPort);

			// Hours, minutes and seconds are combined; for example h=0, m=90, s=0 gives 01:30:00.
			XmlNode xmlWCFTimeOut = rdXML.GetElementsByTagName("WCFTimeOut")[0];
            int hours = int.Parse(xmlWCFTimeOut.getAttribute("h").Value);
            int min = int.Parse(xmlWCFTimeOut.getAttribute("m").Value);
            int sec = int.Parse(xmlWCFTimeOut.getAttribute("s").Value);
            wcfTimeOut = new TimeSpan(hours, min, sec);

			LogManager.Debug("RisPacsIntegration", "LoadConfiguration - WCF Timeout = " + wcfTimeOut);
        }
    }
}

using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using dradaria.agent.ReactiveManagement;

namespace dradaria.agent.framework.xmpp
{
    /// <summary>Kinds of message the agent sends; each message id starts with its kind.</summary>
    public enum XmppFeatureType
    {
        PING_SERVICE_CONTROL_MESSAGE_,
        PROCESS_CONTROL_MESSAGE_,
        REGISTRY_MESSAGE_,
        DOMAIN_CONTROL_MESSAGE_,
        COMPUTER_DETAILS_MESSAGE_,
        PRINTER_CONTROL_MESSAGE_,
        UNKNOWN_FUNC_MESSAGE_
    }

    /// <summary>A message stanza to send: its kind and its XML.</summary>
    public class XMPPMessage
    {
        private static long _count;

        public XMPPMessage(XmppFeatureType featureType, string body)
        {
            FeatureType = featureType;
            Body = body;
            Id = featureType.ToString() + Interlocked.Increment(ref _count);
        }

        public XmppFeatureType FeatureType { get; private set; }
        public string Body { get; private set; }
        public string Id { get; private set; }
    }

    /// <summary>
    /// Sends the reactive responses over the agent's XMPP connection and hands each reactive request
    /// (subject ApplianceActionRequest, its body decoded) to AgentActionMessageHandler.
    /// </summary>
    public class ReactiveManagerXMPP
    {
        private const string RequestSubject = "ApplianceActionRequest";
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ReactiveManagerXMPP)));

        private static readonly ReactiveManagerXMPP instance = new ReactiveManagerXMPP();

        public static ReactiveManagerXMPP Instance
        {
            get { return instance; }
        }

        private ReactiveManagerXMPP()
        {
            HttpBindClient.Instance.StanzaReceived += OnStanza;
        }

        /// <summary>Starts receiving the requests of the signed-in connection.</summary>
        public void Start()
        {
            HttpBindClient.Instance.StartPolling();
        }

        public bool XMPPSend(AgentLog logger, XMPPMessage message)
        {
            try
            {
                XElement stanza = XElement.Parse(message.Body);
                stanza.SetAttributeValue("id", message.Id);
                stanza.SetAttributeValue("from", HttpBindClient.Instance.XMPPUserName);
                return HttpBindClient.Instance.Send(stanza);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("XMPPSend: {0}", ex.Message);
                return false;
            }
        }

        private void OnStanza(XElement stanza)
        {
            XElement subject = stanza.Elements().FirstOrDefault(e => e.Name.LocalName == "subject");
            XElement body = stanza.Elements().FirstOrDefault(e => e.Name.LocalName == "body");
            if (stanza.Name.LocalName != "message" || subject == null || subject.Value != RequestSubject || body == null)
            {
                Logger.DebugFormat("ReactiveManagerXMPP: stanza ignored: {0}", stanza.Name.LocalName);
                return;
            }
            try
            {
                body.Value = Encoding.UTF8.GetString(Convert.FromBase64String(body.Value));
            }
            catch (FormatException ex)
            {
                Logger.ErrorFormat("ReactiveManagerXMPP: request body is not base64: {0}", ex.Message);
                return;
            }
            AgentActionMessageHandler.Instance.processAgentActionMessage(stanza.ToString());
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace dradaria.agent.framework.xmpp
{
    /// <summary>
    /// The agent's XMPP connection over BOSH (XEP-0124/0206), the subset the agent needs: a session request,
    /// the SASL PLAIN sign-in, then long polling; each request carries the stanzas to send and its answer
    /// holds the stanzas received.
    /// </summary>
    public class HttpBindClient
    {
        public static readonly XNamespace HttpBind = "http://jabber.org/protocol/httpbind";
        private static readonly XNamespace Sasl = "urn:ietf:params:xml:ns:xmpp-sasl";
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(HttpBindClient)));
        private const int WaitSeconds = 30;

        private string _url;
        private string _sid;
        private long _rid;
        private volatile bool _polling;
        private Thread _pollThread;

        private static readonly HttpBindClient instance = new HttpBindClient();

        public static HttpBindClient Instance
        {
            get { return instance; }
        }

        /// <summary>The signed-in user; null until the sign-in succeeds.</summary>
        public string XMPPUserName { get; private set; }

        /// <summary>Raised for each stanza the server delivers.</summary>
        public event Action<XElement> StanzaReceived;

        /// <summary>
        /// Opens a session at url and signs in with SASL PLAIN; true once signed in.
        /// </summary>
        public bool SignIn(string url, string user, string password)
        {
            try
            {
                _url = url;
                _rid = new Random().Next(1000, 1000000);
                XElement session = Post(new XElement(HttpBind + "body",
                    new XAttribute("rid", NextRid()), new XAttribute("wait", WaitSeconds), new XAttribute("hold", 1),
                    new XAttribute("ver", "1.6"), new XAttribute(XNamespace.Xml + "lang", "en")));
                _sid = (string)session.Attribute("sid");
                string plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + password));
                XElement answer = Post(Body(new XElement(Sasl + "auth", new XAttribute("mechanism", "PLAIN"), plain)));
                if (answer.Element(Sasl + "success") == null)
                {
                    Logger.ErrorFormat("HttpBindClient: sign-in of {0} at {1} refused", user, url);
                    return false;
                }
                XMPPUserName = user;
                Logger.InfoFormat("HttpBindClient: signed in as {0} at {1}", user, url);
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("HttpBindClient: sign-in at {0} failed: {1}", url, ex.Message);
                return false;
            }
        }

        /// <summary>Starts the long polling that delivers the received stanzas.</summary>
        public void StartPolling()
        {
            _polling = true;
            _pollThread = new Thread(Poll) { Name = "HttpBindPoll", IsBackground = true };
            _pollThread.Start();
        }

        /// <summary>Ends the session.</summary>
        public void Close()
        {
            _polling = false;
            try
            {
                XElement body = Body();
                body.Add(new XAttribute("type", "terminate"));
                Post(body);
            }
            catch (Exception ex)
            {
                Logger.WarnFormat("HttpBindClient: terminate failed: {0}", ex.Message);
            }
            XMPPUserName = null;
        }

        /// <summary>Sends one stanza; true when the server took it.</summary>
        public bool Send(XElement stanza)
        {
            try
            {
                Deliver(Post(Body(stanza)));
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("HttpBindClient: send failed: {0}", ex.Message);
                return false;
            }
        }

        private void Poll()
        {
            while (_polling)
            {
                try
                {
                    Deliver(Post(Body()));
                }
                catch (Exception ex)
                {
                    Logger.WarnFormat("HttpBindClient: poll failed: {0}", ex.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        private void Deliver(XElement body)
        {
            if ((string)body.Attribute("type") == "terminate")
            {
                _polling = false;
                XMPPUserName = null;
            }
            foreach (XElement stanza in body.Elements().ToList())
            {
                if (StanzaReceived != null)
                {
                    StanzaReceived(stanza);
                }
            }
        }

        private long NextRid()
        {
            return Interlocked.Increment(ref _rid);
        }

        private XElement Body(params object[] content)
        {
            return new XElement(HttpBind + "body", new XAttribute("rid", NextRid()), new XAttribute("sid", _sid ?? ""), content);
        }

        private XElement Post(XElement body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Timeout = (WaitSeconds + 30) * 1000;
            request.KeepAlive = false;
            byte[] data = Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                return XElement.Load(stream);
            }
        }
    }
}

// Stand-in for the management server (a server that commands other machines): answers the BOSH subset the
// agent's HttpBindClient uses (session request, SASL PLAIN sign-in, long polling), sends the agent reactive
// requests (subject ApplianceActionRequest) and decodes its responses (subject ApplianceActionSend),
// reassembling the extended response from its chunks. /FileTransfer/?transferUUID=… serves (GET) the files offered
// for Upload and, like /LogRetrieval/, keeps (POST) the files the agent sends in Folder/<transferUUID>/;
// ?error=<kind> takes the agent's report of a failed transfer (appended to Folder/errors.log).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Supervisor
{
    public class SupervisorResponse
    {
        public string Uuid;
        public string Status;
        public string CompleteCount;
        public string ResultJson;
        public string ExtendedResponse;
    }

    public class SupervisorServer : IDisposable
    {
        private static readonly XNamespace HttpBind = "http://jabber.org/protocol/httpbind";
        private static readonly XNamespace Sasl = "urn:ietf:params:xml:ns:xmpp-sasl";
        private static readonly XNamespace Stream = "http://etherx.jabber.org/streams";
        private static readonly XNamespace Properties = "http://www.jivesoftware.com/xmlns/xmpp/properties";
        private const int WaitSeconds = 30;

        private readonly string _user;
        private readonly string _password;
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>(); // sid -> signed-in user or null
        private readonly Queue<XElement> _outgoing = new Queue<XElement>();
        private readonly Dictionary<string, StringBuilder> _chunks = new Dictionary<string, StringBuilder>();
        private readonly List<SupervisorResponse> _responses = new List<SupervisorResponse>();
        private readonly Dictionary<string, string> _offers = new Dictionary<string, string>(); // transferUUID -> file

        public SupervisorServer(string host, int port, string user, string password, string folder)
        {
            _user = user;
            _password = password;
            Folder = folder;
            BaseUrl = string.Format("http://{0}:{1}/", host, port);
            _listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; private set; }
        public string Folder { get; private set; }

        /// <summary>Raised for each response, once decoded.</summary>
        public event Action<SupervisorResponse> ResponseReceived;

        public void Start()
        {
            Directory.CreateDirectory(Folder);
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "SupervisorListener" }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>Queues a request for the agent; returns its messageUUID.</summary>
        public string Send(string feature, string action, string requestJson)
        {
            string uuid = Guid.NewGuid().ToString();
            XElement message = new XElement("message", new XAttribute("type", "normal"),
                new XElement("subject", "ApplianceActionRequest"),
                new XElement("body", Convert.ToBase64String(Encoding.UTF8.GetBytes(requestJson))),
                new XElement(Properties + "properties", Property("feature", feature), Property("action", action), Property("messageUUID", uuid)));
            lock (_lock)
            {
                _outgoing.Enqueue(message);
                Monitor.PulseAll(_lock);
            }
            return uuid;
        }

        /// <summary>Waits for a response to the request that satisfies the condition (by default, one not InProgress).</summary>
        public SupervisorResponse WaitForResponse(string uuid, TimeSpan timeout, Func<SupervisorResponse, bool> condition = null)
        {
            condition = condition ?? (r => r.Status != "InProgress");
            DateTime end = DateTime.UtcNow + timeout;
            lock (_lock)
            {
                while (true)
                {
                    SupervisorResponse found = _responses.FirstOrDefault(r => r.Uuid == uuid && r.ExtendedResponse != null && condition(r));
                    TimeSpan left = end - DateTime.UtcNow;
                    if (found != null || left <= TimeSpan.Zero)
                    {
                        return found;
                    }
                    Monitor.Wait(_lock, left);
                }
            }
        }

        /// <summary>Offers a file for Upload; returns the transferUUID the agent fetches it under.</summary>
        public string Offer(string file)
        {
            string uuid = Guid.NewGuid().ToString();
            lock (_lock) { _offers[uuid] = Path.GetFullPath(file); }
            return uuid;
        }

        private static XElement Property(string name, string value)
        {
            return new XElement(Properties + "property", new XElement(Properties + "name", name),
                new XElement(Properties + "value", new XAttribute("type", "string"), value));
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path.StartsWith("/http-bind", StringComparison.OrdinalIgnoreCase))
                {
                    XElement body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = XElement.Parse(reader.ReadToEnd());
                    }
                    Reply(context, 200, Bind(body).ToString(SaveOptions.DisableFormatting));
                }
                else if (path.StartsWith("/FileTransfer/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/LogRetrieval/", StringComparison.OrdinalIgnoreCase))
                {
                    Transfer(context);
                }
                else
                {
                    Reply(context, 404, "");
                }
            }
            catch (ThreadAbortException)
            {
                // a held poll cut by the shutdown
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Supervisor: {0}", ex.Message);
                try { Reply(context, 500, ""); } catch (Exception) { }
            }
        }

        private void Transfer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string uuid = request.QueryString["transferUUID"], error = request.QueryString["error"];
            if (error != null)
            {
                string line = string.Format("agent reported a failed {0} transfer: {1}", error, new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                lock (_lock) { File.AppendAllText(Path.Combine(Folder, "errors.log"), line + Environment.NewLine); }
                Console.WriteLine(line);
                Reply(context, 200, "");
            }
            else if (request.HttpMethod == "GET")
            {
                string file;
                lock (_lock) { _offers.TryGetValue(uuid ?? "", out file); }
                if (file == null)
                {
                    Reply(context, 404, "");
                    return;
                }
                byte[] data = File.ReadAllBytes(file);
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
                Console.WriteLine("agent fetched {0} (transfer {1})", file, uuid);
            }
            else
            {
                string name = Path.GetFileName(new System.Net.Mime.ContentDisposition(request.Headers["Content-Disposition"]).FileName);
                Match encoded = Regex.Match(name, @"^=\?(?<charset>[^?]+)\?B\?(?<text>[^?]*)\?=$", RegexOptions.IgnoreCase);
                if (encoded.Success)
                {
                    name = Encoding.GetEncoding(encoded.Groups["charset"].Value).GetString(Convert.FromBase64String(encoded.Groups["text"].Value));
                }
                string folder = Path.Combine(Folder, uuid);
                Directory.CreateDirectory(folder);
                string file = Path.GetFullPath(Path.Combine(folder, name));
                using (FileStream output = File.Create(file))
                {
                    request.InputStream.CopyTo(output);
                }
                Reply(context, 200, "");
                Console.WriteLine("received {0} ({1} bytes) for transfer {2} at {3}", name, new FileInfo(file).Length, uuid, file);
            }
        }

        private static void Reply(HttpListenerContext context, int status, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        private XElement Bind(XElement body)
        {
            string sid = (string)body.Attribute("sid");
            if (string.IsNullOrEmpty(sid))
            {
                sid = Guid.NewGuid().ToString("N");
                lock (_lock) { _sessions[sid] = null; }
                return new XElement(HttpBind + "body", new XAttribute("sid", sid), new XAttribute("wait", WaitSeconds),
                    new XAttribute("requests", 2), new XAttribute("hold", 1),
                    new XElement(Stream + "features", new XElement(Sasl + "mechanisms", new XElement(Sasl + "mechanism", "PLAIN"))));
            }
            string signedIn;
            lock (_lock)
            {
                if (!_sessions.TryGetValue(sid, out signedIn))
                {
                    return new XElement(HttpBind + "body", new XAttribute("type", "terminate"), new XAttribute("condition", "item-not-found"));
                }
                if ((string)body.Attribute("type") == "terminate")
                {
                    _sessions.Remove(sid);
                    return new XElement(HttpBind + "body", new XAttribute("type", "terminate"));
                }
            }
            XElement auth = body.Element(Sasl + "auth");
            if (auth != null)
            {
                string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Value)).Split('\0');
                bool ok = parts.Length == 3 && parts[1] == _user && parts[2] == _password;
                lock (_lock)
                {
                    // A new sign-in of the user replaces its older sessions (an agent that restarted).
                    foreach (string old in _sessions.Where(pair => ok && pair.Value == parts[1]).Select(pair => pair.Key).ToList())
                    {
                        _sessions.Remove(old);
                    }
                    _sessions[sid] = ok ? parts[1] : null;
                    Monitor.PulseAll(_lock);
                }
                Console.WriteLine(ok ? "agent signed in as {0}" : "sign-in of {0} refused", parts.Length == 3 ? parts[1] : "?");
                return new XElement(HttpBind + "body", ok ? new XElement(Sasl + "success") : new XElement(Sasl + "failure", new XElement(Sasl + "not-authorized")));
            }
            if (signedIn == null)
            {
                return new XElement(HttpBind + "body", new XAttribute("type", "terminate"), new XAttribute("condition", "not-authorized"));
            }
            foreach (XElement stanza in body.Elements())
            {
                Receive(stanza);
            }
            XElement answer = new XElement(HttpBind + "body");
            DateTime end = DateTime.UtcNow.AddSeconds(body.HasElements ? 0 : WaitSeconds);
            lock (_lock)
            {
                while (_outgoing.Count == 0 && DateTime.UtcNow < end && _listener.IsListening && _sessions.ContainsKey(sid))
                {
                    Monitor.Wait(_lock, TimeSpan.FromMilliseconds(500));
                }
                if (!_sessions.ContainsKey(sid))
                {
                    return new XElement(HttpBind + "body", new XAttribute("type", "terminate"), new XAttribute("condition", "item-not-found"));
                }
                while (_outgoing.Count > 0)
                {
                    answer.Add(_outgoing.Dequeue());
                }
            }
            return answer;
        }

        private void Receive(XElement message)
        {
            if ((string)message.Element("subject") != "ApplianceActionSend")
            {
                return;
            }
            Func<string, string> property = name => message.Descendants(Properties + "property")
                .Where(p => (string)p.Element(Properties + "name") == name)
                .Select(p => (string)p.Element(Properties + "value")).FirstOrDefault();
            SupervisorResponse response = new SupervisorResponse
            {
                Uuid = property("messageUUID"),
                Status = property("status"),
                CompleteCount = property("completeCount"),
                ResultJson = Encoding.UTF8.GetString(Convert.FromBase64String((string)message.Element("body") ?? ""))
            };
            int part = int.Parse(property("extendedResponsePart") ?? "1");
            int total = int.Parse(property("extendedResponseTotal") ?? "1");
            lock (_lock)
            {
                if (part == 1)
                {
                    _chunks[response.Uuid] = new StringBuilder();
                }
                StringBuilder chunks;
                if (!_chunks.TryGetValue(response.Uuid, out chunks))
                {
                    return;
                }
                chunks.Append(property("extendedResponse"));
                if (part < total)
                {
                    return;
                }
                _chunks.Remove(response.Uuid);
                response.ExtendedResponse = Encoding.UTF8.GetString(Convert.FromBase64String(chunks.ToString()));
                _responses.Add(response);
                Monitor.PulseAll(_lock);
            }
            ResponseReceived?.Invoke(response);
        }
    }
}

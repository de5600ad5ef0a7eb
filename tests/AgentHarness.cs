using System;
using System.IO;
using System.Xml.Linq;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using dradaria.agent.ReactiveManagement;
using Newtonsoft.Json.Linq;
using Supervisor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReactiveManagement.Tests
{
    /// <summary>
    /// The agent as the program joins it, in-process: the Supervisor stand-in on the agent config's port, the
    /// agent signed in over its real transport, AgentActionMessageHandler started. The Windows host state is
    /// a copy of the sample and the registry a fresh folder (MONO_REGISTRY_PATH).
    /// </summary>
    public static class AgentHarness
    {
        private static readonly object StartLock = new object();
        private static SupervisorServer _supervisor;

        public static string WorkFolder { get; } = Path.Combine(Path.GetTempPath(), "reactive-tests-" + Guid.NewGuid().ToString("N"));

        public static SupervisorServer Server
        {
            get
            {
                lock (StartLock)
                {
                    if (_supervisor == null)
                    {
                        Start();
                    }
                    return _supervisor;
                }
            }
        }

        private static void Start()
        {
            Directory.CreateDirectory(WorkFolder);
            string state = Path.Combine(WorkFolder, "WindowsHostState.xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindowsHostState.xml"), state);
            Environment.SetEnvironmentVariable("WINDOWS_HOST_STATE", state);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(WorkFolder, "registry"));

            // The Supervisor on a free port of this machine, written into the agent config the agent reads.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            XDocument configDocument = XDocument.Load(GetConfigItem.AgentConfigPath);
            XElement config = configDocument.Root;
            XElement server = config.Element("ServerConfig");
            server.SetElementValue("Port", port);
            configDocument.Save(GetConfigItem.AgentConfigPath);
            XElement xmpp = config.Element("XmppConfig");
            _supervisor = new SupervisorServer((string)server.Element("ServerIP"), (int)server.Element("Port"),
                (string)xmpp.Element("UserName"), (string)xmpp.Element("Password"), Path.Combine(WorkFolder, "Received"));
            _supervisor.Start();
            string url = string.Format("{0}://{1}:{2}/http-bind/", (string)server.Element("Protocol"), (string)server.Element("ServerIP"), (string)server.Element("Port"));
            Assert.True(HttpBindClient.Instance.SignIn(url, (string)xmpp.Element("UserName"), (string)xmpp.Element("Password")));
            ReactiveManagerXMPP.Instance.Start();
            AgentActionMessageHandler.Instance.Start();
        }

        /// <summary>
        /// Sends a request through the Supervisor and returns the final response (not InProgress).
        /// The request JSON may use single quotes.
        /// </summary>
        public static SupervisorResponse Request(string feature, string action, string requestJson, int timeoutSeconds = 60)
        {
            string uuid = Server.Send(feature, action, JObject.Parse(requestJson).ToString());
            SupervisorResponse response = Server.WaitForResponse(uuid, TimeSpan.FromSeconds(timeoutSeconds));
            Assert.True(response != null, string.Format("no response to {0} {1}", feature, action));
            return response;
        }

        /// <summary>The result of each target, from the response's result JSON.</summary>
        public static JArray Results(SupervisorResponse response)
        {
            return (JArray)JObject.Parse(response.ResultJson)["result"];
        }

        /// <summary>The extended response, parsed.</summary>
        public static JToken Extended(SupervisorResponse response)
        {
            return JToken.Parse(response.ExtendedResponse);
        }
    }
}

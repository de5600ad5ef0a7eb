using System;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using log4net;

namespace dradaria.agent.ReactiveManagement
{
    /// <summary>
    /// The start: reads the agent config, signs in to the server, runs AgentActionMessageHandler until
    /// Ctrl+C or the end of the standard input, then stops it.
    /// </summary>
    public static class Program
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(Program)));

        public static int Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            string url = string.Format("{0}://{1}:{2}/http-bind/",
                GetConfigItem.ReadConfigValueFromXML("ServerConfig", "Protocol", Logger),
                GetConfigItem.ReadConfigValueFromXML("ServerConfig", "ServerIP", Logger),
                GetConfigItem.ReadConfigValueFromXML("ServerConfig", "Port", Logger));
            string user = GetConfigItem.ReadConfigValueFromXML("XmppConfig", "UserName", Logger);
            string password = GetConfigItem.ReadConfigValueFromXML("XmppConfig", "Password", Logger);
            if (!HttpBindClient.Instance.SignIn(url, user, password))
            {
                Console.Error.WriteLine("Sign-in of {0} at {1} failed; see the log under Logs/.", user, url);
                return 1;
            }
            Console.WriteLine("Signed in as {0} at {1}. Ctrl+C or the end of input stops.", user, url);
            ReactiveManagerXMPP.Instance.Start();
            AgentActionMessageHandler.Instance.Start();

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();

            AgentActionMessageHandler.Instance.Stop();
            HttpBindClient.Instance.Close();
            return 0;
        }
    }
}

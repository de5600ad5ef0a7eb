using System;
using System.IO;
using System.Net;
using System.Text;
using log4net;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Reports to the server what went wrong with a file transfer.
    /// </summary>
    public static class FileSubmit
    {
        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(FileSubmit)));

        /// <summary>
        /// POSTs the message to the server's /LogRetrieval/ (kind "log") or /FileTransfer/ endpoint with ?error=kind.
        /// </summary>
        public static void submit_error(string kind, string message)
        {
            try
            {
                string uri = string.Format("{0}://{1}:{2}/{3}/?error={4}",
                    GetConfigItem.ReadConfigValueFromXML("ServerConfig", "Protocol", Logger),
                    GetConfigItem.ReadConfigValueFromXML("ServerConfig", "ServerIP", Logger),
                    GetConfigItem.ReadConfigValueFromXML("ServerConfig", "Port", Logger),
                    kind == "log" ? "LogRetrieval" : "FileTransfer", Uri.EscapeDataString(kind));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.ContentType = "text/plain; charset=utf-8";
                byte[] data = Encoding.UTF8.GetBytes(message ?? "");
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (request.GetResponse())
                {
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("submit_error=> {0} error \"{1}\" not reported: {2}", kind, message, e.Message);
                }
            }
        }
    }
}

using System;
using log4net;
using log4net.Core;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's logger: a log4net logger, with an optional prefix and suffix around each message.
    /// </summary>
    public class AgentLog
    {
        private readonly ILog _log;
        private readonly string _prefix;
        private readonly string _suffix;

        public AgentLog(ILog log, string prefix = null, string suffix = null)
        {
            _log = log;
            _prefix = prefix;
            _suffix = suffix;
        }

        public bool IsDebugEnabled { get { return _log.IsDebugEnabled; } }
        public bool IsErrorEnabled { get { return _log.IsErrorEnabled; } }
        public bool IsWarnEnabled { get { return _log.IsWarnEnabled; } }

        private string Text(string message)
        {
            return _prefix + message + _suffix;
        }

        private string Text(string format, object[] args)
        {
            return Text(args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        public void Debug(string message) { _log.Debug(Text(message)); }
        public void Info(string message) { _log.Info(Text(message)); }
        public void Error(string message) { _log.Error(Text(message)); }
        public void Error(string message, Exception ex) { _log.Error(Text(message), ex); }
        public void Info(string format, params object[] args) { _log.Info(Text(format, args)); }

        public void DebugFormat(string format, params object[] args) { _log.Debug(Text(format, args)); }
        public void ErrorFormat(string format, params object[] args) { _log.Error(Text(format, args)); }
        public void InfoFormat(string format, params object[] args) { _log.Info(Text(format, args)); }
        public void WarnFormat(string format, params object[] args) { _log.Warn(Text(format, args)); }

        public void TraceFormat(string format, params object[] args)
        {
            _log.Logger.Log(typeof(AgentLog), Level.Trace, Text(format, args), null);
        }
    }

    /// <summary>
    /// Base of the configurations handed to the reactive tools (ISetConfig).
    /// </summary>
    public class ConfigReactive
    {
    }
}

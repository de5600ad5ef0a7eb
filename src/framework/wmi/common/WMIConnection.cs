using System;
using System.Management;

namespace dradaria.agent.framework.wmi.common
{
    /// <summary>
    /// A WMI connection to a namespace of a host (\\host\namespace).
    /// </summary>
    public class WMIConnection
    {
        private ManagementScope _scope;

        public WMIConnection(string host, string wmiNamespace)
        {
            _scope = new ManagementScope(string.Format(@"\\{0}\{1}", host, wmiNamespace));
            _scope.Connect();
        }

        internal ManagementScope Scope
        {
            get { return _scope; }
        }

        public bool IsConnected()
        {
            return _scope != null && _scope.IsConnected;
        }

        public void Disconnect()
        {
            _scope = null;
        }
    }

    /// <summary>
    /// A WQL query run over a WMIConnection.
    /// </summary>
    public class WQLCommand
    {
        private readonly WMIConnection _connection;

        public WQLCommand(WMIConnection connection)
        {
            _connection = connection;
        }

        public string WQLQuery { get; set; }

        public ManagementObjectCollection ExecuteWQL()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(_connection.Scope, new ObjectQuery(WQLQuery)))
            {
                return searcher.Get();
            }
        }
    }
}

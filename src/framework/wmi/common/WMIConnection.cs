using System;
using System.Management;

namespace dradaria.agent.framework.wmi.common
{
    public class WMIConnection
    {
        public WMIConnection(string host, string wmiNamespace) { throw new NotImplementedException("issue 4"); }
        public bool IsConnected() { throw new NotImplementedException("issue 4"); }
        public void Disconnect() { throw new NotImplementedException("issue 4"); }
    }

    public class WQLCommand
    {
        public WQLCommand(WMIConnection connection) { throw new NotImplementedException("issue 4"); }
        public string WQLQuery { get; set; }
        public ManagementObjectCollection ExecuteWQL() { throw new NotImplementedException("issue 4"); }
    }
}

// Stand-in for the power side of WMI: Win32_OperatingSystem.Win32ShutdownTracker records the shutdown or
// reboot request (flags, delay, message, reason) on the Win32_OperatingSystem instance instead of acting on
// this machine; ManagementScope.Options for the privileges the real call needs.
using System.Xml.Linq;

namespace System.Management
{
    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public partial class ManagementScope
    {
        private readonly ConnectionOptions _options = new ConnectionOptions();
        public ConnectionOptions Options { get { return _options; } }
    }
}

namespace WindowsHost
{
    internal static partial class WmiMethods
    {
        /// <summary>Win32ShutdownTracker(Timeout, Comment, ReasonCode, Flags): records the request; 0 = success.</summary>
        public static object Win32_OperatingSystem_Win32ShutdownTracker(XElement machine, XElement instance, object[] args)
        {
            instance.SetAttributeValue("ShutdownTimeout", args[0]);
            instance.SetAttributeValue("ShutdownComment", args[1]);
            instance.SetAttributeValue("ShutdownReasonCode", args[2]);
            instance.SetAttributeValue("ShutdownFlags", args[3]);
            return 0u;
        }
    }
}

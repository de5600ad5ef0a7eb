// Stand-in for the WMI methods of Win32_Service (ChangeStartMode, Change) over the machine state of
// MachineState; they return the Win32_Service return values (0 success, 21 invalid parameter).
using System;
using System.Xml.Linq;

namespace WindowsHost
{
    internal static partial class WmiMethods
    {
        private static readonly string[] StartModes = { "Boot", "System", "Automatic", "Manual", "Disabled" };

        /// <summary>ChangeStartMode(StartMode).</summary>
        internal static object Win32_Service_ChangeStartMode(XElement machine, XElement instance, object[] args)
        {
            string mode = Array.Find(StartModes, m => string.Equals(m, args.Length > 0 ? args[0] as string : null, StringComparison.OrdinalIgnoreCase));
            if (mode == null)
            {
                return 21u;
            }
            instance.SetAttributeValue("StartMode", mode == "Automatic" ? "Auto" : mode);
            return 0u;
        }

        /// <summary>Change(DisplayName, PathName, ServiceType, ErrorControl, StartMode, DesktopInteract, StartName,
        /// StartPassword, …): sets DesktopInteract and StartName; null leaves a property as it is.</summary>
        internal static object Win32_Service_Change(XElement machine, XElement instance, object[] args)
        {
            if (args.Length > 5 && args[5] != null)
            {
                instance.SetAttributeValue("DesktopInteract", Convert.ToBoolean(args[5]) ? "True" : "False");
            }
            if (args.Length > 6 && args[6] != null)
            {
                instance.SetAttributeValue("StartName", args[6]);
            }
            return 0u;
        }
    }
}

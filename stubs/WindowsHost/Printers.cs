// Stand-in for the print spooler as WMI shows it (Win32_Printer, Win32_PrintJob) over the machine state: the methods
// AddPrinterConnection, PrintTestPage, Pause and Resume, and the WMI members they need: ManagementClass for a static
// method, ManagementObject.Delete (a printer deleted, a job cancelled). Return values are the Win32 error codes.
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using WindowsHost;

namespace System.Management
{
    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(new XElement(path)) { }

        /// <summary>Runs the static method WmiMethods.Class_Method (no instance) in the saved state.</summary>
        public new object InvokeMethod(string methodName, object[] args)
        {
            MethodInfo method = typeof(WmiMethods).GetMethod(ClassName + "_" + methodName, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (method == null)
            {
                throw new ManagementException("Invalid method");
            }
            return MachineState.Change(root => method.Invoke(null, new object[] { root, null, args ?? new object[0] }));
        }
    }

    public partial class ManagementObject
    {
        /// <summary>Removes this instance from the saved state.</summary>
        public void Delete()
        {
            string name = (string)Instance.Attribute("Name");
            MachineState.Change(root =>
            {
                XElement current = MachineState.Find(root, ClassName, name);
                if (current == null)
                {
                    throw new ManagementException("Not found");
                }
                current.Remove();
                return true;
            });
        }
    }
}

namespace WindowsHost
{
    internal static partial class WmiMethods
    {
        private const int JobStatusPaused = 1;
        private const uint ErrorInvalidPrinterName = 1801;

        /// <summary>Connects \\server\printer for the caller.</summary>
        internal static object Win32_Printer_AddPrinterConnection(XElement machine, XElement instance, object[] args)
        {
            string name = (string)args[0];
            string[] parts = name.StartsWith(@"\\") ? name.Substring(2).Split('\\') : new string[0];
            if (parts.Length != 2 || parts.Any(string.IsNullOrEmpty))
            {
                return ErrorInvalidPrinterName;
            }
            if (MachineState.Find(machine, "Win32_Printer", name) == null)
            {
                machine.Add(new XElement("Win32_Printer", new XAttribute("Name", name), new XAttribute("ServerName", @"\\" + parts[0]),
                    new XAttribute("ShareName", parts[1]), new XAttribute("PortName", ""), new XAttribute("DriverName", ""),
                    new XAttribute("Comment", ""), new XAttribute("Location", ""), new XAttribute("Local", "FALSE"), new XAttribute("Network", "TRUE"),
                    new XAttribute("Default", "FALSE"), new XAttribute("WorkOffline", "FALSE"), new XAttribute("PrinterStatus", "3"),
                    new XAttribute("ExtendedPrinterStatus", "3")));
            }
            return 0u;
        }

        /// <summary>Queues a one-page test page for the printer, owned by the caller.</summary>
        internal static object Win32_Printer_PrintTestPage(XElement machine, XElement instance, object[] args)
        {
            int jobId = machine.Elements("Win32_PrintJob").Select(j => (int)j.Attribute("JobId")).DefaultIfEmpty(0).Max() + 1;
            machine.Add(new XElement("Win32_PrintJob", new XAttribute("Name", (string)instance.Attribute("Name") + ", " + jobId),
                new XAttribute("JobId", jobId), new XAttribute("Document", "Test Page"), new XAttribute("Owner", Environment.UserName),
                new XAttribute("StatusMask", 0), new XAttribute("TotalPages", 1), new XAttribute("PagesPrinted", 0), new XAttribute("Size", 0),
                new XAttribute("TimeSubmitted", DateTime.UtcNow.ToString("yyyyMMddHHmmss.ffffff") + "+000")));
            return 0u;
        }

        internal static object Win32_PrintJob_Pause(XElement machine, XElement instance, object[] args)
        {
            instance.SetAttributeValue("StatusMask", ((int?)instance.Attribute("StatusMask") ?? 0) | JobStatusPaused);
            return 0u;
        }

        internal static object Win32_PrintJob_Resume(XElement machine, XElement instance, object[] args)
        {
            instance.SetAttributeValue("StatusMask", ((int?)instance.Attribute("StatusMask") ?? 0) & ~JobStatusPaused);
            return 0u;
        }
    }
}

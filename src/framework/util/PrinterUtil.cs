using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using log4net;
using Microsoft.Win32;

namespace dradaria.agent.framework.util
{
    public enum JobAction { CancelJob, PauseJob, RestartJob, ResumeJob }

    public class UserAccount
    {
        public string UserName { get; set; }
        public bool DefaultStatus { get; set; }
    }

    public class PrinterData
    {
        public string Description { get; set; }
        public string DriverInstallDate { get; set; }
        public string DriverName { get; set; }
        public string DriverVersion { get; set; }
        public string Location { get; set; }
        public string Manufacture { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public string Port { get; set; }
        public string ServerPath { get; set; }
        public bool IsDefault { get; set; }
        public bool IsLocal { get; set; }
        public bool WorkOffline { get; set; }
        public int NumberOfPrintJobs { get; set; }
        public int ExtendedStatus { get; set; }
        public int Status { get; set; }
        public List<UserAccount> UserAccounts { get; set; }
    }

    public class PrintJob
    {
        public int JobNumber { get; set; }
        public int SizeTotal { get; set; }
        public int PagesTotal { get; set; }
        public int SizePrinted { get; set; }
        public int PagesPrinted { get; set; }
        public string DocumentName { get; set; }
        public string Owner { get; set; }
        public string TimeSubmitted { get; set; }
        public List<string> Status { get; set; }
    }

    /// <summary>
    /// Printers and their jobs through WMI (Win32_Printer, Win32_PrintJob), the drivers' details from the spooler's
    /// keys, each user's default printer and network connections from HKEY_USERS.
    /// </summary>
    public static class PrinterUtil
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(PrinterUtil)));
        private const string UserWindowsKey = "HKEY_USERS\\{0}\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows";
        private const string UserConnectionsKey = "HKEY_USERS\\{0}\\Printers\\Connections";
        private const string DriverKey = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Print\\Environments\\{0}\\Drivers\\Version-3\\{1}";
        private const int JOB_CONTROL_RESTART = 4;
        // JOB_STATUS_* bits of JOB_INFO (Win32_PrintJob.StatusMask), lowest first
        private static readonly string[] JobStatusNames = { "Paused", "Error", "Deleting", "Spooling", "Printing", "Offline", "PaperOut",
            "Printed", "Deleted", "BlockedDevQ", "UserIntervention", "Restart", "Complete", "Retained", "RenderingLocally" };

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetJob(IntPtr printer, int jobId, int level, IntPtr job, int command);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        public static bool SetDefaultPrinterPerUser(string user, string printer, ref string msg)
        {
            string sid = GetUserSidByUserName(user, ref msg);
            if (string.IsNullOrEmpty(sid))
            {
                return false;
            }
            if (FindPrinter(printer) == null && !GetUserConnections(sid, Logger).Exists(p => string.Compare(p, printer, true) == 0))
            {
                msg = string.Format("Printer {0} not found.", printer);
                return false;
            }
            // the Device value of the user: "name,winspool,port"
            return RegistryUtilReactive.CreateValue(string.Format(UserWindowsKey, sid), "Device", RegistryValueKind.String.ToString(),
                printer + ",winspool,Ne00:", true, out msg);
        }

        public static string GetUserSidByUserName(string user, ref string msg)
        {
            foreach (KeyValuePair<string, string> profile in RegistryUtilReactive.GetUserNameDictionary(ref msg, Logger))
            {
                if (string.Compare(profile.Value, user, true) == 0)
                {
                    return profile.Key;
                }
            }
            msg = string.Format("User {0} has no profile on this machine.", user);
            return null;
        }

        /// <summary>The printers of the keys under Printers\Connections: ",,server,printer" is \\server\printer.</summary>
        public static List<string> GetListOfNetworkPrinters(string[] subKeys, AgentLog logger)
        {
            List<string> networkPrinters = new List<string>();
            foreach (string subKey in subKeys)
            {
                networkPrinters.Add(subKey.Replace(',', '\\'));
            }
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("GetListOfNetworkPrinters: {0}", string.Join("; ", networkPrinters));
            }
            return networkPrinters;
        }

        public static bool DeletePrinter(string printer, ref string err)
        {
            try
            {
                ManagementObject printerObject = FindPrinter(printer);
                if (printerObject == null)
                {
                    err = string.Format("Printer {0} not found.", printer);
                    return false;
                }
                printerObject.Delete();
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        public static bool MapNetworkPrinter(string printer, ref string err)
        {
            try
            {
                using (ManagementClass printerClass = new ManagementClass("Win32_Printer"))
                {
                    return IsWmiSuccess(printerClass.InvokeMethod("AddPrinterConnection", new object[] { printer }), "AddPrinterConnection", ref err);
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        public static bool PrintTestPage(string printer, ref string err)
        {
            try
            {
                ManagementObject printerObject = FindPrinter(printer);
                if (printerObject == null)
                {
                    err = string.Format("Printer {0} not found.", printer);
                    return false;
                }
                return IsWmiSuccess(printerObject.InvokeMethod("PrintTestPage", null), "PrintTestPage", ref err);
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        /// <summary>Pause and Resume are Win32_PrintJob methods, Cancel deletes the job; Restart has no WMI form (SetJob).</summary>
        public static bool ApplyJobAction(string printer, int jobId, JobAction action, ref string msg)
        {
            try
            {
                if (action == JobAction.RestartJob)
                {
                    return RestartJob(printer, jobId, ref msg);
                }
                ManagementObject job = GetJobObjects(printer).Find(j => Convert.ToInt32(j["JobId"]) == jobId);
                if (job == null)
                {
                    msg = string.Format("Print job {0} not found on printer {1}.", jobId, printer);
                    return false;
                }
                if (action == JobAction.CancelJob)
                {
                    job.Delete();
                    return true;
                }
                string method = action == JobAction.PauseJob ? "Pause" : "Resume";
                return IsWmiSuccess(job.InvokeMethod(method, null), method, ref msg);
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ApplyJobAction {0} on job {1} of {2}: {3}", action, jobId, printer, ex.Message);
                }
                return false;
            }
        }

        public static List<PrintJob> GetPrinterJobs(string printer, ref string err)
        {
            List<PrintJob> printJobs = new List<PrintJob>();
            try
            {
                foreach (ManagementObject job in GetJobObjects(printer))
                {
                    PrintJob printJob = new PrintJob();
                    printJob.JobNumber = Convert.ToInt32(job["JobId"]);
                    printJob.DocumentName = Convert.ToString(job["Document"]);
                    printJob.Owner = Convert.ToString(job["Owner"]);
                    printJob.TimeSubmitted = Convert.ToString(job["TimeSubmitted"]);
                    printJob.SizeTotal = Convert.ToInt32(job["Size"]);
                    printJob.PagesTotal = Convert.ToInt32(job["TotalPages"]);
                    printJob.PagesPrinted = Convert.ToInt32(job["PagesPrinted"]);
                    // Win32_PrintJob has no printed size: SizePrinted stays 0
                    printJob.Status = new List<string>();
                    int statusMask = Convert.ToInt32(job["StatusMask"]);
                    for (int bit = 0; bit < JobStatusNames.Length; bit++)
                    {
                        if ((statusMask & (1 << bit)) != 0)
                        {
                            printJob.Status.Add(JobStatusNames[bit]);
                        }
                    }
                    printJobs.Add(printJob);
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            return printJobs;
        }

        public static List<PrinterData> GetPrinterDataList(AgentLog logger)
        {
            List<PrinterData> printerDataList = new List<PrinterData>();
            string msg = null;
            Dictionary<string, string> users = RegistryUtilReactive.GetUserNameDictionary(ref msg, logger);
            Dictionary<string, List<string>> connections = new Dictionary<string, List<string>>();
            foreach (string sid in users.Keys)
            {
                connections[sid] = GetUserConnections(sid, logger);
            }
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
            {
                foreach (ManagementObject printer in searcher.Get())
                {
                    PrinterData printerData = new PrinterData();
                    printerData.Name = Convert.ToString(printer["Name"]);
                    printerData.Description = Convert.ToString(printer["Comment"]);
                    printerData.Location = Convert.ToString(printer["Location"]);
                    printerData.DriverName = Convert.ToString(printer["DriverName"]);
                    printerData.Model = printerData.DriverName;
                    printerData.Port = Convert.ToString(printer["PortName"]);
                    printerData.ServerPath = Convert.ToString(printer["ServerName"]);
                    printerData.IsDefault = Convert.ToBoolean(printer["Default"]);
                    printerData.IsLocal = Convert.ToBoolean(printer["Local"]);
                    printerData.WorkOffline = Convert.ToBoolean(printer["WorkOffline"]);
                    printerData.Status = Convert.ToInt32(printer["PrinterStatus"]);
                    printerData.ExtendedStatus = Convert.ToInt32(printer["ExtendedPrinterStatus"]);
                    printerData.NumberOfPrintJobs = GetJobObjects(printerData.Name).Count;
                    GetDriverDetails(printerData);
                    printerData.UserAccounts = GetUserAccounts(printerData, users, connections);
                    printerDataList.Add(printerData);
                }
            }
            // the users' network connections that this account does not see through WMI
            foreach (List<string> userConnections in connections.Values)
            {
                foreach (string connection in userConnections)
                {
                    if (!printerDataList.Exists(p => string.Compare(p.Name, connection, true) == 0))
                    {
                        PrinterData printerData = new PrinterData();
                        printerData.Name = connection;
                        printerData.ServerPath = connection.Substring(0, connection.LastIndexOf('\\'));
                        printerData.UserAccounts = GetUserAccounts(printerData, users, connections);
                        printerDataList.Add(printerData);
                    }
                }
            }
            return printerDataList;
        }

        private static List<string> GetUserConnections(string sid, AgentLog logger)
        {
            string msg = null;
            string[] subKeys = RegistryUtilReactive.GetSubKeys(string.Format(UserConnectionsKey, sid), ref msg);
            return subKeys == null ? new List<string>() : GetListOfNetworkPrinters(subKeys, logger);
        }

        /// <summary>Every user for a local printer, the users who have the connection for a network one.</summary>
        private static List<UserAccount> GetUserAccounts(PrinterData printerData, Dictionary<string, string> users, Dictionary<string, List<string>> connections)
        {
            List<UserAccount> userAccounts = new List<UserAccount>();
            foreach (KeyValuePair<string, string> user in users)
            {
                string msg = null;
                if (!printerData.IsLocal && !connections[user.Key].Exists(p => string.Compare(p, printerData.Name, true) == 0))
                {
                    continue;
                }
                RegistryValueKind kind = RegistryValueKind.None;
                object device = null;
                UserAccount userAccount = new UserAccount();
                userAccount.UserName = user.Value;
                userAccount.DefaultStatus = RegistryUtilReactive.GetValueData(string.Format(UserWindowsKey, user.Key), "Device", ref kind, ref device, ref msg)
                    && string.Compare(device.ToString().Split(',')[0], printerData.Name, true) == 0;
                userAccounts.Add(userAccount);
            }
            return userAccounts;
        }

        /// <summary>Manufacturer, DriverDate and DriverVersion (a QWORD of four 16-bit parts) of the installed driver.</summary>
        private static void GetDriverDetails(PrinterData printerData)
        {
            string key = string.Format(DriverKey, Environment.Is64BitOperatingSystem ? "Windows x64" : "Windows NT x86", printerData.DriverName);
            string msg = null;
            RegistryValueKind kind = RegistryValueKind.None;
            object data = null;
            if (RegistryUtilReactive.GetValueData(key, "Manufacturer", ref kind, ref data, ref msg))
            {
                printerData.Manufacture = data.ToString();
            }
            if (RegistryUtilReactive.GetValueData(key, "DriverDate", ref kind, ref data, ref msg))
            {
                printerData.DriverInstallDate = data.ToString();
            }
            if (RegistryUtilReactive.GetValueData(key, "DriverVersion", ref kind, ref data, ref msg) && kind == RegistryValueKind.QWord)
            {
                long version = Convert.ToInt64(data);
                printerData.DriverVersion = string.Format("{0}.{1}.{2}.{3}", (version >> 48) & 0xFFFF, (version >> 32) & 0xFFFF, (version >> 16) & 0xFFFF, version & 0xFFFF);
            }
        }

        private static ManagementObject FindPrinter(string printer)
        {
            string query = string.Format("SELECT * FROM Win32_Printer WHERE Name = '{0}'", printer.Replace("\\", "\\\\").Replace("'", "\\'"));
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject printerObject in searcher.Get())
                {
                    return printerObject;
                }
            }
            return null;
        }

        /// <summary>The jobs of a printer: Win32_PrintJob.Name is "printer, jobId".</summary>
        private static List<ManagementObject> GetJobObjects(string printer)
        {
            List<ManagementObject> jobs = new List<ManagementObject>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PrintJob"))
            {
                foreach (ManagementObject job in searcher.Get())
                {
                    string name = Convert.ToString(job["Name"]);
                    int comma = name.LastIndexOf(',');
                    if (comma > 0 && string.Compare(name.Substring(0, comma), printer, true) == 0)
                    {
                        jobs.Add(job);
                    }
                }
            }
            return jobs;
        }

        private static bool IsWmiSuccess(object returnValue, string method, ref string msg)
        {
            uint result = Convert.ToUInt32(returnValue);
            if (result != 0)
            {
                msg = string.Format("{0} returned {1}.", method, result);
                return false;
            }
            return true;
        }

        private static bool RestartJob(string printer, int jobId, ref string msg)
        {
            IntPtr printerHandle;
            if (!OpenPrinter(printer, out printerHandle, IntPtr.Zero))
            {
                msg = string.Format("OpenPrinter {0} failed with error {1}.", printer, Marshal.GetLastWin32Error());
                return false;
            }
            try
            {
                if (!SetJob(printerHandle, jobId, 0, IntPtr.Zero, JOB_CONTROL_RESTART))
                {
                    msg = string.Format("SetJob (restart) of job {0} failed with error {1}.", jobId, Marshal.GetLastWin32Error());
                    return false;
                }
                return true;
            }
            finally
            {
                ClosePrinter(printerHandle);
            }
        }
    }

    /// <summary>
    /// Starts a process in the session of a logged-on user, with that user's token and environment (WTS, CreateProcessAsUser).
    /// </summary>
    public static class ProcessAsUser
    {
        private const int WTSActive = 0;
        private const int WTSUserName = 5;
        private const int WTSDomainName = 7;
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const int SecurityIdentification = 1;
        private const int TokenPrimary = 1;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint CREATE_NO_WINDOW = 0x08000000;

        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public int SessionId;
            public IntPtr WinStationName;
            public int State;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessionInfo, out int count);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr token, string application, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>The token of the active session of user ("domain\user" or "user").</summary>
        public static bool GetTokenForSession(string user, ref IntPtr token)
        {
            IntPtr sessions;
            int count;
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessions, out count))
            {
                return false;
            }
            try
            {
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    WTS_SESSION_INFO session = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(sessions.ToInt64() + i * size), typeof(WTS_SESSION_INFO));
                    if (session.State != WTSActive)
                    {
                        continue;
                    }
                    string userName = QuerySessionString(session.SessionId, WTSUserName);
                    string domainUser = QuerySessionString(session.SessionId, WTSDomainName) + "\\" + userName;
                    if ((string.Compare(user, userName, true) == 0 || string.Compare(user, domainUser, true) == 0)
                        && WTSQueryUserToken(session.SessionId, out token))
                    {
                        return true;
                    }
                }
            }
            finally
            {
                WTSFreeMemory(sessions);
            }
            return false;
        }

        private static string QuerySessionString(int sessionId, int infoClass)
        {
            IntPtr buffer;
            int bytes;
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out buffer, out bytes))
            {
                return null;
            }
            string value = Marshal.PtrToStringUni(buffer);
            WTSFreeMemory(buffer);
            return value;
        }

        /// <summary>Runs cmdLine as the token's user on its desktop, with its environment; closes the token.</summary>
        public static bool LaunchProcessAsUserWithEnv(string app, string cmdLine, string dir, IntPtr token, AgentLog logger, ref uint pid)
        {
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            try
            {
                if (!DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityIdentification, TokenPrimary, out primaryToken)
                    || !CreateEnvironmentBlock(out environment, primaryToken, false))
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("LaunchProcessAsUserWithEnv: no primary token or environment, error {0}", Marshal.GetLastWin32Error());
                    }
                    return false;
                }
                STARTUPINFO startupInfo = new STARTUPINFO();
                startupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                startupInfo.lpDesktop = "winsta0\\default";
                PROCESS_INFORMATION processInformation;
                if (!CreateProcessAsUser(primaryToken, app, cmdLine, IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW,
                    environment, dir, ref startupInfo, out processInformation))
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("LaunchProcessAsUserWithEnv: CreateProcessAsUser {0} failed, error {1}", cmdLine, Marshal.GetLastWin32Error());
                    }
                    return false;
                }
                pid = processInformation.dwProcessId;
                CloseHandle(processInformation.hThread);
                CloseHandle(processInformation.hProcess);
                return true;
            }
            finally
            {
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }
                if (primaryToken != IntPtr.Zero)
                {
                    CloseHandle(primaryToken);
                }
                CloseHandle(token);
            }
        }
    }
}

using System;
using System.Collections.Generic;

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

    public static class PrinterUtil
    {
        public static bool SetDefaultPrinterPerUser(string user, string printer, ref string msg) { throw new NotImplementedException("issue 7"); }
        public static string GetUserSidByUserName(string user, ref string msg) { throw new NotImplementedException("issue 7"); }
        public static List<string> GetListOfNetworkPrinters(string[] subKeys, AgentLog logger) { throw new NotImplementedException("issue 7"); }
        public static bool DeletePrinter(string printer, ref string err) { throw new NotImplementedException("issue 7"); }
        public static bool MapNetworkPrinter(string printer, ref string err) { throw new NotImplementedException("issue 7"); }
        public static bool PrintTestPage(string printer, ref string err) { throw new NotImplementedException("issue 7"); }
        public static bool ApplyJobAction(string printer, int jobId, JobAction action, ref string msg) { throw new NotImplementedException("issue 7"); }
        public static List<PrintJob> GetPrinterJobs(string printer, ref string err) { throw new NotImplementedException("issue 7"); }
        public static List<PrinterData> GetPrinterDataList(AgentLog logger) { throw new NotImplementedException("issue 7"); }
    }

    public static class ProcessAsUser
    {
        public static bool GetTokenForSession(string user, ref IntPtr token) { throw new NotImplementedException("issue 7"); }
        public static bool LaunchProcessAsUserWithEnv(string app, string cmdLine, string dir, IntPtr token, AgentLog logger, ref uint pid) { throw new NotImplementedException("issue 7"); }
    }
}

using System;

namespace dradaria.agent.framework.util
{
    public enum BootMode { Normal, SafeMode, SafeMode_with_Networking }

    public class Rebooter
    {
        public bool ShutdownLocal(bool force, bool reboot, int secs, string msg, AgentLog logger) { throw new NotImplementedException("issue 8"); }
        public bool SafeRebootLocal(AgentLog logger, ref string msg) { throw new NotImplementedException("issue 8"); }
        /// <summary>The boot mode from Win32_ComputerSystem.BootupState; Normal when WMI does not tell.</summary>
        public static BootMode GetCurrentBootMode()
        {
            BootMode bootMode = BootMode.Normal;
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT BootupState FROM Win32_ComputerSystem"))
                {
                    foreach (System.Management.ManagementObject computer in searcher.Get())
                    {
                        string bootupState = Convert.ToString(computer["BootupState"]);
                        if (string.Compare(bootupState, "Fail-safe with network boot", true) == 0)
                        {
                            bootMode = BootMode.SafeMode_with_Networking;
                        }
                        else if (string.Compare(bootupState, "Fail-safe boot", true) == 0)
                        {
                            bootMode = BootMode.SafeMode;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(Rebooter)));
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("GetCurrentBootMode: {0}", ex.Message);
                }
            }
            return bootMode;
        }
    }

    public static class PinvokeGlobalMemStatEx
    {
        public static bool GetMemDetails(ref ulong total, ref ulong used) { throw new NotImplementedException("issue 8"); }
    }

    public static class SystemTicks
    {
        public static ulong GetSystemUpTimeMS() { throw new NotImplementedException("issue 8"); }
    }
}

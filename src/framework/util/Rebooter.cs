using System;
using System.Diagnostics;
using System.Management;

namespace dradaria.agent.framework.util
{
    public enum BootMode { Normal, SafeMode, SafeMode_with_Networking }

    public class Rebooter
    {
        // Win32ShutdownTracker flags
        private const int EWX_SHUTDOWN = 1;
        private const int EWX_REBOOT = 2;
        private const int EWX_FORCE = 4;
        private const int SafeRebootDelaySecs = 15;
        private readonly string safeRebootMsg = "A reboot in safe mode has been requested by your system administrator. Please save your work.";

        /// <summary>
        /// Asks Windows to reboot (or shut down) in secs seconds, showing msg; force closes applications without asking.
        /// </summary>
        public bool ShutdownLocal(bool force, bool reboot, int secs, string msg, AgentLog logger)
        {
            int flags = (reboot ? EWX_REBOOT : EWX_SHUTDOWN) | (force ? EWX_FORCE : 0);
            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
                scope.Options.EnablePrivileges = true;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_OperatingSystem")))
                {
                    foreach (ManagementObject os in searcher.Get())
                    {
                        uint returnValue = Convert.ToUInt32(os.InvokeMethod("Win32ShutdownTracker", new object[] { (uint)secs, msg, (uint)0, flags }));
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("ShutdownLocal: flags {0}, delay {1} s, result {2}", flags, secs, returnValue);
                        }
                        return returnValue == 0;
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("ShutdownLocal caught exception: {0}", ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the next boot to safe mode with networking (bcdedit), then reboots; msg says why on failure.
        /// </summary>
        public bool SafeRebootLocal(AgentLog logger, ref string msg)
        {
            try
            {
                int exitCode = RunBcdedit("/set {current} safeboot network");
                if (exitCode != 0)
                {
                    msg = string.Format("Setting safe boot failed: bcdedit exit code {0}", exitCode);
                }
                else if (!ShutdownLocal(true, true, SafeRebootDelaySecs, safeRebootMsg, logger))
                {
                    RunBcdedit("/deletevalue {current} safeboot");
                    msg = "Safe mode reboot request failed";
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }

            if (!string.IsNullOrEmpty(msg) && logger.IsErrorEnabled)
            {
                logger.ErrorFormat("SafeRebootLocal: {0}", msg);
            }
            return string.IsNullOrEmpty(msg);
        }

        private static int RunBcdedit(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("bcdedit.exe", arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>The boot mode from Win32_ComputerSystem.BootupState; Normal when WMI does not tell.</summary>
        public static BootMode GetCurrentBootMode()
        {
            BootMode bootMode = BootMode.Normal;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT BootupState FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject computer in searcher.Get())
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
}

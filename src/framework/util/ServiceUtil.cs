using System;
using System.Management;
using System.ServiceProcess;
using Microsoft.Win32;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Service control: the service control manager (ServiceController) for the status and start, stop, pause
    /// and resume; WMI (Win32_Service) for the start mode and the log-on account; the service's registry key
    /// for the delayed auto start.
    /// </summary>
    public static class ServiceUtil
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ServiceUtil)));
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        private const string DelayedAutostart = "DelayedAutostart";

        public static void StopService(string name, bool wait, TimeSpan timeout)
        {
            using (ServiceController service = new ServiceController(name))
            {
                if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
                {
                    service.Stop();
                }
                if (wait)
                {
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
            }
        }

        public static void StartService(string name, bool wait, TimeSpan timeout)
        {
            using (ServiceController service = new ServiceController(name))
            {
                if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending)
                {
                    service.Start();
                }
                if (wait)
                {
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
            }
        }

        public static void PauseService(string name, bool wait, TimeSpan timeout)
        {
            using (ServiceController service = new ServiceController(name))
            {
                if (service.Status != ServiceControllerStatus.Paused && service.Status != ServiceControllerStatus.PausePending)
                {
                    service.Pause();
                }
                if (wait)
                {
                    service.WaitForStatus(ServiceControllerStatus.Paused, timeout);
                }
            }
        }

        public static void ResumeService(string name, bool wait, TimeSpan timeout)
        {
            using (ServiceController service = new ServiceController(name))
            {
                if (service.Status == ServiceControllerStatus.Paused || service.Status == ServiceControllerStatus.PausePending)
                {
                    service.Continue();
                }
                if (wait)
                {
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
            }
        }

        public static ServiceControllerStatus GetServiceStatus(string name)
        {
            using (ServiceController service = new ServiceController(name))
            {
                return service.Status;
            }
        }

        public static bool CanPauseAndResume(string name)
        {
            using (ServiceController service = new ServiceController(name))
            {
                return service.CanPauseAndContinue;
            }
        }

        public static bool IsRunning(string name)
        {
            return GetServiceStatus(name) == ServiceControllerStatus.Running;
        }

        public static bool CanStop(string name)
        {
            using (ServiceController service = new ServiceController(name))
            {
                return service.CanStop;
            }
        }

        /// <summary>Whether the automatic start is delayed (HKLM\SYSTEM\CurrentControlSet\Services\name, DelayedAutostart = 1).</summary>
        public static bool GetStartAutoDelay(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + name))
            {
                return key != null && Convert.ToInt32(key.GetValue(DelayedAutostart, 0)) == 1;
            }
        }

        public static void SetStartAutoDelay(string name, bool delayed)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + name))
            {
                key.SetValue(DelayedAutostart, delayed ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>Whether the service may interact with the desktop (Win32_Service.DesktopInteract).</summary>
        public static bool allowInteract(string name)
        {
            using (ManagementObject service = GetWmiService(name))
            {
                return bool.Parse(service["DesktopInteract"].ToString());
            }
        }

        public static void SetAutoStart(string name)
        {
            ChangeStartMode(name, "Automatic");
        }

        public static void SetManualStart(string name)
        {
            ChangeStartMode(name, "Manual");
        }

        public static void SetStartDisabled(string name)
        {
            ChangeStartMode(name, "Disabled");
        }

        public static void SetServiceAsLocalSystem(string name, bool interact)
        {
            ChangeLogOn(name, "LocalSystem", "", interact);
        }

        public static void SetServiceAsLocalService(string name)
        {
            ChangeLogOn(name, Utility.ConvertPredefinedConstantsToUserName("LocalService"), "", false);
        }

        /// <summary>Logs the service on as the account (a predefined constant such as NetworkService, or a user) with its password.</summary>
        public static void SetServiceAsUser(string name, string account, string password)
        {
            ChangeLogOn(name, Utility.ConvertPredefinedConstantsToUserName(account), password ?? "", false);
        }

        private static void ChangeStartMode(string name, string startMode)
        {
            using (ManagementObject service = GetWmiService(name))
            {
                CheckReturnValue(name, "ChangeStartMode", service.InvokeMethod("ChangeStartMode", new object[] { startMode }));
            }
        }

        // Win32_Service.Change(DisplayName, PathName, ServiceType, ErrorControl, StartMode, DesktopInteract, StartName, StartPassword, …)
        private static void ChangeLogOn(string name, string startName, string password, bool interact)
        {
            using (ManagementObject service = GetWmiService(name))
            {
                object[] args = new object[] { null, null, null, null, null, interact, startName, password, null, null, null };
                CheckReturnValue(name, "Change", service.InvokeMethod("Change", args));
            }
        }

        private static void CheckReturnValue(string name, string method, object returnValue)
        {
            if (Convert.ToUInt32(returnValue) != 0)
            {
                string message = string.Format("Win32_Service.{0} of {1} returned {2}.", method, name, returnValue);
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ServiceUtil: {0}", message);
                }
                throw new InvalidOperationException(message);
            }
        }

        private static ManagementObject GetWmiService(string name)
        {
            string query = string.Format("SELECT * FROM Win32_Service WHERE Name = '{0}'", name);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            using (ManagementObjectCollection services = searcher.Get())
            {
                foreach (ManagementObject service in services)
                {
                    return service;
                }
            }
            throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", name));
        }
    }
}

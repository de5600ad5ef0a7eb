/*
 * Changes a Windows service's startup mode or logon account, and builds the service inventory that
 * is returned as JSON-ready data. SetStartupMode and SetCredential each turn a requested value
 * into one ServiceUtil call and report the outcome as a bool plus an optional message.
 * GetResponseData reads all Win32_Service rows over local WMI and works out which controls each
 * service may offer from its state. It then attaches sorted dependent-service names from
 * GetDependentServices and wraps the list in ServiceListWithDependencies. Errors are logged and
 * placed in returnMessage, so callers must check both the returned object and the message.
 */
using System;
using System.ServiceProcess;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using System.Management;
using System.Collections.Generic;
using System.Linq;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.ReactiveManagement
{
    public class ReactiveServiceController : IReactiveToolController
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ServiceControllerAction)));
        /// <summary>
        /// Matched by exact, case-sensitive name in isExceptionService; GetResponseData sets every
        /// control flag false for these services.
        /// </summary>
        private readonly string[] exceptionServices = new string[] { "Windows Agent Maintenance Service", "Windows Agent Service" };

        /// <summary>
        /// Reads startupMode case-insensitively. Any value beginning with "auto" sets automatic
        /// start, and "autodelay" also requests delayed start; "manual" and "disabled" map
        /// directly. An unknown mode returns false with a null message and only a log entry. A
        /// ServiceUtil exception returns false with its message. A null startupMode throws from
        /// ToLower before the try, so the exception reaches the caller.
        /// </summary>
        public bool SetStartupMode(string serviceName, string startupMode, out string returnMessage)
        {
            bool bResult = false;
            returnMessage = null;
            // Lowercasing lets the "AutoDelay" label that GetResponseData reports match
            // "autodelay" below.
            startupMode = startupMode.ToLower();

            try
            {
                if (startupMode.StartsWith("auto"))
                {
                    ServiceUtil.SetAutoStart(serviceName);
                    // Only the exact value "autodelay" passes true; "auto" or "automatic" passes
                    // false to SetStartAutoDelay.
                    bool bAutoDelay = startupMode.Equals("autodelay");
                    if (Utility.IsVistaAndAbove())
                    {
                        ServiceUtil.SetStartAutoDelay(serviceName, bAutoDelay);
                    }
                    else if (bAutoDelay)
                    {
                        // Automatic start is already applied at this point, so the method still
                        // returns true but carries a note such as "autodelay is not supported.".
                        returnMessage = string.Format("{0} is not supported.", startupMode);
                    }
                    bResult = true;
                }
                else if (startupMode.Equals("manual"))
                {
                    ServiceUtil.SetManualStart(serviceName);
                    bResult = true;
                }
                else if (startupMode.Equals("disabled"))
                {
                    ServiceUtil.SetStartDisabled(serviceName);
                    bResult = true;
                }
                else if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("SetStartupType: Startup type {0} is invalid.", startupMode);
                }
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("SetStartupType caught exception: {0}", returnMessage);
                }
            }

            return bResult;
        }

        /// <summary>
        /// For LocalSystem, accountDetail is read as the allow-interact flag: "true" in any case
        /// enables it and any other text disables it. A null accountDetail there makes Equals
        /// throw, and the method returns false. LocalService ignores accountDetail, while
        /// NetworkService and every other account pass it to SetServiceAsUser. The result is true
        /// unless something throws, in which case the exception message is returned.
        /// </summary>
        public bool SetCredential(string serviceName, string account, string accountDetail, out string returnMessage)
        {
            bool bResult = true;
            returnMessage = null;

            try
            {
                if (account == "LocalSystem")
                {
                    if (!accountDetail.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        ServiceUtil.SetServiceAsLocalSystem(serviceName, false);
                    }
                    else
                    {
                        ServiceUtil.SetServiceAsLocalSystem(serviceName, true);
                    }
                }
                else if (account == "LocalService")
                {
                    ServiceUtil.SetServiceAsLocalService(serviceName);
                }
                else if (account == "NetworkService")
                {
                    ServiceUtil.SetServiceAsUser(serviceName, account, accountDetail);
                }
                else
                {
                    ServiceUtil.SetServiceAsUser(serviceName, account, accountDetail);
                }

                bResult = true;
            }
            catch (Exception ex)
            {
                bResult = false;
                returnMessage = ex.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("SetCredential caught exception: {0}", returnMessage);
                }
            }

            return bResult;
        }

        private bool isExceptionService(string serviceName)
        {
            foreach (string service in exceptionServices)
            {
                if (serviceName == service)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps each service name to the display names of the services that depend on it, read
        /// through ServiceController rather than WMI. Services with no dependents get no entry, so
        /// a lookup miss means there are none.
        /// </summary>
        private Dictionary<string, List<string>> GetDependentServices()
        {
            Dictionary<string, List<string>> dependentServices = new Dictionary<string, List<string>>();
            string serviceName = string.Empty;
            List<string> dependencies = new List<string>();

            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                ////Get Service Name
                serviceName = service.ServiceName;

                // Create new list for each service
                dependencies = new List<string>();

                // Get Dependent services
                ServiceController[] childServices = service.DependentServices;
                foreach (ServiceController childService in childServices)
                {
                    // Get display name of the service
                    dependencies.Add(childService.DisplayName);
                    childService.Dispose();
                }
                service.Dispose();
                // Keys are ServiceController names, which GetResponseData looks up using the WMI
                // Name column.
                if (dependencies.Count > 0)
                {
                    // Add the service and dependencies to the list
                    dependentServices.Add(serviceName, dependencies);
                }
            }
            return dependentServices;
        }

        /// <summary>
        /// Runs three stages, each with its own catch: the WMI read, the dependency merge, and the
        /// wrapping step. The merge runs only when the WMI stage left returnMessage empty. If WMI
        /// fails, the partial list is dropped and an object with an empty service array is returned
        /// together with the message. If the merge fails part way, the services merged so far are
        /// kept and returnMessage becomes a fixed text.
        /// </summary>
        public object GetResponseData(out string returnMessage)
        {
            returnMessage = null;
            WMIConnection WMIconnectionObject = null;

            List<ServiceWithDependencies> serviceWithDependencies = new List<ServiceWithDependencies>();

            try
            {
                
                bool bVistaAbove = Utility.IsVistaAndAbove();
                // Connects to the local root\cimv2 namespace; the finally block disconnects even
                // when the query throws.
                WMIconnectionObject = new WMIConnection("127.0.0.1", @"root\cimv2");
                WQLCommand commandObject = new WQLCommand(WMIconnectionObject);
                commandObject.WQLQuery = "Select * from Win32_service";
                using (ManagementObjectCollection oCollect = commandObject.ExecuteWQL())
                {

                    // A null or empty result leaves the list empty without setting returnMessage.
                    if (oCollect != null && oCollect.Count > 0)
                    {
                        foreach (ManagementObject oData in oCollect)
                        {
                           
                            // Each service has its own try blocks. A failed property read leaves
                            // the later fields at their defaults, but the service is still added
                            // at the end.
                            ServiceWithDependencies serviceObject = new ServiceWithDependencies();
                            try
                            {
                                serviceObject.ServiceName = stringConvert(oData.Properties["Name"].Value);
                                serviceObject.DisplayName = stringConvert(oData.Properties["DisplayName"].Value);
                                serviceObject.Description = stringConvert(oData.Properties["Description"].Value);
                                serviceObject.Path = stringConvert(oData.Properties["PathName"].Value);
                                serviceObject.ProcessId = stringConvert(oData.Properties["ProcessId"].Value);
                                serviceObject.ServiceType = stringConvert(oData.Properties["ServiceType"].Value);
                                // WMI states contain spaces, such as "Start Pending". Removing
                                // them gives "StartPending", which ParseEnum matches
                                // case-insensitively to ServiceControllerStatus.StartPending. An
                                // unknown or empty state throws, is logged at debug level, and
                                // skips the remaining fields.
                                serviceObject.Status = ParseEnum<ServiceControllerStatus>(stringConvert(oData.Properties["State"].Value).Replace(" ", ""));
                                serviceObject.LogOnAs = Utility.GetServiceLogOnNamebySID(stringConvert(oData.Properties["StartName"].Value),Logger);
                                serviceObject.StartupType = stringConvert(oData.Properties["StartMode"].Value);
                                // Disabled and excluded services report every control as
                                // unavailable, whatever their state.
                                if (serviceObject.StartupType.Equals("Disabled", StringComparison.OrdinalIgnoreCase) || isExceptionService(serviceObject.ServiceName) )
                                {
                                    serviceObject.AcceptStop = false;
                                    serviceObject.AcceptPause = false;
                                    serviceObject.AcceptStart = false;
                                    serviceObject.AcceptRestart = false;
                                    serviceObject.AcceptResume = false;
                                }
                                else
                                {
                                    // A missing value becomes an empty string, which bool.Parse
                                    // rejects, so all Accept flags keep their false defaults.
                                    bool acceptStop = bool.Parse(stringConvert(oData.Properties["AcceptStop"].Value));
                                    bool acceptPause = bool.Parse(stringConvert(oData.Properties["AcceptPause"].Value));

                                    // Flags follow the current state. For example, a Running
                                    // service with WMI AcceptStop true and AcceptPause false may
                                    // be stopped or restarted, but not started, paused or resumed.
                                    // Restart is tied to AcceptStop.
                                    if (serviceObject.Status == ServiceControllerStatus.Running)
                                    {
                                        serviceObject.AcceptStop = acceptStop;
                                        serviceObject.AcceptPause = acceptPause;
                                        serviceObject.AcceptStart = false;
                                        serviceObject.AcceptRestart = acceptStop;
                                        serviceObject.AcceptResume = false;
                                    }
                                    else if (serviceObject.Status == ServiceControllerStatus.Stopped)
                                    {
                                        serviceObject.AcceptStop = false;
                                        serviceObject.AcceptPause = acceptPause;
                                        serviceObject.AcceptStart = true;
                                        serviceObject.AcceptRestart = false;
                                        serviceObject.AcceptResume = false;
                                    }
                                    else if (serviceObject.Status == ServiceControllerStatus.Paused)
                                    {
                                        serviceObject.AcceptStop = acceptStop;
                                        serviceObject.AcceptPause = false;
                                        serviceObject.AcceptStart = false;
                                        serviceObject.AcceptRestart = acceptStop;
                                        // Resuming uses the same pause capability, so AcceptResume
                                        // copies the WMI AcceptPause value.
                                        serviceObject.AcceptResume = acceptPause;
                                    }
                                    else
                                    {  //include pause pending, pausing, resume pending, resuming. start pending, stopping, StopPending
                                        serviceObject.AcceptStop = false;
                                        serviceObject.AcceptPause = false;
                                        serviceObject.AcceptStart = false;
                                        serviceObject.AcceptRestart = false;
                                        serviceObject.AcceptResume = false;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("Failed to get service {0} properties. Exception: {1}", serviceObject.ServiceName, ex.Message);
                                }
                            }

                            try
                            {
                                // WMI reports "Auto" for both normal and delayed automatic start.
                                // On Vista and later, ServiceUtil is asked, and the type is
                                // relabelled "AutoDelay", the same value SetStartupMode accepts
                                // back. A null StartupType from a failed read compares unequal and
                                // is skipped.
                                if (bVistaAbove && string.Compare(serviceObject.StartupType, "Auto", true) == 0)
                                {
                                    if (ServiceUtil.GetStartAutoDelay(serviceObject.ServiceName))
                                        serviceObject.StartupType = "AutoDelay";
                                }
                            }
                            catch (Exception ex)
                            {
                                if (Logger.IsErrorEnabled)
                                {
                                    Logger.ErrorFormat("Failed to evaluate AutoDelay. Exception: {0}", ex);
                                }
                            }

                            try
                            {
                                // Queried only for services whose LogOnAs is exactly
                                // "LocalSystem"; all others stay false.
                                serviceObject.AllowInteract = false;
                                if (serviceObject.LogOnAs == "LocalSystem")
                                {
                                    serviceObject.AllowInteract = ServiceUtil.allowInteract(serviceObject.ServiceName);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (Logger.IsErrorEnabled)
                                {
                                    Logger.ErrorFormat("Failed to evaluate allowInteract. Exception: {0}", ex);
                                }
                            }
                            serviceWithDependencies.Add(serviceObject);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(string.Format("GetServiceList() WMI Processing caught exception: Error : {0}", ex));
                }
                returnMessage = ex.Message;
            }
            finally
            {
                if (null != WMIconnectionObject)
                {
                    if (WMIconnectionObject.IsConnected())
                    {
                        WMIconnectionObject.Disconnect();
                    }
                }
            }

            List<ServiceWithDependencies> dependencyServices = new List<ServiceWithDependencies>();
            // When the WMI stage failed, dependencyServices stays empty.
            if (string.IsNullOrEmpty(returnMessage))
            {
                try
                {
                    Dictionary<string, List<string>> dependentServices = GetDependentServices();
                    foreach (ServiceWithDependencies service in serviceWithDependencies)
                    {
                        //Sorting the dependencies
                        if (dependentServices.ContainsKey(service.ServiceName))
                            service.Dependencies = dependentServices[service.ServiceName].OrderBy(a => a).ToArray();

                        dependencyServices.Add(service);
                    }
                    serviceWithDependencies.Clear();
                    dependentServices.Clear();
                }
                catch (Exception ex)
                {
                    if (Logger.IsErrorEnabled)
                    {
                         Logger.ErrorFormat("GetServiceList(): Failed to consolidate the dependencies. Exception:{0}", ex);
                    }
                    returnMessage = "Failed while consolidating the dependencies";
                }
            }

            object oJsonObject;
            try
            {
                // Property is left unset; only the service array is filled.
                ServiceListWithDependencies jsonData = new ServiceListWithDependencies
                {
                    Service = dependencyServices.ToArray()
                };
                dependencyServices.Clear();
                oJsonObject = jsonData;
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(string.Format("GetServiceList() Jason Create: Error : {0}", ex));
                }
                // Appended rather than replaced, so any earlier WMI or merge message stays in
                // front; the method then returns null.
                returnMessage += ex.Message;
                oJsonObject = null;
            }
            
            return oJsonObject;
        }

        /// <summary>
        /// Null WMI values become an empty string, and other values their ToString text, so a
        /// ProcessId of 1234 becomes "1234".
        /// </summary>
        private string stringConvert(object _wmiObj)
        {
            if (_wmiObj != null)
                return _wmiObj.ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// Case-insensitive name lookup; Enum.Parse throws for empty or unknown names, and the
        /// caller's catch handles that.
        /// </summary>
        private T ParseEnum<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }
    }
}

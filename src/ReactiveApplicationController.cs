/*
 * Lists installed applications from the Windows uninstall registry keys and silently uninstalls
 * one of them. GetResponseData wraps the list built by GetApplicationList. That method first loads
 * third-party patch data into the shared thirdPartyPatches field, then scans the machine-wide keys
 * and each user's keys through GetApplicationListByKey, which fills every visible entry from its
 * registry values and matches it against the patches. Each application's ID is its full registry
 * key path, and UninstallApplication takes that path back as its target. It waits while the
 * Windows Installer service runs, splits the entry's QuietUninstallString into program and
 * arguments, and launches it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Threading;

using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.PatchManagement.Managers;

namespace dradaria.agent.ReactiveManagement
{
    class ReactiveApplicationController : IReactiveToolController
    {
        /// <summary>
        /// The logger is created for ApplicationAction's type, so this controller's messages appear
        /// under that class's logger.
        /// </summary>
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ApplicationAction)));

        private readonly string REGKEYUNINSTLL = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly string REGKEYUNINSTLL_WOW6432 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// User hive paths are built as REGKEYUSERS + SID + one of the subkey constants, for
        /// example HKEY_USERS\&lt;sid&gt;\Software\Microsoft\Windows\CurrentVersion\Uninstall.
        /// </summary>
        private readonly string REGKEYUSERS = @"HKEY_USERS\";
        private readonly string REGSUBKEY_UNINSTALL = @"\Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly string REGSUBKEY_UNINSTLL_WOW6432 = @"\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Multiplied by 1000 for the millisecond wait in CanStartUninstall and passed as-is to
        /// LaunchProcess.
        /// </summary>
        private readonly int TIMEOUT = 3600;//wait timeout for uninstall process
        /// <summary>
        /// Used both as the Thread.Sleep interval and as the step added to the elapsed time in
        /// CanStartUninstall.
        /// </summary>
        private readonly int WAITTIME = 30000;//30 seconds

        /// <summary>
        /// GetApplicationList refreshes this list before each scan, and GetUpdateInfo reads it for
        /// each entry; if the refresh throws, the list from the previous call, empty at first, is
        /// kept.
        /// </summary>
        private List<ThirdPartyPatch> thirdPartyPatches = new List<ThirdPartyPatch>();

        public object GetResponseData(out string returnMessage)
        {
            returnMessage = string.Empty;
            object responseData = null;

            try
            {

                // If building the list throws, responseData stays null and the exception message
                // is returned instead.
                responseData = new ResponseData
                {
                    Data = GetApplicationList(out returnMessage)
                };
            }
            catch(Exception ex)
            {
                returnMessage = ex.Message;
            }

            return responseData;
        }

        /// <summary>
        /// Returns true once the uninstaller has been launched, whatever its exit code; the code is
        /// only reported in returnMessage. Returns false with a message in three cases: the
        /// installer service stays busy past the wait, the key has no non-blank string
        /// QuietUninstallString, or an exception is thrown. target must be a full registry key path
        /// as the listing produces it.
        /// </summary>
        public bool UninstallApplication(string target, out string returnMessage)
        {
            returnMessage = null;

            try
            {
                // TIMEOUT of 3600 becomes 3,600,000 ms of allowed waiting for the installer
                // service.
                if (CanStartUninstall(TIMEOUT*1000))
                {
                    RegistryValueKind kindValue = RegistryValueKind.None;
                    object objValue = null;
                    string quietUninstallStr = null;

                    if (RegistryUtilReactive.GetValueData(target, "QuietUninstallString", ref kindValue, ref objValue, ref returnMessage))
                    {
                        if (kindValue == RegistryValueKind.String && objValue != null && !string.IsNullOrEmpty(objValue.ToString().Trim()))
                        {
                            quietUninstallStr = objValue.ToString();
                            string applicationName = null;

                            // The second read reuses kindValue and objValue; if DisplayName is
                            // missing or blank, applicationName stays null and the messages show
                            // an empty name.
                            if (RegistryUtilReactive.GetValueData(target, "DisplayName", ref kindValue, ref objValue, ref returnMessage)
                                && kindValue == RegistryValueKind.String && objValue != null && !string.IsNullOrEmpty(objValue.ToString().Trim()))
                            {
                                applicationName = objValue.ToString();
                            }

                            // the program ends at its closing quote, else at the first switch: /x or -x
                            int execIndex = quietUninstallStr.IndexOf('/');
                            int dashIndex = quietUninstallStr.IndexOf(" -");
                            string fileName = quietUninstallStr;
                            string arguments = string.Empty;

                            if (quietUninstallStr.StartsWith("\""))
                            {
                                execIndex = quietUninstallStr.IndexOf('"', 1) + 1;
                            }
                            else if (dashIndex >= 0 && (execIndex < 0 || dashIndex < execIndex))
                            {
                                execIndex = dashIndex;
                            }

                            // With neither a '/' nor " -", execIndex stays -1 and the whole string
                            // is launched with no arguments.
                            if (execIndex >= 0)
                            {
                                fileName = quietUninstallStr.Substring(0, execIndex); // LaunchProcess trims spaces and quotes
                                arguments = quietUninstallStr.Substring(execIndex).Trim();
                            }

                            if(Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("UninstallApplication=> Start to uninstall {0}.", applicationName);
                            }

                            ProcessLauncher launcher = new ProcessLauncher();

                            ProcessLauncher.ProcessExecutionResult result = launcher.LaunchProcess(fileName, arguments, TIMEOUT, Logger);
                            returnMessage = string.Format("Uninstall Application {0} exited with return code {1}.", applicationName, result.ExitCode);

                            if(Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("UninstallApplication=> {0}", returnMessage);
                            }

                            return true;
                        }

                        // Reached when QuietUninstallString can be read but is not a non-blank
                        // string; the message is the same as when it cannot be read, but only the
                        // else branch logs it.
                        returnMessage = string.Format("Cannot silently uninstall application {0} or it was uninstalled.", target);
                    }
                    else
                    {
                        returnMessage = string.Format("Cannot silently uninstall application {0} or it was uninstalled.", target);

                        if(Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("UninstallApplication=> {0}", returnMessage);
                        }
                    }
                }
                else
                {
                    returnMessage = string.Format("Another install/uninstall is running. Waiting time exceeded one hour.");

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("UninstallApplication=> {0}", returnMessage);
                    }
                }
            }
            catch(Exception ex)
            {
                returnMessage = string.Format("Caught exception during uninstall, {0}", ex.Message);

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("UninstallApplication=> {0}", returnMessage);
                }
            }

            // Every path that does not launch an uninstaller ends here.
            return false;
        }

        /// <summary>
        /// Returns the visible applications from all uninstall keys as an array, which may be
        /// empty. The patch list is loaded first because GetUpdateInfo reads it for each entry; a
        /// failure to load it is ignored. On a 64-bit system the Wow6432Node key is scanned before
        /// the native key, then each user SID's native key and, on 64-bit, its Wow6432Node key.
        /// Entries are appended as found, with no removal of duplicates.
        /// </summary>
        private object[] GetApplicationList(out string returnMessage)
        {
            returnMessage = null;

            List<ReactiveApplication> softwareList = new List<ReactiveApplication>();

            //Get patch info
            try
            {
                thirdPartyPatches = ThirdPartyMngr.Instance.GetAvailablePatchesForReactive();
            }
            catch { }

            if (Environment.Is64BitOperatingSystem)
            {
                GetApplicationListByKey(REGKEYUNINSTLL_WOW6432, ref softwareList, ref returnMessage);
            }

            GetApplicationListByKey(REGKEYUNINSTLL, ref softwareList, ref returnMessage);

            string[] userSIDList = RegistryUtilReactive.GetUserSIDList(ref returnMessage);

            if (userSIDList != null)
            {
                string userRegKey = null;

                foreach (string userSID in userSIDList)
                {
                    userRegKey = REGKEYUSERS + userSID + REGSUBKEY_UNINSTALL;
                    GetApplicationListByKey(userRegKey, ref softwareList, ref returnMessage);

                    if (Environment.Is64BitOperatingSystem)
                    {
                        userRegKey = REGKEYUSERS + userSID + REGSUBKEY_UNINSTLL_WOW6432;
                        GetApplicationListByKey(userRegKey, ref softwareList, ref returnMessage);
                    }
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Applicaion total: {0}", softwareList.Count);
            }

            // returnMessage holds the last message left by any registry read; it is cleared when
            // at least one application was found, so a partial failure is not reported.
            if (softwareList.Count > 0)
            {
                returnMessage = null;
            }

            return softwareList.ToArray();
        }

        /// <summary>
        /// Appends one ReactiveApplication for each subkey of keyPath that has a string DisplayName
        /// and passes IsProgramVisible; other subkeys are skipped. A missing or wrongly typed
        /// optional value leaves its property at the default. An exception while reading one subkey
        /// skips only that subkey. If the subkeys cannot be listed, nothing is added and the
        /// registry helper's message is left in returnMessage.
        /// </summary>
        private void GetApplicationListByKey(string keyPath, ref List<ReactiveApplication> softwareList, ref string returnMessage)
        {
            string[] keyNames = RegistryUtilReactive.GetSubKeys(keyPath, ref returnMessage);

            if (keyNames != null)
            {
                ReactiveApplication oneSoftware;
                string subKeyPath;
                RegistryValueKind kindValue;
                object objValue;
                NormalizedVersion version;

                foreach (string subKey in keyNames)
                {
                    oneSoftware = new ReactiveApplication();
                    subKeyPath = keyPath + "\\" + subKey;
                    // kindValue and objValue are reset for each subkey but shared by all of its
                    // value reads; each property is set only when its own read succeeds with the
                    // expected kind.
                    kindValue = RegistryValueKind.None;
                    objValue = null;

                    try
                    {
                        if (RegistryUtilReactive.GetValueData(subKeyPath, "DisplayName", ref kindValue, ref objValue, ref returnMessage)
                            && kindValue == RegistryValueKind.String && objValue != null)
                        {
                            // IsProgramVisible assigns returnMessage through out, replacing
                            // whatever the earlier read left there.
                            if (IsProgramVisible(subKeyPath, out returnMessage))//program is visible
                            {
                                oneSoftware.Name = objValue.ToString();
                                oneSoftware.ApplicationID = subKeyPath; //use key path as ID
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else
                        {
                            continue;
                        }

                        if (RegistryUtilReactive.GetValueData(subKeyPath, "Publisher", ref kindValue, ref objValue, ref returnMessage)
                            && kindValue == RegistryValueKind.String && objValue != null)
                        {
                            oneSoftware.Publisher = objValue.ToString();
                        }

                        if (RegistryUtilReactive.GetValueData(subKeyPath, "InstallDate", ref kindValue, ref objValue, ref returnMessage)
                            && kindValue == RegistryValueKind.String && objValue != null)
                        {
                            oneSoftware.InstallDate = FormateDateString(objValue.ToString());
                        }

                        if (RegistryUtilReactive.GetValueData(subKeyPath, "EstimatedSize", ref kindValue, ref objValue, ref returnMessage)
                            && kindValue == RegistryValueKind.DWord && objValue != null)
                        {
                            // EstimatedSize must be a DWORD; any other kind leaves Size at 0.
                            oneSoftware.Size = Convert.ToUInt32(objValue);
                        }

                        if (RegistryUtilReactive.GetValueData(subKeyPath, "DisplayVersion", ref kindValue, ref objValue, ref returnMessage)
                            && kindValue == RegistryValueKind.String && objValue != null)
                        {
                            // The version is stored in NormalizedVersion's string form rather than
                            // the raw registry text, and GetUpdateInfo compares this form with
                            // each patch's InstalledVersion.
                            version = new NormalizedVersion(objValue.ToString());
                            oneSoftware.Version = version.ToString();
                        }

                        if (RegistryUtilReactive.GetValueData(subKeyPath, "InstallLocation", ref kindValue, ref objValue, ref returnMessage)
                            && kindValue == RegistryValueKind.String && objValue != null)
                        {
                            oneSoftware.InstallLocation = objValue.ToString();
                        }

                        if (RegistryUtilReactive.GetValueData(subKeyPath, "QuietUninstallString", ref kindValue, ref objValue, ref returnMessage)
                            && kindValue == RegistryValueKind.String && objValue != null && !string.IsNullOrEmpty(objValue.ToString().Trim()))
                        {
                            oneSoftware.SilentUninstall = true;
                        }

                        // Called only after Version and ApplicationID are set, since the patch
                        // match uses both.
                        GetUpdateInfo(ref oneSoftware);

                        softwareList.Add(oneSoftware);
                    }
                    catch (Exception ex)
                    {
                        if(Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("GetApplicationListByKey=> caught exception to read keyName {0}, {1}", subKey, ex.Message);
                        }
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the installer URL and patch GUID of the first patch that matches the application,
        /// then stops. A patch matches when its RegistryKeyName equals the last segment of the
        /// application's key path, ignoring case, and its InstalledVersion equals the application's
        /// version exactly. For an ApplicationID ending in "\Uninstall\MyApp" the compared key name
        /// is "MyApp". Errors are swallowed and leave the application without update data.
        /// </summary>
        private void GetUpdateInfo(ref ReactiveApplication oneSoftware)
        {
            try
            {
                if (thirdPartyPatches.Count > 0)
                {
                    int index;
                    string appKeyName;

                    foreach (ThirdPartyPatch patch in thirdPartyPatches)
                    {
                        if (!string.IsNullOrEmpty(patch.RegistryKeyName))
                        {
                            index = oneSoftware.ApplicationID.LastIndexOf('\\');
                            appKeyName = oneSoftware.ApplicationID.Substring(index + 1);

                            if (string.Compare(appKeyName, patch.RegistryKeyName, true) == 0 && string.Compare(oneSoftware.Version, patch.InstalledVersion) == 0)
                            {
                                oneSoftware.UpdateLink = patch.InstallerUrl;
                                oneSoftware.PatchGUID = patch.PatchGuid;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// ReleaseType and ParentDisplayName count as set whenever their read succeeds, whatever
        /// their kind, unless the text is empty. A SystemComponent value of any kind other than
        /// DWORD is ignored and counts as not set.
        /// </summary>
        private bool IsProgramVisible(string subKeyPath, out string returnMessage)
        {
            returnMessage = null;

            RegistryValueKind kindValue = RegistryValueKind.None;
            object objValue = null;
            string releasetype = null;
            uint systemComponent = 0;
            string parentDisplayName = null;

            if (RegistryUtilReactive.GetValueData(subKeyPath, "ReleaseType", ref kindValue, ref objValue, ref returnMessage))
            {
                releasetype = objValue.ToString();
            }

            if (RegistryUtilReactive.GetValueData(subKeyPath, "SystemComponent", ref kindValue, ref objValue, ref returnMessage)
                && kindValue == RegistryValueKind.DWord && objValue != null)
            {
                systemComponent = Convert.ToUInt32(objValue);
            }
            if (RegistryUtilReactive.GetValueData(subKeyPath, "ParentDisplayName", ref kindValue, ref objValue, ref returnMessage))
            {
                parentDisplayName = objValue.ToString();
            }

            return (string.IsNullOrEmpty(releasetype) && string.IsNullOrEmpty(parentDisplayName) && systemComponent != 1);
            //only to return: 
            //[Releastype and ParentDisplayName are not set (null) and SystemComponent is not set (null) or is false (0)]
        }

        //"20130304" => "2013-03-04T00:00:00.0000000"
        //"20120310" => "2012-03-10T00:00:00.0000000"
        private string FormateDateString(string date)
        {
            // Expects yyyyMMdd at the start of the string and ignores anything after the eighth
            // character. Null, too short or non-numeric input, or a date that does not exist such
            // as month 13, makes it return null.
            string dateTimeString = null;

            try
            {
                int year = Convert.ToInt32(date.Substring(0, 4));
                int month = Convert.ToInt32(date.Substring(4, 2));
                int day = Convert.ToInt32(date.Substring(6, 2));

                DateTime dt = new DateTime(year, month, day);

                dateTimeString = dt.ToString("o");//DateTime ISO 8601 string
            }
            catch
            { }

            return dateTimeString;
        }

        /// <summary>
        /// Returns the folder's creation time as an ISO 8601 round-trip string. Returns null when
        /// the path is null, empty or not an existing directory, or when any call throws.
        /// </summary>
        private string GetCreationDateOfFolder(string Path)
        {
            string CreationTime = null;

            try
            {
                if (string.IsNullOrEmpty(Path))
                {
                    return CreationTime;
                }
                string directoryPath = Path;

                if (Directory.Exists(Path))
                {
                    System.IO.Directory.CreateDirectory(directoryPath);
                    CreationTime = System.IO.Directory.GetCreationTime(directoryPath).ToString("o");
                }
            }
            catch
            {
            }

            return CreationTime;
        }

        private string GetDateTimeOfUninstallString(string uninstallString)
        {
            string uninstallTime = null;

            try
            {
                string uninstallExePath = null;
                //UninstallString examples
                //=========================================================================================================================================
                //UninstallString: {7DF4A2A1-14ED-4046-9A4A-F08C3030E3C6}
                //UninstallString: \"C:\\Program Files (x86)\\Webroot\\WSA\\installer.exe\" -uninstall
                //UninstallString: \"C:\\Program Files\\Viber\\Uninstaller.exe\"
                //UninstallString: C:\\Program Files (x86)\\Opera Next\\Launcher.exe /uninst
                //UninstallString: \"C:\Program Files (x86)\UnitedLinks TeamViewer 6\tv_win32.exe\" /allusers /uninstall
                //UninstallString: \"C:\\Program Files (x86)\\Teamviewer\\tv_win32.exe\" /S /uninstall
                //=========================================================================================================================================
                
                int execIndex = uninstallString.IndexOf('/', 1); //the first '/' exculde position 0

                // A '/' found at index 1 is treated like none, so the whole string is kept.
                if (execIndex > 1)
                {
                    uninstallExePath = uninstallString.Substring(0, execIndex);
                }
                else
                {
                    uninstallExePath = uninstallString;
                }

                if (uninstallExePath.Substring(0,1) == "\"")
                {
                    uninstallExePath = uninstallExePath.Substring(1, uninstallExePath.Length - 2);
                }

                execIndex = uninstallExePath.LastIndexOf('\\');
                uninstallExePath = uninstallExePath.Substring(0, execIndex);
                uninstallTime = GetCreationDateOfFolder(uninstallExePath);
            }
            catch
            { }

            return uninstallTime;
        }

        /// <summary>
        /// Returns true only when ServiceUtil reports the Windows Installer service ("msiserver")
        /// as running; both other branches give false.
        /// </summary>
        private bool isMsiServerRunning()
        {
            bool isRunning = true;
            string msiServcieName = "msiserver";

            if (ServiceUtil.IsRunning(msiServcieName))
            {
                isRunning = true;
            }
            else if (ServiceUtil.CanStop(msiServcieName))
            {
                isRunning = false;
            }
            else
            {
                isRunning = false;
            }

            return isRunning;
        }

        /// <summary>
        /// Polls every WAITTIME ms while the installer service runs and gives up once more than
        /// maxWait ms have passed. With maxWait 3,600,000 and 30,000 ms steps, elapsed time reaches
        /// exactly 3,600,000 after 120 sleeps, which is not over the limit. The check therefore
        /// fails only after the 121st sleep, about 60.5 minutes. If the service is not running at
        /// the first check, it returns true at once.
        /// </summary>
        private bool CanStartUninstall(long maxWait)
        {
            long elapsedTime = 0;

            while(isMsiServerRunning())
            {
                if (elapsedTime > maxWait) //exceed
                {
                    return false;
                }

                if(Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("CanStartUninstall?=> Another install/uninstall is running. Will wait for {0} seconds.", WAITTIME / 1000);
                }
                
                Thread.Sleep(WAITTIME);
                elapsedTime += WAITTIME;
            }                
            return true;
        }
    }
}

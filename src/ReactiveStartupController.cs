/*
 * Lists the programs that start automatically at logon, for All Users and for each user SID, and
 * enables or disables them on request. The list comes from the Run registry keys (native and, on a
 * 64-bit OS, Wow6432Node) and from the startup folders. On Windows 8 and later it is then merged
 * with CPU and disk figures from the newest StartupInfo XML. On older systems it is extended with
 * the items held in the MSConfig startupreg and startupfolder keys. Each item carries an
 * ApplicationID of the form user|tag|name, and DisableStartup and EnableStartup split that ID
 * again to find the keys and files to change. On Windows 8 and later a toggle writes a binary
 * value under Explorer\StartupApproved; on older systems disabling moves the Run value or file
 * into the MSConfig keys and a backup file, and enabling moves it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Xml;
using Microsoft.Win32;

using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    class ReactiveStartupController : IReactiveToolController
    {
        #region Members
        /// <summary>
        /// Static, so one logger is shared by every instance; log4net names it after the
        /// StartupAction type, so messages from this controller appear under that category.
        /// </summary>
        private static dradaria.agent.framework.AgentLog Logger = new dradaria.agent.framework.AgentLog(log4net.LogManager.GetLogger(typeof(StartupAction)), null, null);

        /// <summary>
        /// HKLM has no trailing backslash while HKU has one, because the Run paths begin with a
        /// backslash and HKU is followed by a SID first. HKLM + REGKEY_RUN gives
        /// HKEY_LOCAL_MACHINE\SOFTWARE\...\Run, and HKU + sid + REGKEY_RUN gives
        /// HKEY_USERS\sid\SOFTWARE\...\Run.
        /// </summary>
        static string HKLM = "HKEY_LOCAL_MACHINE";
        static string HKU = "HKEY_USERS\\";
        static string REGKEY_RUN = "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        static string REGKEY_RUN_WOW6432 = "\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// ProfileList has one subkey per SID whose ProfileImagePath value GetStartupPath reads to
        /// find that user's profile folder.
        /// </summary>
        static string REGKEY_PROFILELIST = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList";
        /// <summary>
        /// Ends in a backslash so that CreateKey(REGKEY_MICROSOFT, REGKEY_SUBKEY_...) can create
        /// the MSConfig subkeys under it when they are missing.
        /// </summary>
        static string REGKEY_MICROSOFT = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\";
        static string REGKEY_SUBKEY_STARTUPFOLDER = "Shared Tools\\MSConfig\\startupfolder\\";
        static string REGKEY_SUBKEY_STARTUPREG = "Shared Tools\\MSConfig\\startupreg\\";
        
        /// <summary>
        /// Both combined keys end in a backslash, so appending a subkey name gives its full path
        /// directly, as in REGKEY_STARTUPREG + "Updater" for a parked Run value named Updater.
        /// </summary>
        static string REGKEY_STARTUPFOLDER = REGKEY_MICROSOFT + REGKEY_SUBKEY_STARTUPFOLDER;
        static string REGKEY_STARTUPREG = REGKEY_MICROSOFT + REGKEY_SUBKEY_STARTUPREG;

        /// <summary>
        /// Relative to a hive root; CreateRegistryPathWhenMissingWin8 prefixes it with the root key
        /// name and builds StartupApproved and its Run, Run32 and StartupFolder children under it.
        /// </summary>
        static string REGKEY_MICROSOFT_EXPLORER = "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer";
        static string REGKEY_SUBKEY_STARTUP = "StartupApproved";
        static string REGKEY_SUBKEY_RUN = "Run";
        static string REGKEY_SUBKEY_RUN32 = "Run32";
        static string REGKEY_SUBKEY_STARTUPFOLDER_WIN8 = "StartupFolder";

        /// <summary>
        /// Full StartupApproved paths used when reading and toggling on Windows 8 and later; each
        /// value is named like the Run value or the startup-folder file it governs.
        /// </summary>
        static string REGKEY_STARTUPAPPROVED_RUN = "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run";
        static string REGKEY_STARTUPAPPROVED_RUN32 = "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run32";
        static string REGKEY_STARTUPAPPROVED_FOLDER = "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\StartupFolder";

        /// <summary>
        /// Tags for the middle field of an ApplicationID, built as user + tag + name: All
        /// Users|00|App.lnk for a startup-folder file, All Users|64|Updater for a native Run value
        /// on a 64-bit OS, |32| for a Wow6432Node value or any Run value on a 32-bit OS, and |--|
        /// for a record from the StartupInfo XML. After Split('|') the middle field is compared
        /// with the tag trimmed of its bars.
        /// </summary>
        readonly String APPLICATIONFOLDER       = "|00|";
        readonly String APPLICATIONXML          = "|--|";
        readonly String APPLICATION32BIT        = "|32|";
        readonly String APPLICATION64BIT        = "|64|";
        /// <summary>
        /// Stands in the SID field and the user name of machine-wide items; every branch that
        /// chooses HKLM or the ProgramData startup folder tests for it with ==.
        /// </summary>
        readonly String ALLUSERS                = "All Users";
        /// <summary>
        /// Combined with the system folder by ParseStartupInfoXML to locate the StartupInfo XML
        /// files.
        /// </summary>
        readonly String WDI_DIR                 = @"wdi\LogFiles\StartupInfo";

        /// <summary>
        /// The first two are relative to a profile path and to the root of the Windows drive on
        /// Vista and later; the last two serve the same roles on earlier systems.
        /// </summary>
        readonly String STARTUP_DIR             = @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup";
        readonly String STARTUP_DIR_ALLUSERS    = @"ProgramData\Microsoft\Windows\Start Menu\Programs\Startup";
        readonly String STARUP_DIR_WIN2K3       = @"Start Menu\Programs\Startup";
        readonly String STARTUP_DIR_WIN2K3_ALLUSERS = @"Documents and Settings\All Users\Start Menu\Programs\Startup";

        /// <summary>
        /// ParseStartupInfoXML ranks impact with these: High if DiskIO or CPU reaches its HIGH
        /// value, otherwise Medium if either reaches its MEDIUM value.
        /// </summary>
        readonly UInt32 CPU_HIGH                = 1000000;              // 10m
        readonly UInt32 CPU_MEDIUM              = 300000;               // 3m
        readonly UInt32 DISKIO_HIGH             = 3145728;              // 3143k
        readonly UInt32 DISKIO_MEDIUM           = 307200;               // 300k

        /// <summary>
        /// ENABLED is written unchanged by EnableStartupWin8 and its first byte is 2, so
        /// IsStartupEnabledWin8 reads it as enabled. DISABLED is only a prefix: DisableStartupWin8
        /// appends 16 hex digits of time, and its first byte 3 is what marks an item disabled.
        /// </summary>
        readonly String ENABLED                 = "020000000000000000000000";
        readonly String DISABLED                = "03000000";


        #endregion

        #region Structs
        /// <summary>
        /// Values that DisableStartupFolder writes under the startupfolder key, one subkey per
        /// file; EnableStartupFolder later reads path and backup back, and GetDisabledListByFolder
        /// reads command, item and location.
        /// </summary>
        private struct FolderDisabled
        {
            public String regKey;
            public String regKeyName;

            // backup value name
            public String item;
            // backup file location
            public String backup;
			public String backupExtension; // varied for xp and vista.
            // startup folder location
            public String location;
            // file path
            public String path;
            public String command;
        }

        /// <summary>
        /// Filled by FindStartupRegistryInfo: regRoot + key is the Run key that holds the value,
        /// and regKey + regKeyName is the startupreg subkey where the value's data is parked while
        /// disabled.
        /// </summary>
        private struct RegistryDisabled
        {
            public String regRoot; // HKLM, HKU\xxx
            public String regKey; // path which stores disabled info
            public String regKeyName; // item name
            public String item;
            public String hkey;
            public String key; // path in regroot
            public String command;
        }

        /// <summary>
        /// Result of GetRegistyInfoByID. On Windows 8 and later regKey is a StartupApproved key and
        /// regValue the value name in it; on older systems regKey is an MSConfig key and regKey +
        /// regValue is the parked subkey.
        /// </summary>
        public struct StartupRegistry
        {
            public String regKey;   // registry path
            public String regValue; // registry value
            public String userSID;
            public StartupType type;
        }
        #endregion

        #region IReactiveToolController method implementation
        /// <summary>
        /// Returns a ResponseData holding the item list and the property list; if building it
        /// throws, the result is null and returnMessage carries the exception text. A message set
        /// by GetStartupList can come back together with data.
        /// </summary>
        public Object GetResponseData(out String returnMessage)
        {
            returnMessage = string.Empty;
            
            Object data = null;
            try 
            {
                data = new ResponseData { 
                    Data = GetStartupList(out returnMessage),
                    Property = GetPropertyList()
                };
            }
            catch(Exception ex)
            {
                returnMessage = ex.Message;
            }

            return data;
        }

        #endregion

        #region check & enable/disable

        /// <summary>
        /// Dispatches a disable request. On Windows 8 and later every tag goes to
        /// DisableStartupWin8; earlier, the ID tag selects the registry or folder path, and any
        /// other tag (such as |--| from the XML) returns false with a null message.
        /// </summary>
        public bool DisableStartup(String applicationID, out String returnMessage)
        {
            returnMessage = null;

            if (Utility.IsWin8AndAbove())
                return DisableStartupWin8(applicationID, out returnMessage);

            StartupType type = FindStartupType(applicationID);
            if (type == StartupType.Registry)
                return DisableStartupRegistry(applicationID, out returnMessage);
            if (type == StartupType.Folder)
                return DisableStartupFolder(applicationID, out returnMessage);

            return false;
        }


        /// <summary>
        /// Dispatches an enable request after parsing the ID. The userSID argument is used only
        /// when the ID's first field is empty, as in IDs built by GetDisabledListByReg for per-user
        /// values: |32|Updater splits into "", "32", "Updater", so the caller's SID fills the gap.
        /// </summary>
        public bool EnableStartup(String userSID, String applicationID, out String returnMessage)
        {
            returnMessage = null;

            StartupRegistry startup = GetRegistyInfoByID(applicationID);
            if (String.IsNullOrEmpty(startup.userSID))
                startup.userSID = userSID;
            // Both a key and a SID are required; GetRegistyInfoByID leaves regKey null for a
            // malformed ID or an unknown tag, so those requests return false here.
            if (!String.IsNullOrEmpty(startup.regKey) && !String.IsNullOrEmpty(startup.userSID))
            {
                if (Utility.IsWin8AndAbove())
                    return EnableStartupWin8(startup, out returnMessage);

                if (startup.type == StartupType.Registry)
                    return EnableStartupRegistry(startup, out returnMessage);
                if (startup.type == StartupType.Folder)
                    return EnableStartupFolder(startup, out returnMessage);
            }

            return false;
        }
        #endregion

        #region Windows 8.0 and above implementation
        /// <summary>
        /// Marks an item disabled by writing the DISABLED prefix plus the current time under its
        /// StartupApproved value. An item that already reads as disabled is not rewritten and
        /// returns false with "&lt;name&gt; is disabled.".
        /// </summary>
        private bool DisableStartupWin8(String applicationID, out String returnMessage)
        {
            returnMessage = null;
            try 
            {
                StartupRegistry startup = GetRegistyInfoByID(applicationID);
                String disabledTime = null;
                if (!IsStartupEnabledWin8(startup.regKey, startup.regValue, out disabledTime))
                {
                    returnMessage = "is disabled.";
                }
                else
                {
                    // StartupApproved and its children may not exist yet; the value is written
                    // into them next.
                    CreateRegistryPathWhenMissingWin8(startup);

                    RegistryValueKind type = RegistryValueKind.Binary;

                    // DateTime.Now.ToFileTime gives an Int64 FILETIME; BitConverter turns it into
                    // 8 bytes, and each is appended as two hex digits, giving 16 characters.
                    byte[] bytes = BitConverter.GetBytes(DateTime.Now.ToFileTime());
                    String data = string.Empty;
                    foreach (byte b in bytes)
                    {
                        data += b.ToString("X2");
                    }

                    // As hex pairs, byte 0 is 03 and bytes 4 to 11 hold the timestamp, which is
                    // the layout IsStartupEnabledWin8 checks and decodes: 8 prefix characters plus
                    // 16 time characters give 24, the same length as ENABLED.
                    String valueData = DISABLED + data;

                    if (RegistryUtilReactive.CreateValue(startup.regKey, startup.regValue, type.ToString(), valueData, true, out returnMessage))
                    {

                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("DisableStartupWin8=> {0} succeed.", startup.regValue);
                        return true;
                    }
                }

                // Reached only when the value was already disabled or CreateValue failed; the
                // value name is put in front of the message for the caller.
                returnMessage = startup.regValue + " " + returnMessage;
            }
            catch (Exception ex)
            {
                returnMessage = String.Format("Disable {0} caught exception: {1}", returnMessage, ex.Message);
            }

            if (Logger.IsDebugEnabled)
                Logger.DebugFormat("DisableStartupWin8=> failed. {0}", returnMessage);
            return false;
        }

        /// <summary>
        /// Writes ENABLED over the StartupApproved value of an item that currently reads as
        /// disabled. An item that already reads as enabled returns false with "&lt;name&gt; is
        /// enabled.", so callers see no change instead of a rewrite.
        /// </summary>
        private bool EnableStartupWin8(StartupRegistry startup, out String returnMessage)
        {
            try
            {
                String disabledTime = null;
                if (IsStartupEnabledWin8(startup.regKey, startup.regValue, out disabledTime))
                {
                    returnMessage = String.Format("{0} is enabled.", startup.regValue);
                }
                else
                {
                    CreateRegistryPathWhenMissingWin8(startup);

                    RegistryValueKind type = RegistryValueKind.Binary;

                    if (RegistryUtilReactive.CreateValue(startup.regKey, startup.regValue, type.ToString(), ENABLED, true, out returnMessage))
                    {
                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("EnableStartupWin8=> {0} succeed.", startup.regValue);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                returnMessage = String.Format("Caught exception {0}", ex.Message);
            }

            if (Logger.IsDebugEnabled)
                Logger.DebugFormat("EnableStartupWin8=> failed. {0}", returnMessage);
            return false;
        }

        /// <summary>
        /// Creates StartupApproved and its Run, Run32 and StartupFolder subkeys under the hive that
        /// holds reg.regKey, each only if it is missing. The parent is created before its three
        /// children so that each CreateKey has an existing key to add to.
        /// </summary>
        private void CreateRegistryPathWhenMissingWin8(StartupRegistry reg)
        {
            try
            {
                String returnMessage = null;

                // reg is a copy of the caller's struct, so any change GetRootKey makes to regKey
                // through ref stays inside this method.
                RegistryKey root = RegistryUtil.GetRootKey(ref reg.regKey);
                String _REGKEY_MICROSOFT_EXPLORER = root.Name + REGKEY_MICROSOFT_EXPLORER;
                String _REGKEY_SUBKEY_STARTUP = _REGKEY_MICROSOFT_EXPLORER + "\\" + REGKEY_SUBKEY_STARTUP;
                String _REGKEY_SUBKEY_RUN32 = _REGKEY_SUBKEY_STARTUP + "\\" + REGKEY_SUBKEY_RUN32;
                String _REGKEY_SUBKEY_RUN = _REGKEY_SUBKEY_STARTUP + "\\" + REGKEY_SUBKEY_RUN;
                String _REGKEY_SUBKEY_STARTUPFOLDER = _REGKEY_SUBKEY_STARTUP + "\\" + REGKEY_SUBKEY_STARTUPFOLDER_WIN8;

                if (!RegistryUtilReactive.KeyExists(_REGKEY_SUBKEY_STARTUP, out returnMessage))
                {
                    Logger.TraceFormat("Registry key: {0} doesn't exists, going to create it.", _REGKEY_SUBKEY_STARTUP);
                    RegistryUtilReactive.CreateKey(_REGKEY_MICROSOFT_EXPLORER, REGKEY_SUBKEY_STARTUP, false, ref returnMessage);
                    Logger.TraceFormat("Registry key: {0} was created with returnMessage: {1}.", _REGKEY_SUBKEY_STARTUP, returnMessage);
                }

                if (!RegistryUtilReactive.KeyExists(_REGKEY_SUBKEY_RUN, out returnMessage))
                {
                    Logger.TraceFormat("Registry key: {0} doesn't exists, going to create it.", _REGKEY_SUBKEY_RUN);
                    RegistryUtilReactive.CreateKey(_REGKEY_SUBKEY_STARTUP, REGKEY_SUBKEY_RUN, false, ref returnMessage);
                    Logger.TraceFormat("Registry key: {0} was created with returnMessage: {1}", _REGKEY_SUBKEY_RUN, returnMessage);
                }

                if (!RegistryUtilReactive.KeyExists(_REGKEY_SUBKEY_RUN32, out returnMessage))
                {
                    Logger.TraceFormat("Registry key: {0} doesn't exists, going to create it.", _REGKEY_SUBKEY_RUN32);
                    RegistryUtilReactive.CreateKey(_REGKEY_SUBKEY_STARTUP , REGKEY_SUBKEY_RUN32, false, ref returnMessage);
                    Logger.TraceFormat("Registry key: {0} was created with returnMessage: {1}", _REGKEY_SUBKEY_RUN32, returnMessage);
                }

                if (!RegistryUtilReactive.KeyExists(_REGKEY_SUBKEY_STARTUPFOLDER, out returnMessage))
                {
                    Logger.TraceFormat("Registry key: {0} doesn't exists, going to create it.", _REGKEY_SUBKEY_STARTUPFOLDER);
                    RegistryUtilReactive.CreateKey(_REGKEY_SUBKEY_STARTUP, REGKEY_SUBKEY_STARTUPFOLDER_WIN8, false, ref returnMessage);
                    Logger.TraceFormat("Registry key: {0} was created with returnMessage: {1}", _REGKEY_SUBKEY_STARTUPFOLDER, returnMessage);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller goes on to write its value and reports any
                // error that CreateValue returns.
                Logger.ErrorFormat("Cannot create registry {0}", ex);
            }
        }
        #endregion

        #region for operation
        /// <summary>
        /// Disables a startup-folder file on older systems. It records the file's details under the
        /// startupfolder key, copies the file to a backup under the Windows folder, and then
        /// deletes the original. A failed value write returns false at once, without the summary
        /// message and log at the end.
        /// </summary>
        private bool DisableStartupFolder(String applicationID, out String returnMessage)
        {
            returnMessage = null;
            // Returns an empty struct when the ID is malformed, the user's startup folder is
            // unknown, or the file is not directly inside that folder; the later steps then fail
            // and report through returnMessage.
            FolderDisabled folder = FindStarupFolderInfo(applicationID);
            
            try
            {
                // The per-file subkey below needs its startupfolder parent, so the parent is
                // created first when missing.
                if (!RegistryUtilReactive.KeyExists(REGKEY_STARTUPFOLDER, out returnMessage))
                {
                    RegistryUtilReactive.CreateKey(REGKEY_MICROSOFT, REGKEY_SUBKEY_STARTUPFOLDER, false, ref returnMessage);
                }

                if (RegistryUtilReactive.CreateKey(folder.regKey, folder.regKeyName, true, ref returnMessage))
                {
                    String regKeyPath = folder.regKey + folder.regKeyName;
                    if (!RegistryUtilReactive.CreateValue(regKeyPath, "item", RegistryValueKind.String.ToString(), folder.item, true, out returnMessage))
                        return false;
                    if (!RegistryUtilReactive.CreateValue(regKeyPath, "command", RegistryValueKind.String.ToString(), folder.command, true, out returnMessage))
                        return false;
                    if (!RegistryUtilReactive.CreateValue(regKeyPath, "backup", RegistryValueKind.String.ToString(), folder.backup, true, out returnMessage))
                        return false;

					// backupExtension is written only on Vista and later, matching the two naming
					// schemes chosen in FindStarupFolderInfo.
					if(Utility.IsVistaAndAbove())
					{
						if (!RegistryUtilReactive.CreateValue(regKeyPath, "backupExtension", RegistryValueKind.String.ToString(), folder.backupExtension, true, out returnMessage))
							return false;
					}

                    if (!RegistryUtilReactive.CreateValue(regKeyPath, "location", RegistryValueKind.String.ToString(), folder.location, true, out returnMessage))
                        return false;
                    if (!RegistryUtilReactive.CreateValue(regKeyPath, "path", RegistryValueKind.String.ToString(), folder.path, true, out returnMessage))
                        return false;

                    // On Vista and later the disable time is stored as separate fields that
                    // GetDisabledTime reads back for the list.
                    if (Utility.IsVistaAndAbove() && !SetDisabledTime(regKeyPath))
                        return false;

                    // The backup folder is the pss folder under Windows; the copy below would fail
                    // if it did not exist.
                    String backupFolder = Path.GetDirectoryName(folder.backup);
                    if (!Directory.Exists(backupFolder))
                    {
                        Directory.CreateDirectory(backupFolder);
                    }
                    // Overwrites an older backup of the same name; if the copy throws, the
                    // metadata key has already been written and the original file stays in place.
                    File.Copy(folder.path, folder.backup, true);

                    // The original is deleted only once the backup file is confirmed, so the
                    // program file is not lost when the copy did not land.
                    if (File.Exists(folder.backup))
                    {
                        File.Delete(folder.path);
                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("DisableStartupFolder=> {0} succeed.", folder.path);
                        return true;
                    }
                    else
                    {
                        returnMessage = String.Format("Create startup backup {0} failed.", folder.backup);
                    }
                }
                else
                {
                    returnMessage = String.Format("Create registry key {0} failed.", folder.regKeyName);
                }

            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;
            }

            // All failure paths that reach here share one message format: "Disable <path> failed.
            // <reason>".
            returnMessage = string.Format("Disable {0} failed. {1}", folder.path, returnMessage);
            if (Logger.IsDebugEnabled)
                Logger.DebugFormat("DisableStartupFolder=> {0}", returnMessage);
            return false;
        }

        /// <summary>
        /// Builds the FolderDisabled record for an ID such as All Users|00|App.lnk: the file in
        /// that user's startup folder, its backup name and location, and the command it runs. Any
        /// exception leaves the fields that were set so far and returns.
        /// </summary>
        private FolderDisabled FindStarupFolderInfo(String applicationID)
        {
            FolderDisabled folder = new FolderDisabled();
            try
            {
                String[] result = applicationID.Split('|');
                if (result.Count() == 3)
                {
                    // GetStartupPath returns null for an unknown SID or a missing folder;
                    // Path.Combine then throws and the catch returns the empty record.
                    String startupFolder = GetStartupPath(result[0]);
                    String filepath = Path.Combine(startupFolder, result[2]);
                    // The name part of the ID must resolve to a file directly inside the startup
                    // folder; names such as ..\x.lnk or a rooted path fail IsFileInFolder and
                    // leave the record empty.
                    if (IsFileInFolder(filepath, startupFolder) && File.Exists(filepath))
                    {
                        folder.regKey = REGKEY_STARTUPFOLDER;
                        // Backslashes become carets so the whole path fits in one registry key
                        // name: C:\ProgramData\...\Startup\App.lnk becomes
                        // C:^ProgramData^...^Startup^App.lnk.
                        folder.regKeyName = filepath.Replace('\\', '^').Replace(Path.DirectorySeparatorChar, '^');
                        // Location and backup extension depend on who owns the folder and the
                        // system version; GetDisabledListByFolder later uses location to decide
                        // whose item it was.
                        if (result[0] == ALLUSERS)
                        {
                            // vista and win7 share same value of All Users startup folder.
                            if (Utility.IsVistaAndAbove())
                            {
                                folder.location = startupFolder;
                                folder.backupExtension = ".CommonStartup";
                            }
                            else
                            {
                                folder.location = "Common Startup";
                                folder.backupExtension = "Common Startup";
                            }
                        }
                        else
                        {
                            folder.location = startupFolder;
                            folder.backupExtension = ".Startup";
                        }

                        folder.path = filepath;
                        folder.item = Path.GetFileNameWithoutExtension(folder.path);

                        // For App.lnk in the All Users folder on Vista or later this gives
                        // <Windows>\pss\App.lnk.CommonStartup; a per-user file gives
                        // App.lnk.Startup, and pre-Vista All Users gives App.lnkCommon Startup.
                        String newFileName = Path.GetFileName(folder.path) + folder.backupExtension;
                        String windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                        folder.backup = Path.Combine(windows, "pss", newFileName);

                        // A shortcut records its target path and arguments as the command; any
                        // other file, or a shortcut that cannot be read, records its own path.
                        String shortcutTarget = null;
                        shortcutTarget = GetShortcutTarget(filepath);
                        if (String.IsNullOrEmpty(shortcutTarget))
                        {
                            folder.command = filepath;
                        }
                        else
                        {
                            folder.command = shortcutTarget;
                        }
                    }
                        
                }
            }
            catch { }

            return folder;
        }

        /// <summary>
        /// Tells whether filepath lies directly in folder. GetFullPath resolves ".." before the
        /// parent directory is compared, ignoring case and trailing separators. With folder C:\S,
        /// C:\S\a.lnk passes, while C:\S\..\a.lnk (parent C:\) and C:\S\sub\a.lnk (parent C:\S\sub)
        /// fail.
        /// </summary>
        private static bool IsFileInFolder(String filepath, String folder)
        {
            String parent = Path.GetDirectoryName(Path.GetFullPath(filepath));
            String expected = Path.GetFullPath(folder);
            return parent != null
                && String.Equals(parent.TrimEnd(Path.DirectorySeparatorChar), expected.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Disables a Run value on older systems. It parks the value's name, data, hive and key
        /// under the startupreg key and then deletes the value from the Run key. Each failed write
        /// returns false at once, before the Run value is touched.
        /// </summary>
        private bool DisableStartupRegistry(String applicationID, out String returnMessage)
        {
            returnMessage = null;
            RegistryDisabled register = FindStartupRegistryInfo(applicationID);

            try
            {
                // The per-value subkey below needs its startupreg parent, so the parent is created
                // first when missing.
                if (!RegistryUtilReactive.KeyExists(REGKEY_STARTUPREG, out returnMessage))
                {
                    RegistryUtilReactive.CreateKey(REGKEY_MICROSOFT, REGKEY_SUBKEY_STARTUPREG, false, ref returnMessage);
                }

                if (RegistryUtilReactive.CreateKey(register.regKey, register.regKeyName, true, ref returnMessage))
                {
                    // update disabled data
                    String regKeyPath = register.regKey + register.regKeyName;
                    if(!RegistryUtilReactive.CreateValue(regKeyPath, "item", RegistryValueKind.String.ToString(), register.item, true, out returnMessage))
                        return false;
                    if (!RegistryUtilReactive.CreateValue(regKeyPath, "command", RegistryValueKind.String.ToString(), register.command, true, out returnMessage))
                        return false;
                    if (!RegistryUtilReactive.CreateValue(regKeyPath, "hkey", RegistryValueKind.String.ToString(), register.hkey, true, out returnMessage))
                        return false;

                    // The key is stored without its leading backslash; EnableStartupRegistry puts
                    // a backslash back when it joins the key to the hive.
                    if (!RegistryUtilReactive.CreateValue(regKeyPath, "key", RegistryValueKind.String.ToString(), register.key.TrimStart('\\'), true, out returnMessage))
                        return false;
                    if (!RegistryUtilReactive.CreateValue(regKeyPath, "inimapping", RegistryValueKind.String.ToString(), "0", true, out returnMessage))
                        return false;

                    if (Utility.IsVistaAndAbove() && !SetDisabledTime(regKeyPath))
                        return false;

                    /*
                     * hkey : HKEY_CURRENT_USER
                     * path : Microsoft/Windows/CurrentVersion/Run
                     * action : delete value
                     */
                    regKeyPath = register.regRoot + register.key;
                    // Deleting the Run value is the last step, so it happens only after all
                    // metadata needed to restore it was written.
                    if (RegistryUtilReactive.DeleteValue(regKeyPath, register.regKeyName, out returnMessage))
                    {
                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("DisableStartupRegistry=> {0} succeed.", register.regKeyName);
                        return true;
                    }
                    else
                    {
                        returnMessage = String.Format("Delete registry key {0} failed.", register.regKeyName);
                    }
                }
                else
                {
                    returnMessage = String.Format("Create registry key {0} failed.", register.regKeyName);
                }
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;
            }

            returnMessage = string.Format("Disable {0} failed. {1}", register.regKeyName, returnMessage);
            if (Logger.IsDebugEnabled)
                Logger.DebugFormat("DisableStartupRegistry=> {0}", returnMessage);
            return false;
        }

        /// <summary>
        /// Maps the ID tag to a startup kind for the pre-Windows 8 dispatch: |00| is Folder, |32|
        /// and |64| are Registry, and anything else, including an ID without exactly three fields,
        /// is None.
        /// </summary>
        private StartupType FindStartupType(String applicationID)
        {
            StartupType type = StartupType.None;
            try
            {
                String[] result = applicationID.Split('|');
                if (result.Count() == 3)
                {
                    if (result[1] == APPLICATIONFOLDER.Trim('|'))
                    {
                        type = StartupType.Folder;
                    }
                    else if (result[1] == APPLICATION32BIT.Trim('|')
                                    || result[1] == APPLICATION64BIT.Trim('|'))
                    {
                        type = StartupType.Registry;
                    }
                }
            }
            catch { }

            return type;
        }

        /// <summary>
        /// Builds the RegistryDisabled record for an ID: value name from the last field, HKLM or
        /// the user's HKEY_USERS root from the first, and the Run key from the tag. The command is
        /// read from the live Run value so it can be parked before deletion.
        /// </summary>
        private RegistryDisabled FindStartupRegistryInfo(String applicationID)
        {
            RegistryDisabled register = new RegistryDisabled();
            try 
            {
                String[] result = applicationID.Split('|');
                if (result.Count() == 3)
                {
                    register.regKeyName = result[2];
                    register.item = result[2];

                    // hkey holds a short label that EnableStartupRegistry maps back: HKLM stays
                    // machine-wide, and HKCU is later resolved to HKEY_USERS plus the user's SID.
                    if (result[0] == ALLUSERS)
                    {
                        register.hkey = "HKLM";
                        register.regRoot = HKLM;
                    }
                    else
                    {
                        register.hkey = "HKCU";
                        register.regRoot = HKU + result[0];
                    }

                    // On a 64-bit OS the tag chooses between the Wow6432Node Run key (|32|) and
                    // the native one (|64|), and another tag leaves key unset; on a 32-bit OS
                    // every tag uses the native Run key.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        if (result[1] == APPLICATION32BIT.Trim('|'))
                        {
                            register.key = REGKEY_RUN_WOW6432;
                            register.regKey = REGKEY_STARTUPREG;
                        }
                        else if (result[1] == APPLICATION64BIT.Trim('|'))
                        {
                            register.key = REGKEY_RUN;
                            register.regKey = REGKEY_STARTUPREG;
                        }
                    }
                    else
                    {
                        register.key = REGKEY_RUN;
                        register.regKey = REGKEY_STARTUPREG;
                    }
                }

                RegistryValueKind type = RegistryValueKind.None;
                object data = null;
                String returnMessage = null;

                String keyPath = register.regRoot + register.key;

                // Only string data is taken as the command; another value kind leaves command
                // null, and that null is then passed to CreateValue.
                if (RegistryUtilReactive.GetValueData(keyPath, register.item, ref type, ref data, ref returnMessage))
                {
                    if (type == RegistryValueKind.String && data != null)
                    {
                        register.command = data.ToString();
                    }
                }
            }
            catch { }

            return register;
        }

        /// <summary>
        /// Stores the current local year, month, day, hour, minute and second as six DWORD values
        /// under regKey, stopping at the first failed write; GetDisabledTime reassembles them.
        /// </summary>
        private bool SetDisabledTime(String regKey)
        {
            String returnMessage = null;

            if (!RegistryUtilReactive.CreateValue(regKey, "YEAR", RegistryValueKind.DWord.ToString(), DateTime.Now.Year.ToString(), true, out returnMessage))
                return false;

            if (!RegistryUtilReactive.CreateValue(regKey, "MONTH", RegistryValueKind.DWord.ToString(), DateTime.Now.Month.ToString(), true, out returnMessage))
                return false;

            if (!RegistryUtilReactive.CreateValue(regKey, "DAY", RegistryValueKind.DWord.ToString(), DateTime.Now.Day.ToString(), true, out returnMessage))
                return false;

            if (!RegistryUtilReactive.CreateValue(regKey, "HOUR", RegistryValueKind.DWord.ToString(), DateTime.Now.Hour.ToString(), true, out returnMessage))
                return false;

            if (!RegistryUtilReactive.CreateValue(regKey, "MINUTE", RegistryValueKind.DWord.ToString(), DateTime.Now.Minute.ToString(), true, out returnMessage))
                return false;

            if (!RegistryUtilReactive.CreateValue(regKey, "SECOND", RegistryValueKind.DWord.ToString(), DateTime.Now.Second.ToString(), true, out returnMessage))
                return false;

            return true;
        }

        /// <summary>
        /// Restores a parked Run value on older systems. It reads item, command, hkey and key from
        /// the startupreg subkey, writes the command back under the original Run key, and then
        /// deletes the parked subkey.
        /// </summary>
        private bool EnableStartupRegistry(StartupRegistry startup, out String returnMessage)
        {
            try
            {
                // Guards against a folder ID being passed here; the dispatcher in EnableStartup
                // normally sends only registry items.
                if (startup.type != StartupType.Registry)
                {

                    returnMessage = String.Format("The startup type {0} is not Registry.", startup.type);
                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("EnableStartupRegistry=> {0}", returnMessage);
                    return false;
                }

                RegistryValueKind type = RegistryValueKind.None;
                object data = null;
                returnMessage = null;

                // REGKEY_STARTUPREG ends in a backslash, so this is the parked subkey, e.g.
                // ...\startupreg\Updater.
                String keyPath = startup.regKey + startup.regValue;

                String item = null;
                String command = null;
                String regRoot = null;

                if (RegistryUtilReactive.GetValueData(keyPath, "item", ref type, ref data, ref returnMessage))
                {
                    if (type == RegistryValueKind.String && data != null)
                    {
                        item = data.ToString();
                    }
                }

                if (RegistryUtilReactive.GetValueData(keyPath, "command", ref type, ref data, ref returnMessage))
                {
                    if (type == RegistryValueKind.String && data != null)
                    {
                        command = data.ToString();
                    }
                }

                // A value of HKLM yields HKEY_LOCAL_MACHINE; any other label yields
                // HKEY_USERS\<sid>, using the SID from the ID or from the caller.
                if (RegistryUtilReactive.GetValueData(keyPath, "hkey", ref type, ref data, ref returnMessage))
                {
                    if (type == RegistryValueKind.String && data != null)
                    {
                        if (data.ToString() == "HKLM")
                        {
                            regRoot = HKLM;
                        }
                        else
                        {
                            regRoot = HKU + startup.userSID;
                        }

                        // Joins the stored key, which was saved without its leading backslash, to
                        // the hive: HKEY_LOCAL_MACHINE + "\" +
                        // SOFTWARE\Microsoft\Windows\CurrentVersion\Run.
                        if (RegistryUtilReactive.GetValueData(keyPath, "key", ref type, ref data, ref returnMessage))
                        {
                            if (type == RegistryValueKind.String && data != null)
                            {
                                regRoot = regRoot + "\\" + data.ToString();
                            }
                        }
                    }
                }

                // All three parts are required; missing metadata means the item cannot be
                // restored, and the generic message below is returned.
                if (!String.IsNullOrEmpty(regRoot)
                    && !String.IsNullOrEmpty(item)
                    && !String.IsNullOrEmpty(command))
                {
                    // The Run value is recreated before the parked subkey is deleted, so the
                    // metadata stays available if the write fails.
                    if (RegistryUtilReactive.CreateValue(regRoot, item, RegistryValueKind.String.ToString(), command, true, out returnMessage))
                    {
                        if (RegistryUtilReactive.DeleteKey(startup.regKey, startup.regValue, ref returnMessage))
                        {
                            if (Logger.IsDebugEnabled)
                                Logger.DebugFormat("EnableStartupRegistry=> {0} succeed.", item);
                            return true;
                        }
                    }
                }


                // Reached when metadata is missing or a registry step failed; the name is repeated
                // in both placeholders.
                returnMessage = String.Format("Cannot enable {0}. Startup item {0} does not exist or it is not disabled.", startup.regValue);

            }
            catch (Exception ex)
            {
                returnMessage = String.Format("Caught exception {0}", ex.Message);
            }

            if (Logger.IsErrorEnabled)
                Logger.ErrorFormat("EnableStartupRegistry=> {0} failed. {1}", startup.regValue, returnMessage);
            return false;
        }

        /// <summary>
        /// Restores a startup-folder file on older systems: it copies the backup back to the
        /// recorded path, deletes the parked subkey and, last, deletes the backup.
        /// </summary>
        private bool EnableStartupFolder(StartupRegistry startup, out String returnMessage)
        {
            try
            {
                if (startup.type != StartupType.Folder)
                {
                    returnMessage = String.Format("The startup type {0} is not Folder.", startup.type);
                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("EnableStartupFolder=> {0}", returnMessage);

                    return false;
                }

                RegistryValueKind type = RegistryValueKind.None;
                object data = null;
                returnMessage = null;

                String keyPath = startup.regKey + startup.regValue;

                String path = null;
                String backup = null;

                if (RegistryUtilReactive.GetValueData(keyPath, "path", ref type, ref data, ref returnMessage))
                {
                    if (type == RegistryValueKind.String && data != null)
                    {
                        path = data.ToString();
                        backup = null;
                        if (RegistryUtilReactive.GetValueData(keyPath, "backup", ref type, ref data, ref returnMessage))
                        {
                            if (type == RegistryValueKind.String && data != null)
                            {
                                backup = data.ToString();
                            }
                        }

                        // A missing backup value leaves backup null; File.Exists(null) is false,
                        // so that case reports that the backup file does not exist.
                        if (File.Exists(backup))
                        {
                            // Overwrites any file that now sits at the original path.
                            File.Copy(backup, path, true);
                            if (File.Exists(path))
                            {
                                // The backup is deleted only after the file is back and the parked
                                // key is gone, so a failure before that leaves the backup for
                                // another attempt.
                                if (RegistryUtilReactive.DeleteKey(startup.regKey, startup.regValue, ref returnMessage))
                                {
                                    File.Delete(backup);
                                    if (Logger.IsDebugEnabled)
                                        Logger.DebugFormat("EnableStartupFolder=> {0} succeed.", path);
                                    return true;
                                }
                            }
                        }
                        else
                        {
                            returnMessage = String.Format("Backup file {0} does not exist.", backup);
                        }
                    }
                    else
                    {
                        returnMessage = String.Format("Path is empty.");
                    }
                }
                else
                {
                    returnMessage = String.Format("Cannot find path in registry key {0}.", keyPath);
                }
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat("Caught exception: {0}", returnMessage);
            }

            if (Logger.IsErrorEnabled)
                Logger.ErrorFormat("EnableStartupFolder=> {0} failed. {1}", startup.regValue, returnMessage);
            return false;
        }

        /// <summary>
        /// Parses an ApplicationID into the key and value name to toggle. It splits on '|' and
        /// needs exactly three fields, so a name that itself contains '|' gives more fields and is
        /// rejected with a debug message. Example: on Windows 8 or later with a 64-bit OS, All
        /// Users|32|Updater gives regKey HKEY_LOCAL_MACHINE\...\StartupApproved\Run32 and regValue
        /// Updater.
        /// </summary>
        private StartupRegistry GetRegistyInfoByID(String applicationID)
        {
            StartupRegistry startup = new StartupRegistry();

            String[] result = applicationID.Split('|');
            if (result.Count() == 3)
            {
                startup.userSID = result[0];
                startup.regValue = result[2];

                // Windows 8 and later: start from the hive, then append the StartupApproved subkey
                // that matches the tag.
                if (Utility.IsWin8AndAbove())
                {
                    if (result[0] == ALLUSERS)
                    {
                        startup.regKey = HKLM;
                    }
                    else
                    {
                        startup.regKey = HKU + result[0];
                    }

                    if (result[1] == APPLICATIONFOLDER.Trim('|'))
                    {
                        startup.type = StartupType.Folder;
                        startup.regKey = startup.regKey + REGKEY_STARTUPAPPROVED_FOLDER;
                    }
                    else if (result[1] == APPLICATION32BIT.Trim('|'))
                    {
                        startup.type = StartupType.Registry;
                        // On a 32-bit OS the |32| tag marks native Run values, so it maps to
                        // StartupApproved\Run, the same key GetListByKey checks for those items.
                        if (Environment.Is64BitOperatingSystem)
                        {
                            startup.regKey = startup.regKey + REGKEY_STARTUPAPPROVED_RUN32;
                        }
                        else
                        {
                            startup.regKey = startup.regKey + REGKEY_STARTUPAPPROVED_RUN;
                        }
                    }
                    else if(result[1] == APPLICATION64BIT.Trim('|'))
                    {
                        startup.type = StartupType.Registry;
                        startup.regKey = startup.regKey + REGKEY_STARTUPAPPROVED_RUN;
                    }
                    else
                    {
                        // Tags such as |--| for XML records cannot be toggled; a null regKey makes
                        // EnableStartup return false.
                        startup.regKey = null;

                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("GetRegistyKeyByID=> Starup {0} is not valid to be enabled/disabled.", applicationID);
                    }
                }
                else
                {
                    // Older systems: the key is the MSConfig parent, and regValue is the subkey
                    // name that the disable step created; |32| and |64| share startupreg, so the
                    // tag written by GetDisabledListByReg does not change the outcome.
                    if (result[1] == APPLICATIONFOLDER.Trim('|'))
                    {
                        startup.type = StartupType.Folder;
                        startup.regKey = REGKEY_STARTUPFOLDER;
                    }
                    else if (result[1] == APPLICATION32BIT.Trim('|')
                                    || result[1] == APPLICATION64BIT.Trim('|'))
                    {
                        startup.type = StartupType.Registry;
                        startup.regKey = REGKEY_STARTUPREG;
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("GetRegistyKeyByID=> Starup {0} is not valid to be enabled/disabled.", applicationID);
                    }
                }

            }
            else
            {
                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat("GetRegistyKeyByID=> Invalid applicationID: {0}", applicationID);
            }

            return startup;
        }
        #endregion

        #region for list
        /// <summary>
        /// Reports one property, isWin8AndAbove, as "True" or "False".
        /// </summary>
        private Property[] GetPropertyList()
        {
            List<Property> propertyList = new List<Property>();
            Property isWin8 = new Property();
            isWin8.PropertyName = "isWin8AndAbove";
            isWin8.PropertyValue = Utility.IsWin8AndAbove().ToString();
            propertyList.Add(isWin8);

            return propertyList.ToArray();
        }

        /// <summary>
        /// Builds the full startup list. It collects All Users items from the Run keys and the
        /// startup folder first, then the same for each user SID. On Windows 8 and later each group
        /// is merged with StartupInfo measurements. Before Windows 8 the parked items from the
        /// MSConfig keys are added at the end. An exception outside the per-user loop stops
        /// collection, keeps what was gathered, and sets returnMessage.
        /// </summary>
        private Object[] GetStartupList(out String returnMessage)
        {
            returnMessage = null;
            List<ReactiveStartup> applications = new List<ReactiveStartup>();
            try
            {
                List<ReactiveStartup> oneUserApps = new List<ReactiveStartup>();
                List<ReactiveStartup> oneUserAppsArray = new List<ReactiveStartup>();

                // FIRST: all user information

                // get all users registry>run
                oneUserAppsArray = GetListByRegistry(ALLUSERS);
                // AddRange copies the item references, so clearing or reusing the source lists
                // afterwards does not affect the lists already filled.
                if (oneUserAppsArray != null && oneUserAppsArray.Count > 0)
                {
                    oneUserApps.AddRange(oneUserAppsArray);
                }

                oneUserAppsArray.Clear();
                // get all users file>startup
                oneUserAppsArray = GetListByFolder(ALLUSERS);
                if (oneUserAppsArray != null && oneUserAppsArray.Count > 0)
                {
                    oneUserApps.AddRange(oneUserAppsArray);
                }

                // only for win8.0
                if (Utility.IsWin8AndAbove())
                {
                    // The XML merge runs on the group's combined list so registry and folder items
                    // can both receive measurements, and unmatched child processes are appended to
                    // this group.
                    AddStartupData(ALLUSERS, ref oneUserApps);
                }
            
                // get all users
                if (oneUserApps != null && oneUserApps.Count > 0)
                {
                    applications.AddRange(oneUserApps);
                }

                // NEXT: USER SECTION.

                // get user SID list
                String[] users = RegistryUtilReactive.GetUserSIDList(ref returnMessage);

                // GetUserSIDList may return null; the per-user section is then skipped and only
                // All Users items remain.
                if (users != null)
                {
                    foreach (String userSID in users)
                    {
                        // A failure for one user, such as a SID that cannot be translated, drops
                        // that user's items and continues with the next.
                        try
                        {
                            // oneUserApps is reused for each user; its earlier contents were
                            // already copied into applications.
                            oneUserApps.Clear();

                            // get one user registry>run
                            oneUserAppsArray = GetListByRegistry(userSID);
                            if (oneUserAppsArray != null && oneUserAppsArray.Count > 0)
                            {
                                oneUserApps.AddRange(oneUserAppsArray);
                            }
                            oneUserAppsArray.Clear();
                            // get one user file>startup
                            oneUserAppsArray = GetListByFolder(userSID);
                            if (oneUserAppsArray != null && oneUserAppsArray.Count > 0)
                            {
                                oneUserApps.AddRange(oneUserAppsArray);
                            }

                            
                            // only for win8.0
                            if (Utility.IsWin8AndAbove())
                            {
                                AddStartupData(userSID, ref oneUserApps);
                            }
                        

                            if (oneUserApps != null && oneUserApps.Count > 0)
                            {
                                applications.AddRange(oneUserApps);
                            }
                        }
                        catch { }
                    }
                }
                // GET DISABLED ITEMS.
                if (!Utility.IsWin8AndAbove())
                {
                    // Only before Windows 8 are disabled items kept in the MSConfig keys; on later
                    // systems disabled items already appear in the scans with Enabled false.
                    oneUserApps.Clear();
                    oneUserApps = GetDisabledListWin7();
                    if (oneUserApps != null && oneUserApps.Count > 0)
                    {
                        applications.AddRange(oneUserApps);
                    }
                }
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;
            }

            
            // The sorted copy exists only for the debug log; the returned array keeps collection
            // order.
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Startup total: {0}", applications.Count);

                List<ReactiveStartup> sortList = (from startup in applications
                                                  orderby startup.Name
                                                  select startup).ToList();

                foreach (ReactiveStartup startup in sortList)
                {
                    Logger.DebugFormat("ApplicationID: {0}", startup.ApplicationID);
                }
            }

            return applications.ToArray();
        }

        /// <summary>
        /// Merges StartupInfo XML records into responseList. A record whose command line matches a
        /// listed item passes its CPU, disk, impact, PID and running state to that item; the rest
        /// are treated as possible child processes and handed to FindChildren.
        /// </summary>
        private void AddStartupData(String userSID, ref List<ReactiveStartup> responseList)
        {
            List<ReactiveStartup> filteredList = new List<ReactiveStartup>();
            ParseStartupInfoXML(userSID, out filteredList);
            List<ReactiveStartup> childrenList = new List<ReactiveStartup>();

            if (filteredList != null && filteredList.Count > 0)
            {
                bool found;

                foreach (ReactiveStartup child in filteredList)
                {
                    found = false;
                    foreach (ReactiveStartup parent in responseList)
                    {
                        // Matching ignores case, surrounding spaces and quotes, so a listed
                        // "C:\App\a.exe" (with quotes) matches an XML C:\App\a.exe; only the first
                        // matching item is updated.
                        String commandLine = parent.CommandLine.Trim().Trim('"');
                        if (String.Compare(commandLine, child.CommandLine.Trim().Trim('"'), true) == 0)
                        {
                            // add imapct data to reponse data.
                            parent.DiskIO = child.DiskIO;
                            parent.CPU = child.CPU;
                            parent.StartupImpact = child.StartupImpact;
                            parent.PID = child.PID;

                            parent.RunningNow = child.RunningNow;

                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        childrenList.Add(child);
                    }
                }
                
                // FIND CHILDREN
                if (childrenList.Count > 0)
                {
                    FindChildren(ref responseList, childrenList);
                }
            } 
        }

        /// <summary>
        /// Appends the XML records that descend from listed items to responseList. A record whose
        /// ParentPID equals an item's PID is taken, and its ParentPID is rewritten to that item's
        /// PID or, when the item has a ParentPID, to that ancestor's. Example: item A has PID 10
        /// and no ParentPID, B has ParentPID 10, C has ParentPID 20 (B's PID): B gets 10, the
        /// recursive pass over B finds C and gives it B's ParentPID, 10.
        /// </summary>
        private bool FindChildren(ref List<ReactiveStartup> responseList, List<ReactiveStartup> childrenList)
        {
            bool found = false;
            List<ReactiveStartup> descendantList = new List<ReactiveStartup>();
            foreach (ReactiveStartup ancestor in responseList)
            {
                foreach (ReactiveStartup child in childrenList)
                {
                    if (ancestor.PID == child.ParentPID)
                    {
                        if (String.IsNullOrEmpty(ancestor.ParentPID))
                        {
                            child.ParentPID = ancestor.PID;
                        }
                        else
                        {
                            child.ParentPID = ancestor.ParentPID;
                        }
                        
                        descendantList.Add(child);
                        found = true;
                    }
                }

                if (found)
                {
                    // Recursion searches the descendants just found for their own children, so
                    // grandchildren are attached to the top-level ancestor as well.
                    found = FindChildren(ref descendantList, childrenList);
                }
            }

            // Descendants are added after the loop, because adding to responseList while the
            // foreach enumerates it would throw.
            if (descendantList.Count > 0)
                responseList.AddRange(descendantList);
            return found;
        }

        /// <summary>
        /// Reads the newest StartupInfo XML for a user and turns each /StartupData/Process element
        /// into an unlisted item with PID, parent PID, CPU, disk use and impact. list is created
        /// first, so a missing folder or file gives an empty list, and an exception midway keeps
        /// the records already added.
        /// </summary>
        private void ParseStartupInfoXML(String userSID, out List<ReactiveStartup> list)
        {
            list = new List<ReactiveStartup>();
            String wdiFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), WDI_DIR);
            
            String xmlFile = null;
            if (Directory.Exists(wdiFolder))
            {
                DirectoryInfo info = new DirectoryInfo(wdiFolder);
                FileInfo file = null;
                // All Users takes the newest .xml file of any name; a user takes the newest file
                // named <sid>_StartupInfo*.xml.
                if (userSID == ALLUSERS)
                {
                    file = info.GetFiles("*" + ".xml")
                                    .OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                }
                else
                {
                    file = info.GetFiles(userSID + "_StartupInfo" + "*" + ".xml")
                                .OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                }
                
                xmlFile = file != null ? file.FullName : null;
            }
            else
            {
                Logger.ErrorFormat("ParseStartupInfoXML => Directory {0} does not exist.", wdiFolder);
                return;
            }

            // xmlFile is null when no file matched; File.Exists(null) is false, so that case is
            // logged and returns the empty list.
            if (!File.Exists(xmlFile))
            {
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat("ParseStartupInfoXML => File {0} does not exist", xmlFile);
                return;
            }

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external entities and DTDs referenced by the file are not
                // fetched while loading.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(File.ReadAllText(xmlFile));

                XmlElement root = xmlDoc.DocumentElement;
                if (root == null)
                {
                    if (Logger.IsErrorEnabled)
                        Logger.ErrorFormat("ParseStartupInfoXML => Null root object. Invalid {0}", xmlFile);
                    return;
                }

                XmlNodeList xmlNodeList = root.SelectNodes("/StartupData/Process");
                if (xmlNodeList == null)
                {
                    if (Logger.IsErrorEnabled)
                        Logger.ErrorFormat("ParseStartupInfoXML => Null node object. Invalid {0}", xmlFile);
                    return;
                }

                foreach (XmlNode xmlNode in xmlNodeList)
                {
                    XmlAttributeCollection attributes = xmlNode.Attributes;
                    if (attributes == null)
                    {
                        if (Logger.IsErrorEnabled)
                            Logger.ErrorFormat("ParseStartupInfoXML => Null attribute object. Invalid {0}", xmlFile);
                        continue;
                    }

                    ReactiveStartup oneApp = new ReactiveStartup();
                    // A missing Name or PID attribute, or a missing child element below, throws
                    // and ends parsing of the remaining processes.
                    oneApp.Name = attributes["Name"].InnerText;
                    oneApp.StartupType = StartupType.None;
                    oneApp.PID = attributes["PID"].InnerText;

                    // get runningNow status
                    oneApp.RunningNow = IsStartupRunning(oneApp.Name);

                    oneApp.UserSID = userSID;

                    if (userSID == ALLUSERS)
                    {
                        oneApp.UserName = ALLUSERS;
                    }
                    else
                    {
                        oneApp.UserName = new SecurityIdentifier(userSID).Translate(typeof(NTAccount)).ToString();
                    }
                    // XML records use the |--| tag, so GetRegistyInfoByID and FindStartupType
                    // reject them for toggling.
                    oneApp.ApplicationID = userSID + APPLICATIONXML + oneApp.PID;

                    XmlNode innerTag = xmlNode.SelectSingleNode("ParentPID");
                    oneApp.ParentPID  = innerTag.InnerText;

                    innerTag = xmlNode.SelectSingleNode("DiskUsage");
                    // A value that does not parse leaves the field unchanged; TryParse resets
                    // number to 0 but the field is not assigned.
                    UInt32 number = 0;
                    if (UInt32.TryParse(innerTag.InnerText, out number))
                    {
                        oneApp.DiskIO = number;
                    }

                    innerTag = xmlNode.SelectSingleNode("CpuUsage");
                    if (UInt32.TryParse(innerTag.InnerText, out number))
                    {
                        oneApp.CPU = number;
                    }

                    innerTag = xmlNode.SelectSingleNode("CommandLine");
                    oneApp.CommandLine = innerTag.InnerText;

                    // Example: DiskIO 500000 and CPU 100000 are below both HIGH values, and DiskIO
                    // reaches DISKIO_MEDIUM (307200), so the impact is Medium; DiskIO 100 and CPU
                    // 200 fall through to Low.
                    if (oneApp.DiskIO >= DISKIO_HIGH || oneApp.CPU >= CPU_HIGH)
                    {
                        oneApp.StartupImpact = StartupImpactType.High;
                    }
                    else if ((oneApp.DiskIO < DISKIO_HIGH && oneApp.DiskIO >= DISKIO_MEDIUM) || (oneApp.CPU < CPU_HIGH && oneApp.CPU >= CPU_MEDIUM))
                    {
                        oneApp.StartupImpact = StartupImpactType.Medium;
                    }
                    else if (oneApp.DiskIO < DISKIO_MEDIUM || oneApp.CPU < CPU_MEDIUM)
                    {
                        oneApp.StartupImpact = StartupImpactType.Low;
                    }
                    else
                    {
                        oneApp.StartupImpact = StartupImpactType.NotMeasured;
                    }

                    // May replace Name with the file's description or product name, after the
                    // ApplicationID was built from the PID.
                    GetFileProperties(ref oneApp);

                    list.Add(oneApp);
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat("{0}", ex);
            }
        }

        /// <summary>
        /// Tells whether a process is running from the given file. It looks up processes by the
        /// file name without extension, then compares each one's main module path with fineName,
        /// ignoring case, so only a full path equal to the module path matches.
        /// </summary>
        private bool IsStartupRunning(String fineName)
        {
            try
            {
                String processName = Path.GetFileNameWithoutExtension(fineName);
                // get the list of processes using the name
                Process[] processes = Process.GetProcessesByName(processName);
                if (processes.Count() > 0)  // if any are running
                {
                    // iterate through them
                    foreach (Process c in processes)
                    {
                        // Each examined Process is disposed at the end of its iteration, including
                        // the one for which true is returned.
                        using (c)
                        {
                            try
                            {
                                ProcessModule module = c.MainModule;
                                if (String.Compare(module.FileName, fineName, true) == 0)
                                {
                                    return true;
                                }
                            }
                            catch { } // its module cannot be read: another bitness, or no access
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reads a StartupApproved value and returns false only when it exists, is binary and its
        /// first byte is 3. A missing key or value, another value kind, another first byte, or any
        /// exception counts as enabled. For a disabled value, disabledTime is the FILETIME at bytes
        /// 4 to 11 in round-trip format.
        /// </summary>
        private bool IsStartupEnabledWin8(String regKey, String keyName, out String disabledTime)
        {
            disabledTime = null;
            try
            {
                String returnMessage = null;

                String[] valueNames = RegistryUtilReactive.GetValueNames(regKey, ref returnMessage);
                if (valueNames != null)
                {
                    foreach (String valueName in valueNames)
                    {
                        if (valueName == keyName)
                        {
                            //  disabled
                            RegistryValueKind type = RegistryValueKind.None;
                            object data = null;

                            if (RegistryUtilReactive.GetValueData(regKey, valueName, ref type, ref data, ref returnMessage))
                            {
                                if (type == RegistryValueKind.Binary && data != null)
                                {
                                    byte[] bytes = (byte[])data;
                                    // type example: 03000000 seemed default being byte 1 and byte 2 
                                    // changed while dragging it from user->all user->user
                                    // only checking byte 0

                                    if (bytes[0] == 3)
                                    {
                                        try
                                        {
                                            // Data shorter than 12 bytes makes this throw; the
                                            // item still counts as disabled, with disabledTime
                                            // left null.
                                            ulong timestamp = BitConverter.ToUInt64(bytes, 4);
                                            DateTime disabled = DateTime.FromFileTime((Int64)timestamp);
                                            disabledTime = disabled.ToString("o");
                                        }
                                        catch { }

                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return true; // no data means it's enabled.
        }

        /// <summary>
        /// Collects the items parked in the MSConfig keys before Windows 8, startup-folder items
        /// first, then Run values.
        /// </summary>
        private List<ReactiveStartup> GetDisabledListWin7()
        {
            List<ReactiveStartup> disabled = new List<ReactiveStartup>();
            List<ReactiveStartup> temp = new List<ReactiveStartup>();

            disabled = GetDisabledListByFolder();
            temp = GetDisabledListByReg();
            if (temp.Count > 0)
            {
                disabled.AddRange(temp);
            }

            return disabled;
        }

        /// <summary>
        /// Lists each subkey of startupreg as a disabled registry item, using its command, its hkey
        /// and, on Vista and later, its stored time. A subkey that throws while being read is
        /// skipped.
        /// </summary>
        private List<ReactiveStartup> GetDisabledListByReg()
        {
            List<ReactiveStartup> responseList = new List<ReactiveStartup>();

            // get sub key first
            String returnMessage = null;
            String[] disabledApplications = RegistryUtilReactive.GetSubKeys(REGKEY_STARTUPREG, ref returnMessage);
            if (disabledApplications != null)
            {
                foreach (String application in disabledApplications)
                {
                    try
                    {
                        ReactiveStartup oneApp = new ReactiveStartup();
                        String appKey = REGKEY_STARTUPREG + application;

                        RegistryValueKind type = RegistryValueKind.None;
                        object data = null;
                        

                        oneApp.Name = application;
                        oneApp.Enabled = false;
                        oneApp.StartupType = StartupType.Registry;

                        if (RegistryUtilReactive.GetValueData(appKey, "command", ref type, ref data, ref returnMessage))
                        {
                            oneApp.CommandLine = data.ToString();
                        }

                        // Only HKLM items get the All Users SID and name; other items keep no SID,
                        // so their ID starts with an empty field that EnableStartup fills from the
                        // caller's SID.
                        if (RegistryUtilReactive.GetValueData(appKey, "hkey", ref type, ref data, ref returnMessage))
                        {
                            if (type == RegistryValueKind.String && data != null && data.ToString() == "HKLM")
                            {
                                oneApp.UserSID = ALLUSERS;
                                oneApp.UserName = ALLUSERS;
                            }
                        }

                        if (Utility.IsVistaAndAbove())
                        {
                            oneApp.DisabledTime = GetDisabledTime(appKey);
                        }

                        GetFileProperties(ref oneApp);

                        // The ID always uses the |32| tag; before Windows 8 both Run tags map to
                        // startupreg, so EnableStartup still finds the parked subkey by name.
                        oneApp.ApplicationID = oneApp.UserSID + APPLICATION32BIT + application;

                        responseList.Add(oneApp);
                    }
                    catch { }
                }
            }
            

            return responseList;
        }

        /// <summary>
        /// Lists each subkey of startupfolder as a disabled folder item, taking its command, time,
        /// name and owner from the stored values. The subkey name, the file path with carets,
        /// becomes the name field of the ID, matching what EnableStartupFolder reads.
        /// </summary>
        private List<ReactiveStartup> GetDisabledListByFolder()
        {
            List<ReactiveStartup> responseList = new List<ReactiveStartup>();
            
            // get sub key first
            String returnMessage = null;
            String[] disabledApplications = RegistryUtilReactive.GetSubKeys(REGKEY_STARTUPFOLDER, ref returnMessage);
            if (disabledApplications != null)
            {
                foreach (String application in disabledApplications)
                {
                    try
                    {
                        ReactiveStartup oneApp = new ReactiveStartup();
                        String appKey = REGKEY_STARTUPFOLDER + application;

                        RegistryValueKind type = RegistryValueKind.None;
                        object data = null;

                        oneApp.Enabled = false;
                        oneApp.StartupType = StartupType.Folder;

                        if (RegistryUtilReactive.GetValueData(appKey, "command", ref type, ref data, ref returnMessage))
                        {
                            oneApp.CommandLine = data.ToString();
                        }

                        if (Utility.IsVistaAndAbove())
                        {
                            oneApp.DisabledTime = GetDisabledTime(appKey);
                        }

                        GetFileProperties(ref oneApp);

                        // Before Vista, or when no file description set a name, the stored item
                        // value (the file name without extension) names the entry.
                        if (!Utility.IsVistaAndAbove() || String.IsNullOrEmpty(oneApp.Name))
                        {
                            if (RegistryUtilReactive.GetValueData(appKey, "item", ref type, ref data, ref returnMessage))
                            {
                                oneApp.Name = data.ToString();
                            }
                        }

                        if (RegistryUtilReactive.GetValueData(appKey, "location", ref type, ref data, ref returnMessage))
                        {
                            if (type == RegistryValueKind.String && data != null)
                            {
                                String instance = data.ToString();
                                bool vistaAndAbove = Utility.IsVistaAndAbove();
                                // The stored location decides the owner: "Common Startup" before
                                // Vista, or a path containing the ProgramData startup folder on
                                // Vista and later, means All Users. Otherwise the first user whose
                                // startup path appears in the location is taken.
                                if ((!vistaAndAbove && instance == "Common Startup") || (vistaAndAbove && instance.Contains(STARTUP_DIR_ALLUSERS)))
                                {
                                    oneApp.UserSID = ALLUSERS;
                                    oneApp.UserName = ALLUSERS;
                                }
                                else
                                {
                                    String[] users = RegistryUtilReactive.GetUserSIDList(ref returnMessage);
                                    if (users.Count() > 0)
                                    {
                                        foreach (String user in users)
                                        {
                                            String userStartup = GetStartupPath(user);
                                            if (!String.IsNullOrEmpty(userStartup) && instance.Contains(userStartup))
                                            {
                                                oneApp.UserSID = user;
                                                oneApp.UserName = new SecurityIdentifier(user).Translate(typeof(NTAccount)).ToString();
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // A location that matches nobody leaves UserSID null, so the ID starts
                        // with an empty field.
                        oneApp.ApplicationID = oneApp.UserSID + APPLICATIONFOLDER + application;

                        responseList.Add(oneApp);
                    }
                    catch { }
                }
            }
            
            return responseList;
        }

        /// <summary>
        /// Rebuilds the disable time from the six DWORD values written by SetDisabledTime and
        /// returns it in round-trip format. A missing or unreadable field stays 0, and a zero year,
        /// month or day makes the DateTime constructor throw, so the method returns null.
        /// </summary>
        private String GetDisabledTime(String regKey)
        {
            try
            {
                RegistryValueKind type = RegistryValueKind.None;
                object data = null;
                String returnMessage = null;

                UInt32 year = 0;
                if (RegistryUtilReactive.GetValueData(regKey, "YEAR", ref type, ref data, ref returnMessage))
                {
                    if (type == RegistryValueKind.DWord && data != null)
                    {
                        UInt32.TryParse(data.ToString(), out year);
                    }
                }

                UInt32 month = 0;
                if (RegistryUtilReactive.GetValueData(regKey, "MONTH", ref type, ref data, ref returnMessage))
                {
                    if (type == RegistryValueKind.DWord && data != null)
                    {
                        UInt32.TryParse(data.ToString(), out month);
                    }
                }

                UInt32 day = 0;
                if (RegistryUtilReactive.GetValueData(regKey, "DAY", ref type, ref data, ref returnMessage))
                {
                    if (type == RegistryValueKind.DWord && data != null)
                    {
                        UInt32.TryParse(data.ToString(), out day);
                    }
                }

                UInt32 hour = 0;
                if (RegistryUtilReactive.GetValueData(regKey, "HOUR", ref type, ref data, ref returnMessage))
                {
                    if (type == RegistryValueKind.DWord && data != null)
                    {
                        UInt32.TryParse(data.ToString(), out hour);
                    }
                }

                UInt32 minute = 0;
                if (RegistryUtilReactive.GetValueData(regKey, "MINUTE", ref type, ref data, ref returnMessage))
                {
                    if (type == RegistryValueKind.DWord && data != null)
                    {
                        UInt32.TryParse(data.ToString(), out minute);
                    }
                }

                UInt32 second = 0;
                if (RegistryUtilReactive.GetValueData(regKey, "SECOND", ref type, ref data, ref returnMessage))
                {
                    if (type == RegistryValueKind.DWord && data != null)
                    {
                        UInt32.TryParse(data.ToString(), out second);
                    }
                }

                DateTime disabled = new DateTime((Int32)year, (Int32)month, (Int32)day,(Int32)hour, (Int32)minute, (Int32)second);
                return disabled.ToString("o");
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Lists one user's Run values, or the machine's for All Users: the native Run key always,
        /// plus the Wow6432Node Run key on a 64-bit OS.
        /// </summary>
        private List<ReactiveStartup> GetListByRegistry(String userSID)
        {
            List<ReactiveStartup> responseList = new List<ReactiveStartup>();
            List<ReactiveStartup> regList = new List<ReactiveStartup>();

            String regRun = null;
            if (userSID == ALLUSERS)
            {
                regRun = HKLM + REGKEY_RUN;
            }
            else
            {
                regRun = HKU + userSID + REGKEY_RUN;
            }

            regList = GetListByKey(regRun, userSID);
            if (regList.Count > 0)
            {
                responseList.AddRange(regList);
            }

            // loop regRun32
            if (Environment.Is64BitOperatingSystem)
            {
                if (userSID == ALLUSERS)
                {
                    regRun = HKLM + REGKEY_RUN_WOW6432;
                }
                else
                {
                    regRun = HKU + userSID + REGKEY_RUN_WOW6432;
                }

                regList.Clear();
                regList = GetListByKey(regRun, userSID);
                if (regList.Count > 0)
                {
                    responseList.AddRange(regList);
                }
            }

            return responseList;
        }

        /// <summary>
        /// Turns every named string value under a Run key into an item for userSID. The value name
        /// gives the item name and ID, the data gives the command line, and on Windows 8 and later
        /// the matching StartupApproved value sets Enabled. A value that throws is logged and
        /// skipped; the default (unnamed) value is ignored.
        /// </summary>
        private List<ReactiveStartup> GetListByKey(String keyPath, String userSID)
        {
            List<ReactiveStartup> responseList = new List<ReactiveStartup>();
            // The tag is |64| only for the native Run key on a 64-bit OS; the Wow6432Node key and
            // any key on a 32-bit OS give |32|, which GetRegistyInfoByID maps back to the same
            // StartupApproved key chosen below.
            String applicationType = APPLICATION32BIT;
            if (Environment.Is64BitOperatingSystem && !keyPath.Contains("Wow6432Node"))
            {
                applicationType = APPLICATION64BIT;
            }

            String returnMessage = null;
            String[] valueNames = RegistryUtilReactive.GetValueNames(keyPath, ref returnMessage);
            if (valueNames != null)
            {
                foreach (String valueName in valueNames)
                {
                    if (!String.IsNullOrEmpty(valueName))
                    {
                        try
                        {
                            RegistryValueKind type = RegistryValueKind.None;
                            object data = null;
                            if (RegistryUtilReactive.GetValueData(keyPath, valueName, ref type, ref data, ref returnMessage))
                            {
                                // Only REG_SZ data is listed; values of other kinds, such as
                                // expandable strings, are skipped.
                                if(type == RegistryValueKind.String && data!=null)
                                {
                                    ReactiveStartup oneApp = new ReactiveStartup();
                                    oneApp.UserSID = userSID;
                                    
                                    oneApp.Name = valueName;
                                    if (userSID == ALLUSERS)
                                    {
                                        oneApp.UserName = userSID;
                                    }
                                    else
                                    {
                                        String name = new SecurityIdentifier(userSID).Translate(typeof(NTAccount)).ToString();
                                        oneApp.UserName = Utility.ConvertUserToPredefinedConstants(name);
                                    }
                                    oneApp.StartupType = StartupType.Registry;
                                    // ID is combined of user + type + valuename. (unique)
                                    oneApp.ApplicationID = userSID + applicationType + valueName;
                                    oneApp.CommandLine = data.ToString();

                                    // Runs after the ApplicationID was built, so a Name replaced
                                    // by the file description does not change the ID.
                                    GetFileProperties(ref oneApp);

                                    if (Utility.IsWin8AndAbove())
                                    {
                                        String regKey = null;
                                        // Items from the Wow6432Node key on a 64-bit OS are
                                        // governed by StartupApproved\Run32, all others by
                                        // StartupApproved\Run.
                                        if (userSID == ALLUSERS)
                                        {
                                            if (Environment.Is64BitOperatingSystem && applicationType == APPLICATION32BIT)
                                            {
                                                regKey = HKLM + REGKEY_STARTUPAPPROVED_RUN32;
                                            }
                                            else
                                            {
                                                regKey = HKLM + REGKEY_STARTUPAPPROVED_RUN;
                                            }
                                        }
                                        else
                                        {
                                            if (Environment.Is64BitOperatingSystem && applicationType == APPLICATION32BIT)
                                            {
                                                regKey = HKU + userSID + REGKEY_STARTUPAPPROVED_RUN32;
                                            }
                                            else
                                            {
                                                regKey = HKU + userSID + REGKEY_STARTUPAPPROVED_RUN;
                                            }

                                        }
                                        //For win8.0 disabled items, RegKey type is binary(3) instead of string.
                                        String disabledTime = null;
                                        oneApp.Enabled = IsStartupEnabledWin8(regKey, valueName, out disabledTime);
                                        // Enabled items without a measurement are shown as
                                        // NotMeasured, and disabled items have NotMeasured turned
                                        // into None; the XML merge may set the impact later.
                                        if (oneApp.Enabled)
                                        {
                                            if (oneApp.StartupImpact == StartupImpactType.None)
                                            {
                                                oneApp.StartupImpact = StartupImpactType.NotMeasured;
                                            }
                                        }
                                        else
                                        {
                                            oneApp.DisabledTime = disabledTime;
                                            if (oneApp.StartupImpact == StartupImpactType.NotMeasured)
                                            {
                                                oneApp.StartupImpact = StartupImpactType.None;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        oneApp.Enabled = true;
                                    }

                                    responseList.Add(oneApp);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Logger.IsDebugEnabled)
                                Logger.DebugFormat("GetListByKey=> {0} caught exception {1}", valueName, ex.Message);
                        }
                    }
                }
            }

            return responseList;
        }

        /// <summary>
        /// Lists the files in one user's startup folder, or the All Users folder, as startup items.
        /// Each gets an ID from the file name, a command line from its shortcut target or its own
        /// path and, on Windows 8 and later, an Enabled flag from the StartupFolder approval key. A
        /// missing folder yields an empty list.
        /// </summary>
        private List<ReactiveStartup> GetListByFolder(String userSID)
        {
            List<ReactiveStartup> responseList = new List<ReactiveStartup>();

            String userStartupPath = GetStartupPath(userSID);
            if (!String.IsNullOrEmpty(userStartupPath))
            {
                // Only files directly in the folder are listed; subfolders are not searched.
                foreach (String appPath in Directory.EnumerateFiles(userStartupPath))
                {
                    try
                    {
                        if (!IsStartupItem(appPath))
                            continue;

                        ReactiveStartup oneApp = new ReactiveStartup();
                        oneApp.Name = Path.GetFileName(appPath);

                        if (userSID == ALLUSERS)
                        {
                            oneApp.UserSID = ALLUSERS;
                            oneApp.UserName = ALLUSERS;
                        }
                        else
                        {
                            oneApp.UserSID = userSID;
                            String userName = new SecurityIdentifier(userSID).Translate(typeof(NTAccount)).ToString();
                            oneApp.UserName = Utility.ConvertUserToPredefinedConstants(userName);
                        }

                        oneApp.StartupType = StartupType.Folder;
                        // Built from the file name with its extension before GetFileProperties can
                        // rename the item, so FindStarupFolderInfo can rebuild the same path from
                        // the ID.
                        oneApp.ApplicationID = userSID + APPLICATIONFOLDER + oneApp.Name;

                        String shortcutTarget = null;
                        shortcutTarget = GetShortcutTarget(appPath);
                        if (String.IsNullOrEmpty(shortcutTarget))
                        {
                            oneApp.CommandLine = appPath;
                        }
                        else
                        {
                            oneApp.CommandLine = shortcutTarget;
                        }
                        
                        if (Utility.IsWin8AndAbove())
                        {
                            String disabledTime = null;
                            // disabled item, RegKey type is binary(3) instead of string.
                            String approvedRoot = (userSID == ALLUSERS) ? HKLM : HKU + userSID;
                            // The approval value is named after the file, e.g. App.lnk under
                            // ...\StartupApproved\StartupFolder of the item's hive.
                            oneApp.Enabled = IsStartupEnabledWin8(approvedRoot + REGKEY_STARTUPAPPROVED_FOLDER, oneApp.Name, out disabledTime);
                            if(oneApp.Enabled)
                            {
                                if (oneApp.StartupImpact == StartupImpactType.None)
                                {
                                    oneApp.StartupImpact = StartupImpactType.NotMeasured;
                                }
                            }
                            else
                            {
                                oneApp.DisabledTime = disabledTime;
                                if (oneApp.StartupImpact == StartupImpactType.NotMeasured)
                                {
                                    oneApp.StartupImpact = StartupImpactType.None;
                                }
                            }
                        }
                        else
                        {
                            oneApp.Enabled = true;
                        }

                        GetFileProperties(ref oneApp);

                        responseList.Add(oneApp);
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("GetListByFolder=> {0} caught exception {1}", appPath, ex.Message);
                    }
                }
            }

            return responseList;
        }
        
        /// <summary>
        /// Fills Name and Publisher from the version resource of the program behind the item. The
        /// file is taken from the command line or, failing that, from the name. On Windows 8 and
        /// later Name becomes FileDescription, on Vista and later ProductName, otherwise the file
        /// name without extension; empty version fields keep the old name.
        /// </summary>
        private void GetFileProperties(ref ReactiveStartup oneApp)
        {
            try
            {
                String filepath = GetPathFromString(oneApp.CommandLine);
                if (!File.Exists(filepath))
                {
                    filepath = GetPathFromString(oneApp.Name);
                }

                if (File.Exists(filepath))
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(filepath);

                    if (Utility.IsWin8AndAbove())
                    {
                        if (!String.IsNullOrEmpty(info.FileDescription))
                        {
                            oneApp.Name = info.FileDescription;
                        }
                    }
                    else if (Utility.IsVistaAndAbove())
                    {
                        if (!String.IsNullOrEmpty(info.ProductName))
                        {
                            oneApp.Name = info.ProductName;
                        }
                    }
                    else
                    {
                        oneApp.Name = Path.GetFileNameWithoutExtension(filepath);
                    }

                    oneApp.Publisher = info.CompanyName;
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts every file except desktop.ini, compared without regard to case.
        /// </summary>
        private bool IsStartupItem(String shortcutFilename)
        {
            try
            {
                String filename = Path.GetFileName(shortcutFilename);
                if (String.Compare(filename, "desktop.ini", true) != 0)
                {
                    return true;
                }
            }
            catch {}
            return false;
        }

        /// <summary>
        /// Resolves a shortcut through the Shell COM object created from its CLSID. A file that is
        /// not a link, or any failure, gives an empty string, which callers treat as "use the file
        /// path itself".
        /// </summary>
        private String GetShortcutTarget(String shortcutFilename)
        {
            try
            {
                String pathOnly = Path.GetDirectoryName(shortcutFilename);
                String filenameOnly = Path.GetFileName(shortcutFilename);

                Type shellApplicationType = Type.GetTypeFromCLSID(new Guid("13709620-C279-11CE-A49E-444553540000"));
                Shell32.Shell shell = (Shell32.Shell)Activator.CreateInstance(shellApplicationType);
                Shell32.Folder folder = shell.NameSpace(pathOnly);
                Shell32.FolderItem folderItem = folder.ParseName(filenameOnly);

                if (folderItem != null && folderItem.IsLink)
                {
                    Shell32.ShellLinkObject link = (Shell32.ShellLinkObject)folderItem.GetLink;
                    // Target and arguments are joined with a space, so a shortcut without
                    // arguments yields the path followed by one space.
                    return link.Path + " " + link.Arguments;
                }
            }
            catch {}

            return String.Empty;
        }

        /// <summary>
        /// Extracts the program path from a command line. It cuts at the last quote, then keeps
        /// what follows the quote before it, then cuts at a '/' after the first character. Example:
        /// "C:\P F\a.exe" /start (with quotes) becomes "C:\P F\a.exe (with its opening quote), then
        /// C:\P F\a.exe. A null input throws inside the try and returns null.
        /// </summary>
        private String GetPathFromString(String pathString)
        {
            String response = null;
            try
            {
                int index = pathString.LastIndexOf('\"');
                if (index > 1)
                {
                    response = pathString.Substring(0, index);
                }
                else
                {
                    response = pathString;
                }

                index = response.LastIndexOf('\"');
                if (index >= 0)
                {
                    response = response.Substring(index + 1);
                }

                // avoid string like: "C:\Program Files\360\360Safe\safemon\360SafeMon.exe" /start
                index = response.IndexOf('/', 1);
                if (index > 1)
                {
                    response = response.Substring(0, index);
                }
            }
            catch { }

            return response;
        }

        /// <summary>
        /// Returns the startup folder for All Users, under the root of the Windows drive, or for a
        /// SID, under the profile path listed in ProfileList. The path is chosen by system version,
        /// and the method returns null when the SID has no profile entry, the folder does not
        /// exist, or anything throws.
        /// </summary>
        private String GetStartupPath(String userSID)
        {
            try
            {
                String startupPath = null;
                if (userSID == ALLUSERS)
                {
                    String windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    if (Utility.IsVistaAndAbove())
                    {
                        startupPath = Path.Combine(Path.GetPathRoot(windows), STARTUP_DIR_ALLUSERS);
                    }
                    else
                    {
                        startupPath = Path.Combine(Path.GetPathRoot(windows), STARTUP_DIR_WIN2K3_ALLUSERS);
                    }
                }
                else
                {
                    object data = null;
                    String returnMessage = null;
                    RegistryValueKind type = RegistryValueKind.None;
                    if (RegistryUtilReactive.GetValueData(REGKEY_PROFILELIST + "\\" + userSID, "ProfileImagePath", ref type, ref data, ref returnMessage)
                        && type != RegistryValueKind.None && data != null)
                    {
                        // ProfileImagePath may contain environment variables; GetFullPath only
                        // normalizes the text, and a path that does not resolve fails the
                        // Directory.Exists check below.
                        startupPath = Path.GetFullPath(data.ToString());
                        if (Utility.IsVistaAndAbove())
                        {
                            startupPath = Path.Combine(startupPath, STARTUP_DIR);
                        }
                        else
                        {
                            startupPath = Path.Combine(startupPath, STARUP_DIR_WIN2K3);
                        }
                    }
                }

                if (Directory.Exists(startupPath))
                {
                    return startupPath;
                }

            }
            catch { }

            return null;
        }
        #endregion
    }
}

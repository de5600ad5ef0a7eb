using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace dradaria.agent.framework.util
{
    public class RegistryUtil
    {
        public class RegValue
        {
            public string valueName { get; set; }
            public RegistryValueKind regValueKind { get; set; }
            public object valueData { get; set; }
        }

        /// <summary>
        /// Splits the hive off a full key path (HKEY_LOCAL_MACHINE\SOFTWARE\..., HKEY_USERS\<SID>\...): returns the
        /// hive's root key (a user's hive opened for writing only when asked), or null for an unknown hive, and
        /// leaves in keyPath the path below it.
        /// </summary>
        public static RegistryKey GetRootKey(ref string keyPath, bool writable = false)
        {
            string path = (keyPath ?? string.Empty).Trim('\\');
            int index = path.IndexOf('\\');
            string hive = index < 0 ? path : path.Substring(0, index);
            keyPath = index < 0 ? string.Empty : path.Substring(index + 1).Trim('\\');
            switch (hive.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                    return Registry.LocalMachine;
                case "HKEY_USERS":
                    if (keyPath.Length == 0)
                    {
                        return Registry.Users;
                    }
                    // below HKEY_USERS each user's hive is HKEY_USERS\<SID> (its Name is the root of the user's paths)
                    index = keyPath.IndexOf('\\');
                    string sid = index < 0 ? keyPath : keyPath.Substring(0, index);
                    keyPath = index < 0 ? string.Empty : keyPath.Substring(index + 1).Trim('\\');
                    return Registry.Users.OpenSubKey(sid, writable);
                case "HKEY_CURRENT_USER":
                    return Registry.CurrentUser;
                case "HKEY_CLASSES_ROOT":
                    return Registry.ClassesRoot;
                case "HKEY_CURRENT_CONFIG":
                    return Registry.CurrentConfig;
                default:
                    return null;
            }
        }
    }

    public static class RegistryUtilReactive
    {
        private static readonly string[] Hives = new string[] { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS", "HKEY_CURRENT_CONFIG" };
        private const string REGKEY_PROFILELIST = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList";

        /// <summary>Opens a key by its full path; null when the hive or the key does not exist.</summary>
        private static RegistryKey OpenKey(string key, bool writable)
        {
            string path = key;
            RegistryKey root = RegistryUtil.GetRootKey(ref path, writable);
            if (root == null || path.Length == 0)
            {
                return root;
            }
            RegistryKey regKey = root.OpenSubKey(path.Replace("\\\\", "\\"), writable);
            CloseKey(root);
            return regKey;
        }

        private static void CloseKey(RegistryKey regKey)
        {
            // the hives' root keys stay open
            if (regKey != null && regKey.Name.IndexOf('\\') > 0)
            {
                regKey.Close();
            }
        }

        private static string NotExist(string key)
        {
            return string.Format("Key {0} does not exist.", key);
        }

        /// <summary>
        /// Opens the key, runs act on it and closes the key (after running close, when given): act returns null
        /// when it is done, or else its message. On a missing key, act's message or an exception, msg takes the
        /// message and the answer is false; otherwise msg is left as it is.
        /// </summary>
        private static bool ActOnKey(string key, bool writable, ref string msg, Func<RegistryKey, string> act, Action close = null)
        {
            RegistryKey regKey = null;
            try
            {
                regKey = OpenKey(key, writable);
                if (regKey == null)
                {
                    msg = NotExist(key);
                    return false;
                }
                string error = act(regKey);
                if (error != null)
                {
                    msg = error;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
            finally
            {
                if (close != null)
                {
                    close();
                }
                CloseKey(regKey);
            }
        }

        public static bool GetValueData(string key, string valueName, ref RegistryValueKind kind, ref object data, ref string msg)
        {
            // a lambda cannot use the ref parameters: it fills these, given back however the call ends
            RegistryValueKind valueKind = kind;
            object valueData = data;
            try
            {
                return ActOnKey(key, false, ref msg, regKey =>
                {
                    valueData = regKey.GetValue(valueName);
                    if (valueData == null)
                    {
                        valueKind = RegistryValueKind.None;
                        return string.Format("Value {0} does not exist in key {1}.", valueName, key);
                    }
                    valueKind = regKey.GetValueKind(valueName);
                    return null;
                });
            }
            finally
            {
                kind = valueKind;
                data = valueData;
            }
        }

        public static string[] GetSubKeys(string key, ref string msg)
        {
            string[] names = null;
            return ActOnKey(key, false, ref msg, regKey =>
            {
                names = regKey.GetSubKeyNames();
                return null;
            }) ? names : null;
        }

        public static string[] GetValueNames(string key, ref string msg)
        {
            string[] names = null;
            return ActOnKey(key, false, ref msg, regKey =>
            {
                names = regKey.GetValueNames();
                return null;
            }) ? names : null;
        }

        /// <summary>The SIDs of the user profiles (ProfileList); an empty list when there are none.</summary>
        public static string[] GetUserSIDList(ref string msg)
        {
            string[] sids = GetSubKeys(REGKEY_PROFILELIST, ref msg);
            if (sids == null)
            {
                return new string[0];
            }
            for (int i = 0; i < sids.Length; i++)
            {
                // SIDs are upper case; Mono's registry keeps key names lower case
                sids[i] = sids[i].ToUpperInvariant();
            }
            return sids;
        }

        public static bool KeyExists(string key, out string msg)
        {
            msg = null;
            return ActOnKey(key, false, ref msg, regKey => null);
        }

        /// <summary>
        /// Creates subKey (one or more levels) under the existing key. An existing subKey is an error unless
        /// openExisting is true.
        /// </summary>
        public static bool CreateKey(string key, string subKey, bool openExisting, ref string msg)
        {
            RegistryKey newKey = null;
            return ActOnKey(key, true, ref msg, regKey =>
            {
                subKey = subKey.Trim('\\');
                if (!openExisting)
                {
                    newKey = regKey.OpenSubKey(subKey);
                    if (newKey != null)
                    {
                        return string.Format("Key {0} already exists in key {1}.", subKey, key);
                    }
                }
                newKey = regKey.CreateSubKey(subKey);
                return null;
            }, () => CloseKey(newKey));
        }

        public static bool DeleteKey(string key, string subKey, ref string msg)
        {
            RegistryKey regKey = null;
            RegistryKey oldKey = null;
            try
            {
                regKey = OpenKey(key, true);
                subKey = subKey.Trim('\\');
                if (regKey != null)
                {
                    oldKey = regKey.OpenSubKey(subKey);
                }
                if (oldKey == null)
                {
                    msg = NotExist(key.TrimEnd('\\') + "\\" + subKey);
                    return false;
                }
                regKey.DeleteSubKeyTree(subKey);
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
            finally
            {
                CloseKey(oldKey);
                CloseKey(regKey);
            }
        }

        private static void CopyTree(RegistryKey source, RegistryKey target)
        {
            foreach (string valueName in source.GetValueNames())
            {
                target.SetValue(valueName, source.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames), source.GetValueKind(valueName));
            }
            foreach (string name in source.GetSubKeyNames())
            {
                using (RegistryKey sourceSub = source.OpenSubKey(name))
                using (RegistryKey targetSub = target.CreateSubKey(name))
                {
                    CopyTree(sourceSub, targetSub);
                }
            }
        }

        /// <summary>Renames the key (a full path) to newName: its tree is copied under newName, then deleted.</summary>
        public static bool RenameRegistryKey(string key, string newName, ref string msg)
        {
            RegistryKey parent = null;
            RegistryKey oldKey = null;
            RegistryKey newKey = null;
            try
            {
                string path = key.TrimEnd('\\');
                int index = path.LastIndexOf('\\');
                string oldName = path.Substring(index + 1);
                newName = newName.Trim('\\');
                parent = index < 0 ? null : OpenKey(path.Substring(0, index), true);
                if (parent != null)
                {
                    oldKey = parent.OpenSubKey(oldName);
                }
                if (oldKey == null)
                {
                    msg = NotExist(key);
                    return false;
                }
                newKey = parent.OpenSubKey(newName);
                if (newKey != null)
                {
                    msg = string.Format("Key {0} already exists.", path.Substring(0, index + 1) + newName);
                    return false;
                }
                newKey = parent.CreateSubKey(newName);
                CopyTree(oldKey, newKey);
                oldKey.Close();
                oldKey = null;
                parent.DeleteSubKeyTree(oldName);
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
            finally
            {
                CloseKey(newKey);
                CloseKey(oldKey);
                CloseKey(parent);
            }
        }

        /// <summary>
        /// The data of a value of the kind from its text: decimal for DWord and QWord, hex digit pairs for
        /// Binary, lines for MultiString; empty text gives the kind's empty data.
        /// </summary>
        private static object ConvertValueData(RegistryValueKind kind, string valueData)
        {
            string text = valueData ?? string.Empty;
            switch (kind)
            {
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    return text;
                case RegistryValueKind.DWord:
                    return text.Length == 0 ? 0 : unchecked((int)UInt32.Parse(text.Trim()));
                case RegistryValueKind.QWord:
                    return text.Length == 0 ? 0L : unchecked((long)UInt64.Parse(text.Trim()));
                case RegistryValueKind.Binary:
                    text = text.Replace(" ", string.Empty);
                    if (text.Length % 2 != 0)
                    {
                        throw new FormatException(string.Format("Binary data {0} is not pairs of hex digits.", valueData));
                    }
                    byte[] bytes = new byte[text.Length / 2];
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
                    }
                    return bytes;
                case RegistryValueKind.MultiString:
                    return text.Length == 0 ? new string[0] : text.Replace("\r\n", "\n").Split('\n');
                default:
                    throw new NotSupportedException(string.Format("Value type {0} is not supported.", kind));
            }
        }

        /// <summary>Creates the value; an existing value is an error unless overwrite is true.</summary>
        public static bool CreateValue(string key, string valueName, string valueKindName, string valueData, bool overwrite, out string msg)
        {
            msg = null;
            RegistryValueKind kind;
            try
            {
                // the kind is parsed before the key is opened
                kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), valueKindName, true);
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
            return ActOnKey(key, true, ref msg, regKey =>
            {
                if (!overwrite && regKey.GetValue(valueName) != null)
                {
                    return string.Format("Value {0} already exists in key {1}.", valueName, key);
                }
                regKey.SetValue(valueName, ConvertValueData(kind, valueData), kind);
                return null;
            });
        }

        /// <summary>Sets the data of an existing value, keeping its kind.</summary>
        public static bool SetValueData(string key, string valueName, string valueData, out string msg)
        {
            msg = null;
            return ActOnKey(key, true, ref msg, regKey =>
            {
                if (regKey.GetValue(valueName) == null)
                {
                    return string.Format("Value {0} does not exist in key {1}.", valueName, key);
                }
                RegistryValueKind kind = regKey.GetValueKind(valueName);
                regKey.SetValue(valueName, ConvertValueData(kind, valueData), kind);
                return null;
            });
        }

        public static bool DeleteValue(string key, string valueName, out string msg)
        {
            msg = null;
            return ActOnKey(key, true, ref msg, regKey =>
            {
                if (regKey.GetValue(valueName) == null)
                {
                    return string.Format("Value {0} does not exist in key {1}.", valueName, key);
                }
                regKey.DeleteValue(valueName);
                return null;
            });
        }

        public static bool RenameValue(string key, string valueName, string newValueName, out string msg)
        {
            msg = null;
            return ActOnKey(key, true, ref msg, regKey =>
            {
                object data = regKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (data == null)
                {
                    return string.Format("Value {0} does not exist in key {1}.", valueName, key);
                }
                if (regKey.GetValue(newValueName) != null)
                {
                    return string.Format("Value {0} already exists in key {1}.", newValueName, key);
                }
                regKey.SetValue(newValueName, data, regKey.GetValueKind(valueName));
                regKey.DeleteValue(valueName);
                return null;
            });
        }

        /// <summary>
        /// Fills keys (path as the caller joins it -> sub-key names) from key down to depth, and values with the
        /// values of key itself (level 0). An empty key or "\" lists the hives that are not excluded.
        /// </summary>
        public static bool GetKeysAndValues(string key, int depth, int level, ref Dictionary<string, string[]> keys, ref List<RegistryUtil.RegValue> values, List<string> excludedHives, AgentLog logger)
        {
            string path = string.IsNullOrEmpty(key) ? "\\" : key;
            string[] subKeys = null;
            if (path == "\\")
            {
                subKeys = Array.FindAll(Hives, hive => !excludedHives.Contains(hive));
            }
            else
            {
                string subPath = path;
                RegistryKey hive = RegistryUtil.GetRootKey(ref subPath);
                if (hive == null || excludedHives.Contains(hive.Name.Split('\\')[0]))
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("GetKeysAndValues=> key {0} is not in a listed hive.", key);
                    }
                    return false;
                }
                CloseKey(hive);
                RegistryKey regKey = null;
                try
                {
                    regKey = OpenKey(path, false);
                    if (regKey == null)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("GetKeysAndValues=> {0}", NotExist(key));
                        }
                        return false;
                    }
                    subKeys = regKey.GetSubKeyNames();
                    if (level == 0)
                    {
                        foreach (string valueName in regKey.GetValueNames())
                        {
                            values.Add(new RegistryUtil.RegValue
                            {
                                valueName = valueName,
                                regValueKind = regKey.GetValueKind(valueName),
                                valueData = regKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames)
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("GetKeysAndValues=> key {0} caught exception: {1}", key, ex.Message);
                    }
                    return false;
                }
                finally
                {
                    CloseKey(regKey);
                }
            }

            keys[path] = subKeys;
            if (level < depth)
            {
                foreach (string subKey in subKeys)
                {
                    GetKeysAndValues(path == "\\" ? subKey : path + "\\" + subKey, depth, level + 1, ref keys, ref values, excludedHives, logger);
                }
            }
            return true;
        }

        #region keys in use: the handle table
        private const int SystemHandleInformation = 16;
        private const int ObjectNameInformation = 1;
        private const int ObjectTypeInformation = 2;
        private const uint STATUS_INFO_LENGTH_MISMATCH = 0xC0000004;
        private const uint PROCESS_DUP_HANDLE = 0x0040;
        private const uint DUPLICATE_SAME_ACCESS = 0x2;

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_HANDLE_TABLE_ENTRY_INFO
        {
            public ushort UniqueProcessId;
            public ushort CreatorBackTraceIndex;
            public byte ObjectTypeIndex;
            public byte HandleAttributes;
            public ushort HandleValue;
            public IntPtr Object;
            public uint GrantedAccess;
        }

        [DllImport("ntdll.dll")]
        private static extern uint NtQuerySystemInformation(int infoClass, IntPtr info, int size, out int returnLength);

        [DllImport("ntdll.dll")]
        private static extern uint NtQueryObject(IntPtr handle, int infoClass, IntPtr info, int size, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr sourceHandle, IntPtr targetProcess, out IntPtr targetHandle, uint access, bool inherit, uint options);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>The UNICODE_STRING at the head of an NtQueryObject answer (type or name).</summary>
        private static string QueryObjectString(IntPtr handle, int infoClass)
        {
            int length;
            IntPtr buffer = Marshal.AllocHGlobal(0x1000);
            try
            {
                if (NtQueryObject(handle, infoClass, buffer, 0x1000, out length) != 0)
                {
                    return null;
                }
                int byteLength = Marshal.ReadInt16(buffer);
                IntPtr text = Marshal.ReadIntPtr(buffer, IntPtr.Size);
                return text == IntPtr.Zero ? null : Marshal.PtrToStringUni(text, byteLength / 2);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>Registry keys that processes hold open: key path -> (process id -> process name).</summary>
        public static Dictionary<string, Dictionary<int, string>> GetRegistryInUse(out string msg, AgentLog logger)
        {
            msg = null;
            Dictionary<string, Dictionary<int, string>> inUse = new Dictionary<string, Dictionary<int, string>>();
            Dictionary<int, IntPtr> processes = new Dictionary<int, IntPtr>();
            int size = 0x100000;
            IntPtr table = IntPtr.Zero;
            try
            {
                int length;
                uint status;
                while (true)
                {
                    table = Marshal.AllocHGlobal(size);
                    status = NtQuerySystemInformation(SystemHandleInformation, table, size, out length);
                    if (status != STATUS_INFO_LENGTH_MISMATCH)
                    {
                        break;
                    }
                    Marshal.FreeHGlobal(table);
                    table = IntPtr.Zero;
                    size *= 2;
                }
                if (status != 0)
                {
                    msg = string.Format("NtQuerySystemInformation failed with status 0x{0:X8}.", status);
                    return inUse;
                }

                long count = Marshal.ReadIntPtr(table).ToInt64() & 0xFFFFFFFF;
                int entrySize = Marshal.SizeOf(typeof(SYSTEM_HANDLE_TABLE_ENTRY_INFO));
                for (long i = 0; i < count; i++)
                {
                    SYSTEM_HANDLE_TABLE_ENTRY_INFO entry = (SYSTEM_HANDLE_TABLE_ENTRY_INFO)Marshal.PtrToStructure(
                        new IntPtr(table.ToInt64() + IntPtr.Size + i * entrySize), typeof(SYSTEM_HANDLE_TABLE_ENTRY_INFO));
                    int pid = entry.UniqueProcessId;
                    IntPtr process;
                    if (!processes.TryGetValue(pid, out process))
                    {
                        process = OpenProcess(PROCESS_DUP_HANDLE, false, pid);
                        processes[pid] = process;
                    }
                    IntPtr handle;
                    if (process == IntPtr.Zero || !DuplicateHandle(process, new IntPtr(entry.HandleValue), GetCurrentProcess(), out handle, 0, false, DUPLICATE_SAME_ACCESS))
                    {
                        continue;
                    }
                    try
                    {
                        // only the name of a Key is asked: the name of some other objects (pipes) can hang
                        string name = QueryObjectString(handle, ObjectTypeInformation) == "Key" ? QueryObjectString(handle, ObjectNameInformation) : null;
                        if (name == null || !name.StartsWith("\\REGISTRY\\", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        name = name.Substring("\\REGISTRY\\".Length);
                        if (name.StartsWith("MACHINE", StringComparison.OrdinalIgnoreCase))
                        {
                            name = "HKEY_LOCAL_MACHINE" + name.Substring("MACHINE".Length);
                        }
                        else if (name.StartsWith("USER", StringComparison.OrdinalIgnoreCase))
                        {
                            name = "HKEY_USERS" + name.Substring("USER".Length);
                        }
                        Dictionary<int, string> holders;
                        if (!inUse.TryGetValue(name, out holders))
                        {
                            holders = new Dictionary<int, string>();
                            inUse[name] = holders;
                        }
                        if (!holders.ContainsKey(pid))
                        {
                            string processName = string.Empty;
                            try
                            {
                                processName = Process.GetProcessById(pid).ProcessName;
                            }
                            catch { }
                            holders[pid] = processName;
                        }
                    }
                    finally
                    {
                        CloseHandle(handle);
                    }
                }
            }
            catch (Exception ex)
            {
                msg = string.Format("Cannot read the handle table: {0}", ex.Message);
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("GetRegistryInUse=> {0}", msg);
                }
            }
            finally
            {
                if (table != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(table);
                }
                foreach (IntPtr process in processes.Values)
                {
                    if (process != IntPtr.Zero)
                    {
                        CloseHandle(process);
                    }
                }
            }
            return inUse;
        }
        #endregion

        /// <summary>
        /// The user profiles (ProfileList): SID -> account name, from SecurityIdentifier.Translate, or else the
        /// profile folder's name.
        /// </summary>
        public static Dictionary<string, string> GetUserNameDictionary(ref string msg, AgentLog logger)
        {
            Dictionary<string, string> users = new Dictionary<string, string>();
            foreach (string sid in GetUserSIDList(ref msg))
            {
                string name = null;
                try
                {
                    name = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).ToString();
                }
                catch (Exception ex)
                {
                    RegistryValueKind kind = RegistryValueKind.None;
                    object data = null;
                    string profileMessage = null;
                    if (GetValueData(REGKEY_PROFILELIST + "\\" + sid, "ProfileImagePath", ref kind, ref data, ref profileMessage))
                    {
                        string profilePath = data.ToString().TrimEnd('\\');
                        name = profilePath.Substring(profilePath.LastIndexOf('\\') + 1);
                    }
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("GetUserNameDictionary=> SID {0} not translated ({1}), profile name {2}", sid, ex.Message, name);
                    }
                }
                if (!string.IsNullOrEmpty(name))
                {
                    users[sid] = name;
                }
            }
            return users;
        }
    }
}

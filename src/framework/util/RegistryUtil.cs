using System;
using System.Collections.Generic;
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

        public static RegistryKey GetRootKey(ref string keyPath) { throw new NotImplementedException("issue 3"); }
    }

    public static class RegistryUtilReactive
    {
        public static bool GetValueData(string key, string valueName, ref RegistryValueKind kind, ref object data, ref string msg) { throw new NotImplementedException("issue 3"); }
        public static string[] GetSubKeys(string key, ref string msg) { throw new NotImplementedException("issue 3"); }
        public static string[] GetValueNames(string key, ref string msg) { throw new NotImplementedException("issue 3"); }
        public static string[] GetUserSIDList(ref string msg) { throw new NotImplementedException("issue 3"); }
        public static bool KeyExists(string key, out string msg) { throw new NotImplementedException("issue 3"); }
        public static bool CreateKey(string key, string subKey, bool b, ref string msg) { throw new NotImplementedException("issue 3"); }
        public static bool DeleteKey(string key, string subKey, ref string msg) { throw new NotImplementedException("issue 3"); }
        public static bool RenameRegistryKey(string key, string subKey, ref string msg) { throw new NotImplementedException("issue 3"); }
        public static bool CreateValue(string key, string valueName, string valueKindName, string valueData, bool b, out string msg) { throw new NotImplementedException("issue 3"); }
        public static bool SetValueData(string key, string valueName, string valueData, out string msg) { throw new NotImplementedException("issue 3"); }
        public static bool DeleteValue(string key, string valueName, out string msg) { throw new NotImplementedException("issue 3"); }
        public static bool RenameValue(string key, string valueName, string newValueName, out string msg) { throw new NotImplementedException("issue 3"); }
        public static bool GetKeysAndValues(string key, int depth, int level, ref Dictionary<string, string[]> keys, ref List<RegistryUtil.RegValue> values, List<string> excludedHives, AgentLog logger) { throw new NotImplementedException("issue 3"); }
        public static Dictionary<string, Dictionary<int, string>> GetRegistryInUse(out string msg, AgentLog logger) { throw new NotImplementedException("issue 3"); }
        public static Dictionary<string, string> GetUserNameDictionary(ref string msg, AgentLog logger) { throw new NotImplementedException("issue 3"); }
    }
}

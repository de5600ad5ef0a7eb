using System;
using System.Collections.Generic;

using log4net;
using Microsoft.Win32;
using dradaria.agent.framework.util;
using dradaria.agent.framework;

namespace dradaria.agent.ReactiveManagement
{
    public class ReactiveRegistryController : IReactiveToolController
    {
        private string[] strExludedHives = new string[] { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_CURRENT_CONFIG" };
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(RegistryControllerAction)));

        private string regKeyPath;
        public string RegKeyPath { get { return regKeyPath; } set { regKeyPath = value; } }

        private string regKeyDepth = "1";
        public string RegKeyDepth { get { return regKeyDepth; } set { regKeyDepth = value; } }

        public object GetResponseData(out string returnMessage)
        {
            returnMessage = null;                       
            try
            {
                ResponseData responseData = new ResponseData();
                List<object> dataList = new List<object>();

                if (regKeyPath != null)
                {
                    object registryKey = GetRegistryKey(regKeyPath, regKeyDepth, out returnMessage);
                    dataList.Add(registryKey);
                }

                responseData.Data = dataList.ToArray();

                return responseData;
            }
            catch (Exception ex)
            {                
                returnMessage = ex.Message;
                return null;
            }
        }       

        private string stringConvert(object _wmiObj)
        {
            if (_wmiObj != null)
            {
                return _wmiObj.ToString();
            }
            return string.Empty;
        }

        public object GetRegistryKey(string keyPath, string depthStr, out string returnMessage)
        {           
            returnMessage = null;
            List<RegistryUtil.RegValue> valueList = new List<RegistryUtil.RegValue>();
            Dictionary<string, string[]> keyDictionary = new Dictionary<string, string[]>();
            RegistryKeys regKey = null;
            int depth = 2;
            try
            {
                depth = int.Parse(depthStr);
            }
            catch {}

            List<string> exludedHives = new List<string>(strExludedHives);
 
            if (RegistryUtilReactive.GetKeysAndValues(keyPath, depth, 0, ref keyDictionary, ref valueList, exludedHives, Logger))
            {
                if (!FillRegistryKeysOjects(keyPath, null, depth, 0, keyDictionary, valueList, ref regKey))
                {
                    returnMessage = "Request failed";                    
                }
            }
            else
            {
                returnMessage = string.Format("Key {0} does not exist or cannot be read.", keyPath);
            }
            return regKey;
        }

        public bool FillRegistryKeysOjects(string path, string pathRelative, int depth, int relativeLevel, 
            Dictionary<string, string[]> keyDictionary, List<RegistryUtil.RegValue> valueList, ref RegistryKeys registryKey)
        {
            bool status = true;
            registryKey = new RegistryKeys();
            string _path = path;
            if (string.IsNullOrEmpty(path))
            {
                _path = "\\";
            }
            if (string.IsNullOrEmpty(pathRelative))
            {
                pathRelative = _path;                
            }
            registryKey.KeyName = pathRelative;
            registryKey.Expandable = false;
            registryKey.SubKeys = null;
            registryKey.KeyValueList = null;

            try
            {
                if (relativeLevel == 0 && valueList != null && valueList.Count > 0)
                {
                    registryKey.KeyValueList = new KeyValue[valueList.Count];
                    int k = -1;
                    foreach (RegistryUtil.RegValue value in valueList)
                    {
                        k++;
                        registryKey.KeyValueList[k] = new KeyValue();
                        registryKey.KeyValueList[k].ValueName = value.valueName;
                        registryKey.KeyValueList[k].ValueType = value.regValueKind;
                        registryKey.KeyValueList[k].ValueData = null;

                        switch (value.regValueKind)
                        {
                            case RegistryValueKind.String:
                            case RegistryValueKind.ExpandString:
                                if (value.valueData == null)
                                {
                                    continue;
                                }
                                registryKey.KeyValueList[k].ValueData = value.valueData.ToString();
                                break;
                            case RegistryValueKind.DWord:
                                if (value.valueData == null)
                                {
                                    continue;
                                }
                                string dword = string.Format("{0:x}", value.valueData);                                
                                UInt32 output = Convert.ToUInt32(dword, 16);   
                                registryKey.KeyValueList[k].ValueData = output.ToString();
                                break;
                            case RegistryValueKind.QWord:
                                if (value.valueData == null)
                                {
                                    continue;
                                }
                                string qword = string.Format("{0:x}", value.valueData);
                                UInt64 output64 = Convert.ToUInt64(qword, 16);
                                registryKey.KeyValueList[k].ValueData = output64.ToString();
                                break;
                            case RegistryValueKind.Binary:
                                foreach (byte byteValue in (byte[])value.valueData)
                                {
                                    registryKey.KeyValueList[k].ValueData += string.Format("{0:X2}", byteValue);
                                }
                                break;
                            case RegistryValueKind.MultiString:
                                int j = 0;
                                foreach (string str in (string[])value.valueData)
                                {
                                    registryKey.KeyValueList[k].ValueData += str + '\n';
                                    j++;
                                }
                                if (!string.IsNullOrEmpty(registryKey.KeyValueList[k].ValueData))
                                {
                                    registryKey.KeyValueList[k].ValueData = registryKey.KeyValueList[k].ValueData.TrimEnd('\n');
                                }
                                break;
                            default:
                                continue;                               
                        }
                    }
                }

                //Sub Key
                string[] subKeys = null;
                if (keyDictionary.ContainsKey(_path))
                {
                    subKeys = keyDictionary[_path];
                }

                if (subKeys != null && subKeys.Length > 0)
                {
                    registryKey.Expandable = true;
                    int i = 0;

                    if (_path == "\\")
                    {
                        _path = "";
                    }
                    else
                    {
                        _path = _path + "\\";
                    }

                    if (relativeLevel < depth)
                    {
                        registryKey.SubKeys = new RegistryKeys[subKeys.Length];
                        foreach (string subkey in subKeys)
                        {
                            status = FillRegistryKeysOjects(_path + subkey, subkey, depth, relativeLevel + 1, keyDictionary, null, ref registryKey.SubKeys[i]);
                            i++;

                            if (!status)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                status = false;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("RegistryControllerAction.FillRegistryKeysOjects caught exception: {0}, regKey {1}", ex.Message, path);
                }
            }
             
            return status;
        }

        public object GetKeyInUse(out string returnMessage)
        {
            try
            {
                Dictionary<string, Dictionary<int, string>> inuseKey = RegistryUtilReactive.GetRegistryInUse(out returnMessage, Logger);
                List<RegistryInUseKeys> keysInUseList = new List<RegistryInUseKeys>();
                foreach (KeyValuePair<string, Dictionary<int, string>> keyInUse in inuseKey)
                {
                    RegistryInUseKeys inuseKeys = new RegistryInUseKeys();
                    inuseKeys.RegistryKeyPath = keyInUse.Key;
                    Dictionary<int, string> processID2Name = keyInUse.Value;
                    List<RegProcess> processes = new List<RegProcess>();
                    foreach (KeyValuePair<int, string> item in processID2Name)
                    {
                        RegProcess process = new RegProcess();
                        process.ProcessId = item.Key.ToString();
                        process.ProcessName = item.Value;
                        processes.Add(process);
                    }
                    inuseKeys.RegProcess = processes.ToArray();
                    keysInUseList.Add(inuseKeys);                    
                }

                RegistryList registryList = new RegistryList { RegistryInUseKeys = keysInUseList.ToArray(), Property = null };
                return registryList;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;
                return null;
            }
            
        }
                
    }
}

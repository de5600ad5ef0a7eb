using System;

using log4net;
using Microsoft.Win32;
using System.Management;
using dradaria.agent.framework.util;
using dradaria.agent.framework;

namespace dradaria.agent.ReactiveManagement
{
    public class RegistryControllerAction : BaseReactiveFeature
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(RegistryControllerAction)));
        private ReactiveRegistryController _ReactiveRegistryController = new ReactiveRegistryController();

        public RegistryControllerAction(ReactiveActionParameters _ReactiveActionParameters)
            : base(_ReactiveActionParameters)
        {
            _ReactiveRegistryController.RegKeyPath = GetActionParameterValue(RegistryActionParameter.Key.ToString());
            _ReactiveRegistryController.RegKeyDepth = GetActionParameterValue(RegistryActionParameter.Depth.ToString());
            _ReactiveController = _ReactiveRegistryController;
        }

        public override Result ExecuteAction(string target, out object targetData)
        {
            bool status = true;
            string returnMessage = null;
            targetData = null;
            FeatureAction featureAction = GetFeatureAction();
            try
            {
                switch (featureAction)
                {
                    case FeatureAction.GetKey:                        
                        string subKey = target;
                        string depth = GetActionParameterValue(RegistryActionParameter.Depth.ToString());
                        targetData = _ReactiveRegistryController.GetRegistryKey(subKey, depth, out returnMessage);
                        if (returnMessage != null)
                        {
                            status = false;
                        }
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Action GetKey {0} finished with status {1}, message {2}", subKey, status.ToString(), returnMessage);
                        }
                        break;
                    case FeatureAction.NewKey:                        
                        status = NewKey(target, out returnMessage);
                        break;
                    case FeatureAction.DeleteKey:
                        status = DeleteKey(target, out returnMessage);
                        break;
                    case FeatureAction.RenameKey:                        
                        status = RenameKey(target, out returnMessage);
                        break;
                    case FeatureAction.NewValue:                       
                        status = NewValue(target, out returnMessage);
                        break;
                    case FeatureAction.SetValueData:
                        status = SetValueData(target, out returnMessage);
                        break;
                    case FeatureAction.DeleteValue:                        
                        status = DeleteValue(target, out returnMessage);
                        break;
                    case FeatureAction.RenameValue:
                        status = RenameValue(target, out returnMessage);
                        break;
                    case FeatureAction.SetPermission:
                        break;
                    case FeatureAction.InUseData:
                        targetData = _ReactiveRegistryController.GetKeyInUse(out returnMessage);
                        status = returnMessage == null;
                        break;
                    default:
                        status = false;
                        returnMessage = string.Format("Registry action {0} is invalid.", featureAction.ToString());
                        if (Logger.IsWarnEnabled)
                        {
                            Logger.WarnFormat("ExecuteAction=> failed with status {0}, message {1}", status.ToString(), returnMessage);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                status = false;
                returnMessage = string.Format("Caught exception: {0}", ex.Message);
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ExecuteAction=> RegistryAction {0}, {1}", featureAction.ToString(), returnMessage);
                }
            }

            Result taskResult = new Result();
            taskResult.Target = target;
            if (status)
            {
                taskResult.Status = ResponseStatus.Completed.ToString();
            }
            else
            {
                taskResult.Status = ResponseStatus.Failed.ToString();
            }
            taskResult.StatusDetail = returnMessage;
            return taskResult;
        }

        private bool NewKey(string target, out string returnMessage)
        {
            returnMessage = null;
            bool status = false;
            string key = GetActionParameterValue(RegistryActionParameter.Key.ToString());
            string subkey = target;
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(subkey))
            {
                returnMessage = string.Format("Action {0}, one of the parameters is empty: Key {1}, SubKey {2}.", Enum.GetName(typeof(FeatureAction), FeatureAction.NewKey), key, subkey);
            }
            else
            {
                status = RegistryUtilReactive.CreateKey(key, subkey, false, ref returnMessage);
            }

            if (Logger.IsDebugEnabled)
            {
                string message = null;
                if (status)
                {
                    message = string.Format("Key {1}, SubKey {2}.", Enum.GetName(typeof(FeatureAction), FeatureAction.NewKey), key, subkey);
                }
                else
                {
                    message = returnMessage;
                }
                Logger.DebugFormat("NewKey=> finished with status {0}, {1}", status.ToString(), message);
            }

            return status;
        }

        private bool DeleteKey(string target, out string returnMessage)
        {
            returnMessage = null;
            bool status = false;
            string key = GetActionParameterValue(RegistryActionParameter.Key.ToString());
            string subkey = target;
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(subkey))
            {
                returnMessage = string.Format("Action {0}, one of the parameters is empty: Key {1}, SubKey {2}.", 
                    Enum.GetName(typeof(FeatureAction), FeatureAction.DeleteKey), key, subkey);
            }
            else
            {
                status = RegistryUtilReactive.DeleteKey(key, subkey, ref returnMessage);
            }

            if (Logger.IsDebugEnabled)
            {
                string message = null;
                if (status)
                {
                    message = string.Format("Key {1}, SubKey {2}.", Enum.GetName(typeof(FeatureAction), FeatureAction.DeleteKey), key, subkey);
                }
                else
                {
                    message = returnMessage;
                }
                Logger.DebugFormat("DeleteKey=> finished with status {0}, {1}", status.ToString(), message);
            }

            return status;
        }

        private bool RenameKey(string target, out string returnMessage)
        {
            returnMessage = null;
            bool status = false;
            string key = GetActionParameterValue(RegistryActionParameter.Key.ToString());
            string subkey = target;
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(subkey))
            {
                returnMessage = string.Format("Action {0}, one of the parameters is empty: Key {1}, SubKey {2}.",
                    Enum.GetName(typeof(FeatureAction), FeatureAction.RenameKey), key, subkey);
            }
            else
            {
                status = RegistryUtilReactive.RenameRegistryKey(key, subkey, ref returnMessage);
            }
            if (Logger.IsDebugEnabled)
            {
                string message = null;
                if (status)
                {
                    message = string.Format("Key {1}, SubKey {2}.", Enum.GetName(typeof(FeatureAction), FeatureAction.RenameKey), key, subkey);
                }
                else
                {
                    message = returnMessage;
                }
                Logger.DebugFormat("RenameKey=> finished with status {0}, {1}", status.ToString(), message);
            }

            return status;
        }

        private bool NewValue(string target, out string returnMessage)
        {
            bool status = false;
            string key = GetActionParameterValue(RegistryActionParameter.Key.ToString());
            string valueName = target;
            string valueType = GetActionParameterValue(RegistryActionParameter.ValueType.ToString());
            string valueData = GetActionParameterValue(RegistryActionParameter.ValueData.ToString());
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(valueName) || string.IsNullOrEmpty(valueType))
            {
                returnMessage = string.Format("Action {0}, one of the parameters is empty: Key {1}, ValueName {2}, ValueType {3}, ValueData {4}.",
                    Enum.GetName(typeof(FeatureAction), FeatureAction.NewValue), key, valueName, valueType, valueData);
            }
            else if (!Utility.IsVistaAndAbove() && string.Compare(valueType, RegistryValueKind.QWord.ToString(), true) == 0)
            {
                returnMessage = string.Format("Action {0} value type {1} is not supported on this device.",
                    Enum.GetName(typeof(FeatureAction), FeatureAction.NewValue), valueType);
            }
            else
            {
                status = RegistryUtilReactive.CreateValue(key, valueName, valueType, valueData, false, out returnMessage);
            }

            if (Logger.IsDebugEnabled)
            {
                string message = null;
                if (status)
                {
                    message = string.Format("Key {1}, ValueName {2}, ValueType {3}, ValueData {4}.",
                        Enum.GetName(typeof(FeatureAction), FeatureAction.NewValue), key, valueName, valueType, valueData);
                }
                else
                {
                    message = returnMessage;
                }
                Logger.DebugFormat("NewValue=> finished with status {0}, {1}", status.ToString(), message);
            }

            return status;
        }

        private bool SetValueData(string target, out string returnMessage)
        {
            bool status = false;
            string key = GetActionParameterValue(RegistryActionParameter.Key.ToString());
            string valueName = target;
            string valueData = GetActionParameterValue(RegistryActionParameter.ValueData.ToString());
            if (string.IsNullOrEmpty(key))
            {
                returnMessage = string.Format("Action {0}, one of the parameters is empty: Key {1}, ValueName {2}, ValueData {3}.", 
                    Enum.GetName(typeof(FeatureAction), FeatureAction.SetValueData), key, valueName, valueData);
            }
            else
            {
                status = RegistryUtilReactive.SetValueData(key, valueName, valueData, out returnMessage);
            }

            if (Logger.IsDebugEnabled)
            {
                string message = null;
                if (status)
                {
                    message = string.Format("Key {1}, ValueName {2}, ValueData {3}.",
                                            Enum.GetName(typeof(FeatureAction), FeatureAction.SetValueData), key, valueName, valueData);
                }
                else
                {
                    message = returnMessage;
                }
                Logger.DebugFormat("SetValueData=> finished with status {0}, {1}", status.ToString(), message);
            }

            return status;
        }

        private bool DeleteValue(string target, out string returnMessage)
        {
            bool status = false;
            string key = GetActionParameterValue(RegistryActionParameter.Key.ToString());
            string valueName = target;
            if (string.IsNullOrEmpty(key))
            {
                returnMessage = string.Format("Action DeleteValue, Key parameter is empty.");
            }
            else
            {                
                status = RegistryUtilReactive.DeleteValue(key, valueName, out returnMessage);
                
            }

            if (Logger.IsDebugEnabled)
            {
                string message = null;
                if (status)
                {
                    message = string.Format("Key {0}, ValueName {1}.", key, valueName);
                }
                else
                {
                    message = returnMessage;
                }
                Logger.DebugFormat("DeleteValue=> finished with status {0}, {1}", status.ToString(), message);
            }

            return status;
        }

        private bool RenameValue(string target, out string returnMessage)
        {
            bool status = false;
            string key = GetActionParameterValue(RegistryActionParameter.Key.ToString());
            string valueName = GetActionParameterValue(RegistryActionParameter.ValueName.ToString());
            string newValueName = target;
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(valueName) || string.IsNullOrEmpty(newValueName))
            {
                returnMessage = string.Format("Action {0}, one of the parameters is empty: Key {1}, ValueName {2}, newValueName{3}.",
                    Enum.GetName(typeof(FeatureAction), FeatureAction.RenameValue), key, valueName, newValueName);
            }
            else
            {
                status = RegistryUtilReactive.RenameValue(key, valueName, newValueName, out returnMessage);
            }

            if (Logger.IsDebugEnabled)
            {
                string message = null;
                if (status)
                {
                    message = string.Format("Key {1}, ValueName {2}, newValueName {3}.",
                                            Enum.GetName(typeof(FeatureAction), FeatureAction.RenameValue), key, valueName, newValueName);
                }
                else
                {
                    message = returnMessage;
                }
                Logger.DebugFormat("RenameValue=> finished with status {0}, {1}", status.ToString(), message);
            }
            return status;
        }

    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;

using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using Newtonsoft.Json;

namespace dradaria.agent.ReactiveManagement
{
    class FileSystemAction : BaseReactiveFeature
    {
        private readonly string controllerName = "FileSystemController";
        ReactiveFileSystemController _ReactiveFileSystemController = new ReactiveFileSystemController();
        private readonly string FILETRANSFER = "/FileTransfer/?transferUUID=";
        private readonly string LOGTRANSFER = "/LogRetrieval/?transferUUID=";

        public FileSystemAction(ReactiveActionParameters _ReactiveActionParameters):base(_ReactiveActionParameters)
        {
            _ReactiveFileSystemController.FilePath = GetActionParameterValue(FileSystemActionParameter.path.ToString(), null);
            _ReactiveFileSystemController.PathDepth = GetActionParameterValue(FileSystemActionParameter.depth.ToString(), null);
            _ReactiveFileSystemController.XmlResultFileNameFullPath = xmlResultFileNameFullPath;

            _ReactiveController = _ReactiveFileSystemController;
        }

        #region actions
        //quick response action
        public override Result ExecuteActionQuickResponse(string target)
        {
            return Action(target, false);
        }

        public override Result ExecuteActionQuickResponse(Target target)
        {
            //Copy Action only
            return ActionWithParameter(target, false);
        }
        //normal action
        public override Result ExecuteAction(string target, out object targetData)
        {
            
            targetData = null;

            return Action(target, true);
            
        }

        public override Result ExecuteAction(Target target)
        {
            return ActionWithParameter(target, true);
        }

        public override List<Result> ExecuteAction(List<string> targetList, bool launchAction)
        {
            string returnMessage = null;
            List<Result> returnList = new List<Result>();
            FeatureAction featureAction = GetFeatureAction();
            try
            {
                switch (featureAction)
                {
                    case FeatureAction.Download:
                        returnList = RetrieveFile(targetList, launchAction, out returnMessage);
                        break;
                    case FeatureAction.LogRetrieval:
                        returnList = RetrieveLogs(targetList, launchAction, out returnMessage);
                        break;
                    case FeatureAction.History:
                    case FeatureAction.Unknown:
                    default:
                        returnMessage = string.Format("{0} action {1} is invalid.", controllerName, featureAction.ToString());
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error(returnMessage);
                        }
                        break;
                }

            }
            catch (Exception e)
            {
                returnMessage = e.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("{0} action {1} caught exception: {2}", controllerName, featureAction.ToString(), returnMessage);
                }
            }
            if (returnList.Count == 0 && returnMessage != null && targetList != null)
            {
                returnList = targetList.Select(target => new Result { Target = target, Status = ResponseStatus.Failed.ToString(), StatusDetail = returnMessage }).ToList();
            }

            return returnList;
        }

        #region private action methods
        private Result ActionWithParameter(Target target, bool execute)
        {

            Result returnResult = new Result();
            returnResult.Target = target.TargetId;
            returnResult.Status = ResponseStatus.Failed.ToString();
            returnResult.StatusDetail = null;
            FeatureAction featureAction = GetFeatureAction();
            try
            {
                switch (featureAction)
                {
                    case FeatureAction.Copy:                        
                        returnResult = Copy(target, execute);
                        break;
                    case FeatureAction.Unknown:
                    default:
                        returnResult.StatusDetail= string.Format("{0} action {1} is invalid.", controllerName, featureAction.ToString());
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("ActionWithParameter=> {0}", returnResult.StatusDetail);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                returnResult.StatusDetail = e.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ActionWithParameter=> {0} action {1} caught exception: {2}", controllerName, featureAction.ToString(), returnResult.StatusDetail);
                }
            }

            return returnResult;
        }

        private Result Action(string target, bool execute)
        {
            Result returnResult = null;
            bool isStatusOK = true;
            ResponseStatus responseStatus = ResponseStatus.Completed;
            string returnMessage = null;            
            FeatureAction featureAction = GetFeatureAction();
            try
            {
                switch (featureAction)
                {
                    case FeatureAction.Upload:
                        returnResult = SendFile(target, execute);
                        break;
                    case FeatureAction.DeleteElement:
                        isStatusOK = Delete(target, execute, out returnMessage);
                        break;
                    case FeatureAction.Rename:                        
                        isStatusOK = Rename(target, out returnMessage);
                        break;
                    case FeatureAction.List:
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ExecuteAction: {0}. No need to execute.", featureAction.ToString());
                        }
                        break;
                    case FeatureAction.Unknown:
                    default:
                        isStatusOK = false;
                        returnMessage = string.Format("{0} action {1} is invalid.", controllerName, featureAction.ToString());
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("Action=> {0}", returnMessage);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                isStatusOK = false;
                returnMessage = e.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("Action=> {0} action {1} caught exception: {2}", controllerName, featureAction.ToString(), returnMessage);
                }
            }

            if (returnResult == null)
            {
                returnResult = new Result();
                returnResult.Target = target;
                if (isStatusOK)
                {
                    returnResult.Status = responseStatus.ToString();
                }
                else
                {
                    returnResult.Status = ResponseStatus.Failed.ToString();
                }
                returnResult.StatusDetail = returnMessage;
            }
            return returnResult;
        }

        private Result SendFile(string target, bool execute)
        {
            Result returnResult = new Result();
            returnResult.Target = target;
            returnResult.Status = ResponseStatus.Failed.ToString();            
            string transferUUID = GetActionParameterValue(FileSystemActionParameter.transferUUID.ToString(), null);
            string path = GetActionParameterValue(FileSystemActionParameter.path.ToString(), null);
            string conflictMode = GetActionParameterValue(FileSystemActionParameter.conflictMode.ToString(), null);
            if (string.IsNullOrEmpty(transferUUID) || string.IsNullOrEmpty(path))
            {
                returnResult.StatusDetail = string.Format("MessageUUID {0} or file path {1} is empty.", transferUUID, path);
            }
            else
            {
                string protocal = GetConfigItem.ReadConfigValueFromXML("ServerConfig", "Protocol", Logger);
                string serverIP = GetConfigItem.ReadConfigValueFromXML("ServerConfig", "ServerIP", Logger);
                string port = GetConfigItem.ReadConfigValueFromXML("ServerConfig", "Port", Logger);
                if (string.IsNullOrEmpty(protocal) || string.IsNullOrEmpty(serverIP) || string.IsNullOrEmpty(port))
                {
                    returnResult.StatusDetail = string.Format("Protocol{0}, ServerIP{1} or Port{2} is empty.", protocal, serverIP, port);
                }
                else
                {
                    string uriAddress = protocal + "://" + serverIP + ":" + port + FILETRANSFER + transferUUID;
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("SendFile=> to agent, execute action: {0}. UriAddress: {1}, target: {2}, conflictMode: {3}.", execute.ToString(), uriAddress, target, conflictMode);
                    }
         
                    returnResult = _ReactiveFileSystemController.SendFile(uriAddress, path, target, conflictMode, execute);
                }
            }

            return returnResult;
        }

        private List<Result> RetrieveFile(List<string> targetList, bool execute, out string returnMessage)
        {
            List<Result> returnResult = new List<Result>();
            returnMessage = null;
            string transferUUID = GetActionParameterValue(FileSystemActionParameter.transferUUID.ToString(), null);
            string path = GetActionParameterValue(FileSystemActionParameter.path.ToString(), null);
            if (string.IsNullOrEmpty(transferUUID) || string.IsNullOrEmpty(path) || targetList == null || targetList.Count() == 0 )
            {
                returnMessage = string.Format("MessageUUID {0}, path {1} or target list is empty.", transferUUID, path);
            }
            else
            {
                string protocal = GetConfigItem.ReadConfigValueFromXML("ServerConfig", "Protocol", Logger);
                string serverIP = GetConfigItem.ReadConfigValueFromXML("ServerConfig", "ServerIP", Logger);
                string port = GetConfigItem.ReadConfigValueFromXML("ServerConfig", "Port", Logger);
                if (string.IsNullOrEmpty(protocal) || string.IsNullOrEmpty(serverIP) || string.IsNullOrEmpty(port))
                {
                    returnMessage = string.Format("Protocol{0}, ServerIP{1} or Port{2} is empty.", protocal, serverIP, port);
                }
                else
                {
                    string uriAddress = protocal + "://" + serverIP + ":" + port + FILETRANSFER + transferUUID;
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("RetrieveFile=> from agent, execute action: {0}.", execute.ToString());
                    }
                    returnResult = _ReactiveFileSystemController.Retrieve(uriAddress, path, targetList, execute, out returnMessage);
                }
            }
            if (Logger.IsDebugEnabled)
            {
                if (execute)
                {
                    Logger.DebugFormat("RetrieveFile=> at {0}. {1}", path, returnMessage);
                }
                else
                {
                    Logger.DebugFormat("Pre-RetrieveFile=> at {0}. {1}", path, returnMessage);
                }
            }
            return returnResult;
        }

        private List<Result> RetrieveLogs(List<string> targetList, bool execute, out string returnMessage)
        {
            List<Result> returnResult = new List<Result>();
            try
            {
                returnMessage = null;
                string transferUUID = GetActionParameterValue(FileSystemActionParameter.transferUUID.ToString(), null);
                if (string.IsNullOrEmpty(transferUUID) || targetList == null)
                {
                    returnMessage = string.Format("MessageUUID {0} or target is empty.", transferUUID);
                }
                else
                {
                    string protocal = GetConfigItem.ReadConfigValueFromXML("ServerConfig", "Protocol", Logger);
                    string serverIP = GetConfigItem.ReadConfigValueFromXML("ServerConfig", "ServerIP", Logger);
                    string port = GetConfigItem.ReadConfigValueFromXML("ServerConfig", "Port", Logger);
                    if (string.IsNullOrEmpty(protocal) || string.IsNullOrEmpty(serverIP) || string.IsNullOrEmpty(port))
                    {
                        returnMessage = string.Format("Protocol{0}, ServerIP{1} or Port{2} is empty.", protocal, serverIP, port);
                    }
                    else
                    {
                        string uriAddress = protocal + "://" + serverIP + ":" + port + LOGTRANSFER + transferUUID;
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RetrieveLogs=> from agent, execute action: {0}.", execute.ToString());
                        }
                        returnResult = _ReactiveFileSystemController.RetrieveLogs(uriAddress, "", targetList, execute, out returnMessage);
                    }
                }
            }
            catch (Exception e)
            {
                returnMessage = "RetrieveLogs caught Exception: " + e.Message;
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug(returnMessage);
                }
                FileSubmit.submit_error("log", returnMessage);
            }
            return returnResult;
        }

        #region private action command
        private bool Delete(string target, bool execute, out string returnMessage)
        {
            returnMessage = null;
            bool isStatusOK = false;
            string path = GetActionParameterValue(FileSystemActionParameter.path.ToString(), null);
            if( string.IsNullOrEmpty(path)){
                returnMessage = string.Format("Parameter path {0} is empty.", path);
            }else{
                string deletePath = Path.Combine(path, target);
                isStatusOK = _ReactiveFileSystemController.Delete(deletePath, execute, out returnMessage);
            }

            if (Logger.IsDebugEnabled)
            {
                if (execute)
                {
                    Logger.DebugFormat("Delete=> {0} at {1} finished with status {2}. {3}", target, path, isStatusOK.ToString(), returnMessage);
                }
                else
                {
                    Logger.DebugFormat("Pre-Delete=> {0} at {1} finished with status {2}. {3}", target, path, isStatusOK.ToString(), returnMessage);
                }
            }
            return isStatusOK;
        }
        private Result Copy(Target target, bool execute)
        {
            Result returnResult = new Result();
            returnResult.Status = ResponseStatus.Failed.ToString();
            returnResult.Target = target.TargetId;
            string path = GetActionParameterValue(FileSystemActionParameter.path.ToString(), null);
            string sourcePath = GetActionParameterValue(FileSystemActionParameter.sourcePath.ToString(), null);
            string conflictMode = GetActionParameterValue(FileSystemActionParameter.conflictMode.ToString(), target);
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(sourcePath) ||
                string.IsNullOrEmpty(conflictMode) || string.IsNullOrEmpty(target.TargetId) )
            {

                returnResult.StatusDetail = string.Format("Parameter path {0}, sourcePath {1}, conflictMode {2} or targetId {3} is empty", path, sourcePath, conflictMode, target.TargetId);
            }
            else
            {
                returnResult = _ReactiveFileSystemController.Copy(sourcePath, path, target.TargetId, conflictMode, execute);
            }

            if (Logger.IsDebugEnabled)
            {
                if (execute)
                {
                    Logger.DebugFormat("Copy=> {0} from {1} to {2} finished with status {3}. {4}",  target.TargetId, sourcePath, path, returnResult.Status.ToString(), returnResult.StatusDetail);
                }
                else
                {
                    Logger.DebugFormat("Pre-Copy=> {0} from {1} to {2} finished with status {3}. {4}", target.TargetId, sourcePath, path, returnResult.Status.ToString(), returnResult.StatusDetail);
                }
            }

            return returnResult;
        }

        private bool Rename(string target, out string returnMessage)
        {
            returnMessage = null;
            bool isStatusOK = false;
            string path = GetActionParameterValue(FileSystemActionParameter.path.ToString(), null);
            string sourcePath = GetActionParameterValue(FileSystemActionParameter.sourcePath.ToString(), null);
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(sourcePath) )
            {
                returnMessage = string.Format("Parameter path {0} is empty.", path);
            }
            else
            {
                string sourceItem = Path.Combine(path, sourcePath);
                string destinationItem = Path.Combine(path, target);
                isStatusOK = _ReactiveFileSystemController.Rename( sourceItem, destinationItem, out returnMessage);                
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Rename=> {0} to {1} at {2} finished with status {3}. {4}", sourcePath, target, path, isStatusOK.ToString(), returnMessage);
            }
            return isStatusOK;
        }
        #endregion
        #endregion
        #endregion

        #region static constants
        private static readonly AgentLog Logger = new AgentLog(
            LogManager.GetLogger(typeof(FileSystemAction)),null, null);
        #endregion
    }
}

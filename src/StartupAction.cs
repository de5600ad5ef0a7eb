using System;

using log4net;
using dradaria.agent.framework.util;
using dradaria.agent.framework;

namespace dradaria.agent.ReactiveManagement
{
    class StartupAction : BaseReactiveFeature
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(StartupAction)));
        private readonly string controllerName = "StartupController";

        private ReactiveStartupController _reactiveController = new ReactiveStartupController();


        public StartupAction(ReactiveActionParameters _ReactiveActionParameters)
            : base(_ReactiveActionParameters)
        {
            _ReactiveController = _reactiveController;
        }

        public override Result ExecuteAction(string target, out object targetData)
        {
            Result taskResult = new Result();
            bool status = true;
            string returnMessage = null;
            targetData = null;
            FeatureAction featureAction = GetFeatureAction();
            try
            {
                switch (featureAction)
                {
                    case FeatureAction.EnableStartup:                        
                        status = EnableStartup(target, out returnMessage);
                        break;
                    case FeatureAction.DisableStartup:
                        status = _reactiveController.DisableStartup(target, out returnMessage);
                        break;
                    case FeatureAction.List:
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ExecuteAction: {0}. No need to execute.", featureAction.ToString());
                        }
                        break;
                    default:
                        status = false;
                        returnMessage = string.Format("{0} action {1} is invalid.", controllerName, featureAction.ToString());
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error(returnMessage);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                status = false;
                returnMessage = ex.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("{0} action {1} caught exception: {2}", controllerName, featureAction.ToString(), returnMessage);
                }
            }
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

        private bool EnableStartup(string target, out string returnMessage)
        {
            returnMessage = null;
            string userSID = GetActionParameterValue(StartupActionParameter.UserSID.ToString());
            return _reactiveController.EnableStartup(userSID, target, out returnMessage);
        }

    }
}

/*
 * Runs one application action against a target and reports it as a Result. Uninstall goes to the
 * application controller, and its return value and message become the status and detail. List does
 * no work here and reports Completed with no detail. Any other action, or an exception, gives
 * Failed.
 */
using System;
using System.Collections.Generic;

using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    class ApplicationAction : BaseReactiveFeature
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ApplicationAction)));

        private readonly string controllerName = "ApplicationController";
        private ReactiveApplicationController _ReactiveApplicationController = new ReactiveApplicationController();

        public ApplicationAction(ReactiveActionParameters _ReactiveActionParameters) :
            base(_ReactiveActionParameters)
        {
            // Shares the controller with the base feature, so the same instance that builds the
            // application list also carries out uninstalls.
            _ReactiveController = _ReactiveApplicationController;
        }

        public override Result ExecuteAction(string target, out object targetData)
        {
            Result opResult = new Result();
            bool opSucceeded = true;
            string returnMessage = null;
            targetData = null;
            FeatureAction action= GetFeatureAction();

            try
            {
                switch(action)
                {
                    case FeatureAction.Uninstall:
                        // target is the registry key path of the application, the same string the
                        // controller's listing gives as ApplicationID.
                        opSucceeded = _ReactiveApplicationController.UninstallApplication(target, out returnMessage);
                        break;
                    case FeatureAction.List:
                        Logger.DebugFormat("ExecuteAction: {0}. No need to execute.", action.ToString());
                        break;

                    case FeatureAction.Unknown:
                    default:
                        opSucceeded = false;
                        returnMessage = string.Format("{0} action {1} is invalid.", controllerName, action.ToString());
                        Logger.Error(returnMessage);
                        break;
                }
            }
            catch (Exception ex)
            {
                opSucceeded = false;
                returnMessage = ex.Message;
                // action was read before the try, so it can still be logged when the controller
                // call throws.
                Logger.ErrorFormat("{0} action {1} caught exception: {2}", controllerName, action.ToString(), returnMessage);
            }

            opResult.Target = target;

            if (opSucceeded)
            {
                opResult.Status = ResponseStatus.Completed.ToString();
            }
            else
            {
                opResult.Status = ResponseStatus.Failed.ToString();
            }

            opResult.StatusDetail = returnMessage;

            return opResult;
        }
    }
}

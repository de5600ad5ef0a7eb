/*
 * Carries out one reactive service action, chosen by GetFeatureAction, on the service the caller
 * names, and reports the outcome as a Result. Start, stop, restart, pause and resume call
 * ServiceUtil directly with a timeout in minutes. Startup mode and logon account changes are
 * delegated to a ReactiveServiceController that the constructor also assigns to the inherited
 * _ReactiveController. Success is judged by re-reading the service status afterwards, not by the
 * call returning. Exceptions inside the action switch are caught, so a Completed or Failed Result
 * is returned, with StatusDetail explaining failures.
 */
using dradaria.agent.framework;
using System;
using System.ServiceProcess;
using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    /// <summary>
    /// Summary description for ServiceControllerAction. Just to controller service.
    /// </summary>
    public class ServiceControllerAction : BaseReactiveFeature
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ServiceControllerAction)));
        /// <summary>
        /// Used both as the inherited _ReactiveController and directly for SetStartupMode and
        /// SetLogOnAs.
        /// </summary>
        private ReactiveServiceController _ReactiveServiceController = new ReactiveServiceController();
        public ServiceControllerAction(ReactiveActionParameters _ReactiveActionParameters)
            : base(_ReactiveActionParameters)
        {
            _ReactiveController = _ReactiveServiceController;
        }

        /// <summary>
        /// A null or empty serviceName returns Failed with a fixed message, without reading the
        /// action. targetData is always null from this method.
        /// </summary>
        public override Result ExecuteAction(string serviceName, out object targetData)
        {
            Result result = new Result();
            bool bSuccess = false;
            string statusDetail = null;
            targetData = null;

            if (string.IsNullOrEmpty(serviceName))
            {
                statusDetail = "ProcessServiceAction: serviceName is empty.";
            }
            else
            {
                FeatureAction serviceAction = GetFeatureAction();

                string actionParameter = null;
                string accountDetail = null;
                try
                {
                    // Every state-changing action uses 3 minutes when the TimeOut parameter is
                    // absent; a value of "5" gives new TimeSpan(0, 5, 0). A non-numeric value
                    // makes int.Parse throw, and the catch reports the error together with that
                    // value.
                    int minutes = 3;
                    switch (serviceAction)
                    {
                        case FeatureAction.Stop:
                            // Stop the service
                            actionParameter = GetActionParameterValue(ServiceActionParameter.TimeOut.ToString(),null);
                            if (null != actionParameter)
                            {
                                minutes = int.Parse(actionParameter);
                            }
                            ServiceUtil.StopService(serviceName, true, new TimeSpan(0, minutes, 0));
                            // The status is re-read after the wait; a service still in StopPending
                            // leaves bSuccess false with a null statusDetail.
                            if (ServiceUtil.GetServiceStatus(serviceName) == ServiceControllerStatus.Stopped)
                            {
                                bSuccess = true;
                            }
                            break;
                        case FeatureAction.Start:
                            // Start the service
                            actionParameter = GetActionParameterValue(ServiceActionParameter.TimeOut.ToString(),null);
                            if (null != actionParameter)
                            {
                                minutes = int.Parse(actionParameter);
                            }
                            ServiceUtil.StartService(serviceName, true, new TimeSpan(0, minutes, 0));
                            if (ServiceUtil.GetServiceStatus(serviceName) == ServiceControllerStatus.Running)
                            {
                                bSuccess = true;
                            }
                            break;
                        case FeatureAction.Restart:
                            // Stop the service
                            actionParameter = GetActionParameterValue(ServiceActionParameter.TimeOut.ToString(),null);
                            if (null != actionParameter)
                            {
                                minutes = int.Parse(actionParameter);
                            }
                            // Each phase gets the full timeout, so a restart can take up to twice
                            // the minutes, and the start runs only if the stop reached Stopped.
                            ServiceUtil.StopService(serviceName, true, new TimeSpan(0, minutes, 0));
                            if (ServiceUtil.GetServiceStatus(serviceName) == ServiceControllerStatus.Stopped)
                            {
                                // Start the service
                                ServiceUtil.StartService(serviceName, true, new TimeSpan(0, minutes, 0));

                                if (ServiceUtil.GetServiceStatus(serviceName) == ServiceControllerStatus.Running)
                                {
                                    bSuccess = true;
                                }
                            }
                            break;
                        case FeatureAction.Pause:
                            // Pause the service
                            actionParameter = GetActionParameterValue(ServiceActionParameter.TimeOut.ToString(),null);
                            if (null != actionParameter)
                            {
                                minutes = int.Parse(actionParameter);
                            }
                            // A service that cannot pause fails with an explanatory detail instead
                            // of a pause being attempted.
                            if (ServiceUtil.CanPauseAndResume(serviceName))
                            {
                                ServiceUtil.PauseService(serviceName, true, new TimeSpan(0, minutes, 0));
                                if (ServiceUtil.GetServiceStatus(serviceName) == ServiceControllerStatus.Paused)
                                {
                                    bSuccess = true;
                                }
                            }
                            else
                            {
                                statusDetail = "Service AcceptPause is False.";
                            }
                            break;
                        case FeatureAction.Resume:
                            // Resume the service
                            actionParameter = GetActionParameterValue(ServiceActionParameter.TimeOut.ToString(),null);
                            if (null != actionParameter)
                            {
                                minutes = int.Parse(actionParameter);
                            }
                            // Resume uses the same capability check, hence the shared AcceptPause
                            // message.
                            if (ServiceUtil.CanPauseAndResume(serviceName))
                            {
                                ServiceUtil.ResumeService(serviceName, true, new TimeSpan(0, minutes, 0));
                                if (ServiceUtil.GetServiceStatus(serviceName) == ServiceControllerStatus.Running)
                                {
                                    bSuccess = true;
                                }
                            }
                            else
                            {
                                statusDetail = "Service AcceptPause is False.";
                            }
                            break;
                        case FeatureAction.SetStartupMode:
                            actionParameter = GetActionParameterValue(ServiceActionParameter.StartupMode.ToString(),null);
                            // statusDetail comes from the controller: null on success, a "not
                            // supported" note when delayed start was requested before Vista, or an
                            // exception message. A missing StartupMode parameter makes
                            // SetStartupMode throw, which ends in the catch below with an empty
                            // parameter value.
                            if (_ReactiveServiceController.SetStartupMode(serviceName, actionParameter, out statusDetail))
                            {
                                bSuccess = true;
                            }
                            break;
                        case FeatureAction.SetLogOnAs:
                            // accountDetail comes from a different parameter for each LogOnType:
                            // AllowInteract for LocalSystem, none for LocalService and
                            // NetworkService, and AccountDetail for any other account name.
                            actionParameter = GetActionParameterValue(ServiceActionParameter.LogOnType.ToString(),null);
                            if (actionParameter == "LocalSystem")
                            {
                                accountDetail = GetActionParameterValue(ServiceActionParameter.AllowInteract.ToString(),null);
                            }
                            else if (actionParameter == "LocalService" || actionParameter == "NetworkService")
                            {
                                accountDetail = null;
                            }
                            else
                            {
                                accountDetail = GetActionParameterValue(ServiceActionParameter.AccountDetail.ToString(),null);
                            }

                            if (_ReactiveServiceController.SetCredential(serviceName, actionParameter, accountDetail, out statusDetail))
                            {
                                bSuccess = true;
                            }

                            break;

                        // List changes nothing and always completes.
                        case FeatureAction.List:
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("ProcessServiceAction: Service action is {0}. No need to process.", serviceAction.ToString());
                            }
                            bSuccess = true;
                            break;
                        // Any other action value is reported as invalid by name and logged.
                        default:
                            bSuccess = false;
                            statusDetail = string.Format("Service action {0} is invalid.", serviceAction.ToString());
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.ErrorFormat("ProcessServiceAction: {0}", statusDetail);
                            }
                            break;
                    }

                }
                catch (Exception ex)
                {
                    bSuccess = false;
                    // For a TimeOut of "abc", the detail is int.Parse's message followed by "
                    // Service parameter value: abc". actionParameter holds the last parameter read
                    // before the failure.
                    statusDetail = string.Format("{0} Service parameter value: {1}", ex.Message, actionParameter); 
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("ProcessServiceAction {0} caught exception: {1}", serviceAction.ToString(), statusDetail);
                    }
                }
            }

            // Target is set for every outcome, including an empty name, and Status carries the
            // ResponseStatus name as a string.
            result.Target = serviceName;
            if (bSuccess)
            {
                // Completed
                result.Status = ResponseStatus.Completed.ToString();
            }
            else
            {
                // Failed
                result.Status = ResponseStatus.Failed.ToString();
            }
            result.StatusDetail = statusDetail;

            return result;
        }
    }
}

using System;
using System.Diagnostics;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    /// <summary>
    /// ProcessController: List, Start (the target is a command line), Stop and SetPriority (the target is a process id).
    /// </summary>
    public class ProcessControllerAction : BaseReactiveFeature
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ProcessControllerAction)));
        private ReactiveProcessController _ReactiveProcessController = new ReactiveProcessController();

        public ProcessControllerAction(ReactiveActionParameters reactiveActionParameters)
            : base(reactiveActionParameters)
        {
            _ReactiveController = _ReactiveProcessController;
        }

        public override Result ExecuteAction(string target, out object targetData)
        {
            Result result = new Result();
            bool bSuccess = false;
            string statusDetail = null;
            targetData = null;
            FeatureAction processAction = GetFeatureAction();

            try
            {
                switch (processAction)
                {
                    case FeatureAction.Start:
                        bSuccess = _ReactiveProcessController.StartProcess(target,
                            GetActionParameterValue(ProcessActionParameter.AccountName.ToString(), null),
                            GetActionParameterValue(ProcessActionParameter.AccountDetail.ToString(), null), out statusDetail);
                        break;
                    case FeatureAction.Stop:
                        bSuccess = _ReactiveProcessController.StopProcess(int.Parse(target), out statusDetail);
                        break;
                    case FeatureAction.SetPriority:
                        ProcessPriorityClass priority = (ProcessPriorityClass)Enum.Parse(typeof(ProcessPriorityClass),
                            GetActionParameterValue(ProcessActionParameter.Priority.ToString(), null), true);
                        bSuccess = _ReactiveProcessController.SetPriority(int.Parse(target), priority, out statusDetail);
                        break;
                    case FeatureAction.List:
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ProcessAction: Process action is {0}. No need to process.", processAction.ToString());
                        }
                        bSuccess = true;
                        break;
                    default:
                        statusDetail = string.Format("Process action {0} is invalid.", processAction.ToString());
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("ProcessAction: {0}", statusDetail);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                bSuccess = false;
                statusDetail = ex.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessAction {0} on {1} caught exception: {2}", processAction.ToString(), target, statusDetail);
                }
            }

            result.Target = target;
            result.Status = bSuccess ? ResponseStatus.Completed.ToString() : ResponseStatus.Failed.ToString();
            result.StatusDetail = statusDetail;
            return result;
        }
    }
}

using System;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    /// <summary>
    /// CommandPrompt: each target is a command line run by the command interpreter within the timeout parameter
    /// (seconds); its output and exit code are the target's data in the extended response.
    /// </summary>
    public class CommandPromptControllerAction : BaseReactiveFeature
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(CommandPromptControllerAction)));
        private const int DefaultTimeoutSecs = 60;
        private ReactiveCommandPromptController _ReactiveCommandPromptController = new ReactiveCommandPromptController();

        public CommandPromptControllerAction(ReactiveActionParameters reactiveActionParameters)
            : base(reactiveActionParameters)
        {
            _ReactiveController = _ReactiveCommandPromptController;
        }

        public override Result ExecuteAction(string commandLine, out object targetData)
        {
            Result result = new Result();
            bool bSuccess = false;
            string statusDetail = null;
            CommandOutput commandOutput = new CommandOutput();
            commandOutput.Command = commandLine;
            targetData = commandOutput;

            string timeoutParameter = GetActionParameterValue(CommandPromptActionParameter.timeout.ToString(), null);
            try
            {
                int timeoutSecs = string.IsNullOrEmpty(timeoutParameter) ? DefaultTimeoutSecs : int.Parse(timeoutParameter);
                bSuccess = _ReactiveCommandPromptController.RunCommand(commandLine, timeoutSecs, commandOutput, out statusDetail);
            }
            catch (Exception ex)
            {
                bSuccess = false;
                statusDetail = string.Format("{0} Timeout parameter value: {1}", ex.Message, timeoutParameter);
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("CommandPrompt {0} caught exception: {1}", commandLine, statusDetail);
                }
            }

            result.Target = commandLine;
            result.Status = bSuccess ? ResponseStatus.Completed.ToString() : ResponseStatus.Failed.ToString();
            result.StatusDetail = statusDetail;
            return result;
        }
    }
}

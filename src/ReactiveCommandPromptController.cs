using System;
using System.Diagnostics;
using System.Threading.Tasks;
using dradaria.agent.framework;
using Newtonsoft.Json;

namespace dradaria.agent.ReactiveManagement
{
    public class CommandOutput
    {
        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("output")]
        public string Output { get; set; }

        [JsonProperty("exitCode")]
        public int? ExitCode { get; set; }
    }

    public class ReactiveCommandPromptController : IReactiveToolController
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(CommandPromptControllerAction)));
        private const int OutputWaitMs = 5000;

        /// <summary>
        /// Runs "cmd.exe /c commandLine"; fills the output (standard output, then standard error) and exit code.
        /// A command still running after timeoutSecs is stopped, and the result is false.
        /// </summary>
        public bool RunCommand(string commandLine, int timeoutSecs, CommandOutput commandOutput, out string returnMessage)
        {
            returnMessage = null;
            ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", "/c " + commandLine);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            using (Process process = Process.Start(startInfo))
            {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                bool exited = process.WaitForExit(timeoutSecs * 1000);
                if (!exited)
                {
                    StopProcessTree(process.Id);
                    process.WaitForExit(OutputWaitMs);
                    returnMessage = string.Format("The command did not finish within {0} seconds and was stopped.", timeoutSecs);
                }
                else
                {
                    commandOutput.ExitCode = process.ExitCode;
                }

                // a process the command left running may hold the output open
                Task.WaitAll(new Task[] { output, error }, OutputWaitMs);
                commandOutput.Output = (output.IsCompleted ? output.Result : string.Empty) + (error.IsCompleted ? error.Result : string.Empty);
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("RunCommand: {0}, exit code {1}, {2}", commandLine, commandOutput.ExitCode, returnMessage);
            }
            return returnMessage == null;
        }

        /// <summary>
        /// Stops the process and the processes it started (cmd.exe runs the command as its child).
        /// </summary>
        private static void StopProcessTree(int processId)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("taskkill.exe", string.Format("/PID {0} /T /F", processId));
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            using (Process taskkill = Process.Start(startInfo))
            {
                taskkill.WaitForExit();
            }
        }

        public object GetResponseData(out string returnMessage)
        {
            returnMessage = null;
            return null;
        }
    }
}

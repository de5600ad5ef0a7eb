using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using dradaria.agent.framework;
using Newtonsoft.Json;

namespace dradaria.agent.ReactiveManagement
{
    public class ReactiveProcess
    {
        [JsonProperty("processName")]
        public string ProcessName { get; set; }

        [JsonProperty("processId")]
        public int ProcessId { get; set; }

        [JsonProperty("priority")]
        public string Priority { get; set; }

        [JsonProperty("memoryUsage")]
        public long MemoryUsage { get; set; }
    }

    public class ReactiveProcessController : IReactiveToolController
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ProcessControllerAction)));
        private const int StopWaitMs = 10000;

        /// <summary>
        /// Starts the command line (a program, then its arguments), as accountName ("domain\user") with the
        /// password accountDetail when given.
        /// </summary>
        public bool StartProcess(string commandLine, string accountName, string accountDetail, out string returnMessage)
        {
            returnMessage = null;
            commandLine = commandLine.Trim();
            int split = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) + 1 : commandLine.IndexOf(' ');
            if (split <= 0)
            {
                split = commandLine.Length;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(commandLine.Substring(0, split).Trim('"'), commandLine.Substring(split).Trim());
            startInfo.UseShellExecute = false;
            if (!string.IsNullOrEmpty(accountName))
            {
                string[] account = accountName.Split('\\');
                startInfo.Domain = account.Length > 1 ? account[0] : null;
                startInfo.UserName = account[account.Length - 1];
                startInfo.Password = new SecureString();
                foreach (char c in accountDetail ?? string.Empty)
                {
                    startInfo.Password.AppendChar(c);
                }
            }

            using (Process process = Process.Start(startInfo))
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("StartProcess: {0} started, process id {1}", commandLine, process.Id);
                }
            }
            return true;
        }

        public bool StopProcess(int processId, out string returnMessage)
        {
            returnMessage = null;
            using (Process process = Process.GetProcessById(processId))
            {
                process.Kill();
                // Under Mono a process that is not the agent's child can report false at once: Kill has ended it.
                process.WaitForExit(StopWaitMs);
            }
            return true;
        }

        public bool SetPriority(int processId, ProcessPriorityClass priority, out string returnMessage)
        {
            returnMessage = null;
            using (Process process = Process.GetProcessById(processId))
            {
                process.PriorityClass = priority;
            }
            return true;
        }

        /// <summary>
        /// The process list: name, id, priority, and memory in use (working set, bytes).
        /// </summary>
        public object GetResponseData(out string returnMessage)
        {
            returnMessage = null;
            List<ReactiveProcess> processes = new List<ReactiveProcess>();
            try
            {
                foreach (Process process in Process.GetProcesses())
                {
                    using (process)
                    {
                        ReactiveProcess item = new ReactiveProcess();
                        try
                        {
                            item.ProcessName = process.ProcessName;
                            item.ProcessId = process.Id;
                            item.MemoryUsage = process.WorkingSet64;
                            item.Priority = process.PriorityClass.ToString();
                        }
                        catch (Exception ex)
                        {
                            // exited, or no access to its priority
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("GetResponseData (Processes): process {0}: {1}", item.ProcessId, ex.Message);
                            }
                        }
                        if (item.ProcessName != null)
                        {
                            processes.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GetResponseData (Processes) caught exception: {0}", returnMessage);
                }
            }

            return new ResponseData
            {
                Data = processes.OrderBy(p => p.ProcessName, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.ProcessId).ToArray()
            };
        }
    }
}

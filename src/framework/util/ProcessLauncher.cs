using System;
using System.Diagnostics;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Runs a program with arguments, waits for it up to a time limit and returns its exit code.
    /// </summary>
    public class ProcessLauncher
    {
        public class ProcessExecutionResult
        {
            public int ExitCode { get; set; }
        }

        public ProcessExecutionResult LaunchProcess(string file, string args, int timeoutSec, AgentLog logger)
        {
            ProcessExecutionResult result = new ProcessExecutionResult();
            ProcessStartInfo startInfo = new ProcessStartInfo(file.Trim().Trim('"'), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = Process.Start(startInfo))
            {
                if (process.WaitForExit(timeoutSec * 1000))
                {
                    result.ExitCode = process.ExitCode;
                }
                else
                {
                    logger.WarnFormat("LaunchProcess=> {0} did not exit within {1} seconds; stopping it.", startInfo.FileName, timeoutSec);
                    process.Kill();
                    result.ExitCode = -1;
                }
            }

            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("LaunchProcess=> {0} {1} exited with {2}", startInfo.FileName, args, result.ExitCode);
            }

            return result;
        }
    }

    /// <summary>
    /// A version string in the form patches give their InstalledVersion: the parts separated by '.'
    /// (',' and spaces around parts are accepted), each number without leading zeros: " 1, 02, 0, 0030" is "1.2.0.30".
    /// </summary>
    public class NormalizedVersion
    {
        private readonly string _version;

        public NormalizedVersion(string version)
        {
            string[] parts = version.Trim().Split('.', ',');

            for (int i = 0; i < parts.Length; i++)
            {
                ulong number;
                parts[i] = parts[i].Trim();
                if (ulong.TryParse(parts[i], out number))
                {
                    parts[i] = number.ToString();
                }
            }

            _version = string.Join(".", parts);
        }

        public override string ToString()
        {
            return _version;
        }
    }
}

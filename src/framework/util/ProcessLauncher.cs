using System;

namespace dradaria.agent.framework.util
{
    public class ProcessLauncher
    {
        public class ProcessExecutionResult
        {
            public int ExitCode { get; set; }
        }

        public ProcessExecutionResult LaunchProcess(string file, string args, int timeoutSec, AgentLog logger) { throw new NotImplementedException("issue 5"); }
    }

    public class NormalizedVersion
    {
        public NormalizedVersion(string version) { throw new NotImplementedException("issue 5"); }
    }
}

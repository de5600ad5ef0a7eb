using System;

namespace dradaria.agent.framework.util
{
    public enum BootMode { Normal, SafeMode, SafeMode_with_Networking }

    public class Rebooter
    {
        public bool ShutdownLocal(bool force, bool reboot, int secs, string msg, AgentLog logger) { throw new NotImplementedException("issue 8"); }
        public bool SafeRebootLocal(AgentLog logger, ref string msg) { throw new NotImplementedException("issue 8"); }
        public static BootMode GetCurrentBootMode() { throw new NotImplementedException("issue 7"); }
    }

    public static class PinvokeGlobalMemStatEx
    {
        public static bool GetMemDetails(ref ulong total, ref ulong used) { throw new NotImplementedException("issue 8"); }
    }

    public static class SystemTicks
    {
        public static ulong GetSystemUpTimeMS() { throw new NotImplementedException("issue 8"); }
    }
}

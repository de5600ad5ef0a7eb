using System;

namespace dradaria.agent.framework.util
{
    public static class Utility
    {
        public static bool IsVistaAndAbove() { throw new NotImplementedException("issue 4"); }
        public static bool IsWin8AndAbove() { throw new NotImplementedException("issue 4"); }
        public static string ConvertUserToPredefinedConstants(string user) { throw new NotImplementedException("issue 4"); }
        public static string ConvertPredefinedConstantsToUserName(string constant) { throw new NotImplementedException("issue 4"); }
        public static string GetServiceLogOnNamebySID(string sid, AgentLog logger) { throw new NotImplementedException("issue 4"); }
        public static string GetFormattedDouble(double value, int digits) { throw new NotImplementedException("issue 4"); }
    }
}

using System;
using System.ServiceProcess;

namespace dradaria.agent.framework.util
{
    public static class ServiceUtil
    {
        public static void StopService(string name, bool wait, TimeSpan timeout) { throw new NotImplementedException("issue 4"); }
        public static void StartService(string name, bool wait, TimeSpan timeout) { throw new NotImplementedException("issue 4"); }
        public static void PauseService(string name, bool wait, TimeSpan timeout) { throw new NotImplementedException("issue 4"); }
        public static void ResumeService(string name, bool wait, TimeSpan timeout) { throw new NotImplementedException("issue 4"); }
        public static ServiceControllerStatus GetServiceStatus(string name) { throw new NotImplementedException("issue 4"); }
        public static bool CanPauseAndResume(string name) { throw new NotImplementedException("issue 4"); }
        public static bool IsRunning(string name) { throw new NotImplementedException("issue 4"); }
        public static bool CanStop(string name) { throw new NotImplementedException("issue 4"); }
        public static bool GetStartAutoDelay(string name) { throw new NotImplementedException("issue 4"); }
        public static bool allowInteract(string name) { throw new NotImplementedException("issue 4"); }
        public static void SetAutoStart(string name) { throw new NotImplementedException("issue 4"); }
        public static void SetStartAutoDelay(string name, bool delayed) { throw new NotImplementedException("issue 4"); }
        public static void SetManualStart(string name) { throw new NotImplementedException("issue 4"); }
        public static void SetStartDisabled(string name) { throw new NotImplementedException("issue 4"); }
        public static void SetServiceAsLocalSystem(string name, bool interact) { throw new NotImplementedException("issue 4"); }
        public static void SetServiceAsLocalService(string name) { throw new NotImplementedException("issue 4"); }
        public static void SetServiceAsUser(string name, string account, string password) { throw new NotImplementedException("issue 4"); }
    }
}

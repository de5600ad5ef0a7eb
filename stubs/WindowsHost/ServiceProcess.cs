// Stand-in for System.ServiceProcess (the service control manager) over the machine state of MachineState.
using System;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
    }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name) { throw new NotImplementedException("issue 4"); }
        public static ServiceController[] GetServices() { throw new NotImplementedException("issue 4"); }
        public string ServiceName { get { throw new NotImplementedException("issue 4"); } }
        public string DisplayName { get { throw new NotImplementedException("issue 4"); } }
        public ServiceControllerStatus Status { get { throw new NotImplementedException("issue 4"); } }
        public ServiceController[] DependentServices { get { throw new NotImplementedException("issue 4"); } }
        public void Dispose() { }
    }
}

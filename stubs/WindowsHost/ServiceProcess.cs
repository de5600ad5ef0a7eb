// Stand-in for System.ServiceProcess (the service control manager) over the machine state of MachineState:
// the services are the Win32_Service instances (the same elements WMI shows). State is the Win32_Service
// State; AcceptStop and AcceptPause are the controls the service accepts while it runs or is paused;
// DependOnService (comma-separated names) the services it depends on. Changes take effect at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using WindowsHost;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private const string ServiceClass = "Win32_Service";
        private readonly string _name;
        private ServiceControllerStatus? _status;

        public ServiceController(string name) { _name = name; }

        public static ServiceController[] GetServices()
        {
            return MachineState.Read(root => root.Elements(ServiceClass).Select(e => new ServiceController((string)e.Attribute("Name"))).ToArray());
        }

        public string ServiceName { get { return Read(s => (string)s.Attribute("Name")); } }

        public string DisplayName { get { return Read(s => (string)s.Attribute("DisplayName")); } }

        /// <summary>The status, read once until Refresh.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (_status == null)
                {
                    _status = Read(StatusOf);
                }
                return _status.Value;
            }
        }

        public bool CanStop { get { return Read(s => Accepts(s, "AcceptStop")); } }

        public bool CanPauseAndContinue { get { return Read(s => Accepts(s, "AcceptPause")); } }

        /// <summary>The services that depend on this one, directly or not.</summary>
        public ServiceController[] DependentServices
        {
            get
            {
                return MachineState.Read(root =>
                {
                    List<string> found = new List<string>();
                    Queue<string> pending = new Queue<string>(new[] { (string)Service(root).Attribute("Name") });
                    while (pending.Count > 0)
                    {
                        string name = pending.Dequeue();
                        foreach (XElement dependent in root.Elements(ServiceClass).Where(e => DependsOn(e, name)))
                        {
                            string dependentName = (string)dependent.Attribute("Name");
                            if (!found.Contains(dependentName, StringComparer.OrdinalIgnoreCase))
                            {
                                found.Add(dependentName);
                                pending.Enqueue(dependentName);
                            }
                        }
                    }
                    return found.Select(n => new ServiceController(n)).ToArray();
                });
            }
        }

        /// <summary>Starts the service, after the services it depends on (as the SCM does).</summary>
        public void Start()
        {
            Change((root, s) => StartIn(root, s, _name));
        }

        /// <summary>Stops the services that depend on this one, then this one (as ServiceController does).</summary>
        public void Stop()
        {
            foreach (ServiceController dependent in DependentServices)
            {
                if (dependent.Status != ServiceControllerStatus.Stopped)
                {
                    dependent.Stop();
                }
            }
            Change((root, s) =>
            {
                if (!Accepts(s, "AcceptStop"))
                {
                    throw new InvalidOperationException(string.Format("Cannot stop {0} service on computer '.'.", _name));
                }
                Set(s, "Stopped", 0);
            });
        }

        public void Pause()
        {
            Change((root, s) =>
            {
                if (!Accepts(s, "AcceptPause") || StatusOf(s) != ServiceControllerStatus.Running)
                {
                    throw new InvalidOperationException(string.Format("Cannot pause {0} service on computer '.'.", _name));
                }
                Set(s, "Paused", (int?)s.Attribute("ProcessId") ?? 0);
            });
        }

        public void Continue()
        {
            Change((root, s) =>
            {
                if (!Accepts(s, "AcceptPause") || StatusOf(s) != ServiceControllerStatus.Paused)
                {
                    throw new InvalidOperationException(string.Format("Cannot resume {0} service on computer '.'.", _name));
                }
                Set(s, "Running", (int?)s.Attribute("ProcessId") ?? 0);
            });
        }

        public void Refresh()
        {
            _status = null;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime start = DateTime.UtcNow;
            Refresh();
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow - start > timeout)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
                Refresh();
            }
        }

        public void Dispose() { }

        private T Read<T>(Func<XElement, T> read)
        {
            return MachineState.Read(root => read(Service(root)));
        }

        private void Change(Action<XElement, XElement> change)
        {
            MachineState.Change(root =>
            {
                change(root, Service(root));
                return true;
            });
            Refresh();
        }

        private XElement Service(XElement root)
        {
            XElement service = MachineState.Find(root, ServiceClass, _name)
                ?? root.Elements(ServiceClass).FirstOrDefault(e => string.Equals((string)e.Attribute("DisplayName"), _name, StringComparison.OrdinalIgnoreCase));
            if (service == null)
            {
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", _name));
            }
            return service;
        }

        private static void StartIn(XElement root, XElement service, string name)
        {
            if (StatusOf(service) != ServiceControllerStatus.Stopped || (string)service.Attribute("StartMode") == "Disabled")
            {
                throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '.'.", name));
            }
            foreach (string antecedent in ((string)service.Attribute("DependOnService") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                XElement other = MachineState.Find(root, ServiceClass, antecedent.Trim());
                if (other != null && StatusOf(other) == ServiceControllerStatus.Stopped)
                {
                    StartIn(root, other, antecedent.Trim());
                }
            }
            int processId = root.Elements(ServiceClass).Select(e => (int?)e.Attribute("ProcessId") ?? 0).Max() + 4;
            Set(service, "Running", processId);
        }

        private static ServiceControllerStatus StatusOf(XElement service)
        {
            return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ((string)service.Attribute("State")).Replace(" ", ""), true);
        }

        private static bool Accepts(XElement service, string control)
        {
            ServiceControllerStatus status = StatusOf(service);
            return (status == ServiceControllerStatus.Running || status == ServiceControllerStatus.Paused)
                && string.Equals((string)service.Attribute(control), "True", StringComparison.OrdinalIgnoreCase);
        }

        private static bool DependsOn(XElement service, string name)
        {
            return ((string)service.Attribute("DependOnService") ?? "").Split(',').Any(n => string.Equals(n.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        private static void Set(XElement service, string state, int processId)
        {
            service.SetAttributeValue("State", state);
            service.SetAttributeValue("ProcessId", processId);
        }
    }
}

using System;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Supervisor;
using WindowsHost;
using Xunit;
using static ReactiveManagement.Tests.AgentHarness;

namespace ReactiveManagement.Tests
{
    public class ServiceTests
    {
        /// <summary>Adds a service of its own to the machine state; returns its name.</summary>
        private static string NewService(string state, string startMode = "Manual", bool acceptPause = false,
            string dependOn = null, string startName = "LocalSystem", bool interact = false, string displayName = null)
        {
            _ = Server; // the harness sets the state up first
            string name = "Svc" + Guid.NewGuid().ToString("N").Substring(0, 10);
            MachineState.Change(root =>
            {
                root.Add(new XElement("Win32_Service", new XAttribute("Name", name), new XAttribute("DisplayName", displayName ?? name),
                    new XAttribute("Description", "test"), new XAttribute("PathName", @"C:\svc.exe"), new XAttribute("ProcessId", state == "Stopped" ? "0" : "4000"),
                    new XAttribute("ServiceType", "Own Process"), new XAttribute("State", state), new XAttribute("StartName", startName),
                    new XAttribute("StartMode", startMode), new XAttribute("AcceptStop", "True"), new XAttribute("AcceptPause", acceptPause ? "True" : "False"),
                    new XAttribute("DesktopInteract", interact ? "True" : "False"), dependOn == null ? null : new XAttribute("DependOnService", dependOn)));
                return true;
            });
            return name;
        }

        private static SupervisorResponse Act(string action, string target, params string[] parameters)
        {
            var global = new JArray(parameters.Select(p => new JObject { ["paramName"] = p.Split('=')[0], ["paramValue"] = p.Substring(p.IndexOf('=') + 1) }));
            var request = new JObject { ["globalParameters"] = global, ["targets"] = new JArray(new JObject { ["targetId"] = target }) };
            return Request("ServiceController", action, request.ToString());
        }

        private static JToken Listed(SupervisorResponse response, string name)
        {
            return Extended(response)["service"].Single(s => (string)s["serviceName"] == name);
        }

        [Theory]
        [InlineData("Stop", "Running", "Stopped")]
        [InlineData("Start", "Stopped", "Running")]
        [InlineData("Restart", "Running", "Running")]
        [InlineData("Pause", "Running", "Paused")]
        [InlineData("Resume", "Paused", "Running")]
        public void ControlJobChangesTheStatusTheListShows(string action, string state, string expected)
        {
            string name = NewService(state, acceptPause: true);

            var response = Act(action, name, "TimeOut=1");

            Assert.Equal("Completed", response.Status);
            Assert.Equal("Completed", (string)Results(response).Single()["status"]);
            var listed = Listed(Act("List", "all"), name);
            Assert.Equal(expected, (string)listed["status"]);
            Assert.Equal(expected == "Stopped", (string)listed["processId"] == "0");
            if (action == "Restart")
            {
                Assert.NotEqual("4000", (string)listed["processId"]);
            }
        }

        [Fact]
        public void ListGivesAcceptFlagsByStateAndStartModeExceptedServicesAndSortedDependencies()
        {
            string parent = NewService("Running", "Auto");
            NewService("Stopped", dependOn: parent, displayName: "Zulu " + parent);
            string middle = NewService("Running", dependOn: parent, displayName: "Mike " + parent);
            NewService("Stopped", dependOn: middle, displayName: "Alpha " + parent);
            string paused = NewService("Paused", acceptPause: true, startName: @"NT AUTHORITY\LOCAL SERVICE");
            string stopped = NewService("Stopped", acceptPause: true, startName: @"NT AUTHORITY\NETWORK SERVICE");
            string disabled = NewService("Running", "Disabled", acceptPause: true);
            string interactive = NewService("Running", acceptPause: true, interact: true);

            var response = Act("List", "all");

            Assert.Equal("Completed", response.Status);
            Func<string, string> flags = name =>
            {
                var s = Listed(response, name);
                return string.Join(",", new[] { "acceptStop", "acceptPause", "acceptStart", "acceptRestart", "acceptResume" }.Select(f => (bool)s[f] ? f : "-"));
            };
            Assert.Equal("acceptStop,-,-,acceptRestart,-", flags(parent));
            Assert.Equal("acceptStop,acceptPause,-,acceptRestart,-", flags(interactive));
            Assert.Equal("acceptStop,-,-,acceptRestart,acceptResume", flags(paused));
            Assert.Equal("-,acceptPause,acceptStart,-,-", flags(stopped));
            Assert.Equal("-,-,-,-,-", flags(disabled));
            Assert.Equal("-,-,-,-,-", flags("Windows Agent Service"));
            Assert.Equal("-,-,-,-,-", flags("Windows Agent Maintenance Service"));
            Assert.Equal(new[] { "Alpha " + parent, "Mike " + parent, "Zulu " + parent }, Listed(response, parent)["dependencies"].Select(d => (string)d));
            Assert.Equal(JTokenType.Null, Listed(response, paused)["dependencies"].Type);
            Assert.Equal("LocalService", (string)Listed(response, paused)["logOnAs"]);
            Assert.Equal("NetworkService", (string)Listed(response, stopped)["logOnAs"]);
            Assert.True((bool)Listed(response, interactive)["allowInteract"]);
            Assert.Equal("Paused", (string)Listed(response, paused)["status"]);
        }

        [Theory]
        [InlineData("disabled", "Disabled")]
        [InlineData("manual", "Manual")]
        [InlineData("autodelay", "AutoDelay")]
        [InlineData("AutoDelay,auto", "Auto")]
        public void SetStartupModeShowsInTheList(string modes, string expected)
        {
            string name = NewService("Running");
            SupervisorResponse response = null;

            foreach (string mode in modes.Split(','))
            {
                response = Act("SetStartupMode", name, "StartupMode=" + mode);
                Assert.Equal("Completed", response.Status);
            }

            Assert.Equal(expected, (string)Listed(response, name)["startupType"]);
        }

        [Theory]
        [InlineData(@".\svcuser", "AccountDetail=Secret1!", @".\svcuser", false)]
        [InlineData("NetworkService", null, "NetworkService", false)]
        [InlineData("LocalService", null, "LocalService", false)]
        [InlineData("LocalSystem", "AllowInteract=true", "LocalSystem", true)]
        [InlineData("LocalSystem", "AllowInteract=false", "LocalSystem", false)]
        public void SetLogOnAsShowsInTheList(string logOnType, string parameter, string expected, bool interact)
        {
            string name = NewService("Running", startName: @"NT AUTHORITY\LOCAL SERVICE", interact: !interact);

            var response = parameter == null ? Act("SetLogOnAs", name, "LogOnType=" + logOnType) : Act("SetLogOnAs", name, "LogOnType=" + logOnType, parameter);

            Assert.Equal("Completed", response.Status);
            Assert.Equal(expected, (string)Listed(response, name)["logOnAs"]);
            Assert.Equal(interact, (bool)Listed(response, name)["allowInteract"]);
        }

        [Theory]
        [InlineData("Pause", "Running", "TimeOut=1", "Service AcceptPause is False.")]
        [InlineData("Resume", "Stopped", "TimeOut=1", "Service AcceptPause is False.")]
        [InlineData("Start", null, "TimeOut=1", "Service {0} was not found on computer '.'. Service parameter value: 1")]
        [InlineData("SetStartupMode", null, "StartupMode=manual", "Service {0} was not found on computer '.'.")]
        [InlineData("Stop", "Running", "TimeOut=soon", "Input string was not in a correct format. Service parameter value: soon")]
        [InlineData("SetStartupMode", "Running", "StartupMode=sometimes", null)]
        public void FailedJobSaysWhyAndChangesNothing(string action, string state, string parameter, string detail)
        {
            string name = state == null ? "NoSuch" + Guid.NewGuid().ToString("N") : NewService(state, acceptPause: action == "Resume");

            var response = Act(action, name, parameter);

            Assert.Equal("Failed", response.Status);
            Assert.Equal(detail == null ? null : string.Format(detail, name), (string)Results(response).Single()["statusDetail"]);
            if (state != null)
            {
                Assert.Equal(state, (string)Listed(response, name)["status"]);
                Assert.Equal("Manual", (string)Listed(response, name)["startupType"]);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using dradaria.agent.ReactiveManagement;
using Newtonsoft.Json.Linq;
using ProcessInfoCollector;
using WindowsHost;
using Xunit;
using static ReactiveManagement.Tests.AgentHarness;

namespace ReactiveManagement.Tests
{
    public class OverviewPowerProcessTests
    {
        private static readonly string BcdeditRecord = Path.Combine(WorkFolder, "bcdedit-record.txt");

        static OverviewPowerProcessTests()
        {
            var server = Server;
            // the cmd.exe, taskkill.exe and bcdedit.exe stand-ins of stubs/ on the PATH
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "cmd.exe")))
            {
                folder = folder.Parent;
            }
            Environment.SetEnvironmentVariable("PATH", Path.Combine(folder.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("BCDEDIT_RECORD", BcdeditRecord);
        }

        [Fact]
        public void OverviewGivesCpuTopProcessesAndUptime()
        {
            var overview = Extended(Request("Overview", "List", "{'globalParameters':[]}"));

            Assert.InRange((int)overview["cpuUsagePercentage"], 0, 100);
            var memory = overview["top5memoryProcesses"].ToList();
            Assert.Equal(5, memory.Count);
            var physical = memory.Select(p => long.Parse((string)p["physicalMemoryUsage"])).ToList();
            Assert.Equal(physical.OrderByDescending(m => m), physical);
            Assert.All(memory, p => Assert.False(string.IsNullOrEmpty((string)p["processName"])));
            var cpu = overview["top5cpuProcesses"].ToList();
            Assert.Equal(5, cpu.Count);
            Assert.All(cpu, p => Assert.False(string.IsNullOrEmpty((string)p["processName"])));
            Assert.True((ulong)overview["systemUpTime"] > 0);
        }

        public static IEnumerable<object[]> Samples()
        {
            Func<int, double, long, TopProcessItem> item = (id, cpu, memory) =>
                new TopProcessItem { Name = "p" + id, ProcessID = id, CpuUsagePercent = cpu, PhyMemoryConsumption = memory, VirMemoryConsumption = 2 * memory };
            // six CPU entries: PID 0 (the Idle process) first, skipped
            yield return new object[] { Enumerable.Range(1, 7).Select(i => item(i, 10 - i, i * 100)).Concat(new[] { item(0, 95, 0) }).ToList(),
                new[] { "1", "2", "3", "4", "5" }, new[] { "7", "6", "5", "4", "3" } };
            // six CPU entries without PID 0: the sixth left out
            yield return new object[] { Enumerable.Range(1, 7).Select(i => item(i, i, 100)).ToList(),
                new[] { "7", "6", "5", "4", "3" }, new[] { "1", "2", "3", "4", "5" } };
            // no samples: five blank entries each
            yield return new object[] { new List<TopProcessItem>(), new[] { "", "", "", "", "" }, new[] { "", "", "", "", "" } };
        }

        [Theory]
        [MemberData(nameof(Samples))]
        public void OverviewTopFiveRules(List<TopProcessItem> samples, string[] cpuIds, string[] memoryIds)
        {
            var collector = ProcessInfoCollector.ProcessInfoCollector.Instance;
            FieldInfo sampleTime = collector.GetType().GetField("_sampleTime", BindingFlags.NonPublic | BindingFlags.Instance);
            collector.GetType().GetField("_samples", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(collector, samples);
            sampleTime.SetValue(collector, DateTime.UtcNow);
            try
            {
                string message;
                var overview = (OverviewDetails)new ReactiveOverviewController().GetResponseData(out message);

                Assert.Equal(cpuIds, overview.CpuTop5Processes.Select(p => p.ProcessId));
                Assert.Equal(memoryIds, overview.MemoryTop5Processes.Select(p => p.ProcessId));
                Assert.All(overview.CpuTop5Processes.Where(p => p.ProcessId == ""), p => Assert.Equal("", p.ProcessName + p.CPUUsage));
            }
            finally
            {
                sampleTime.SetValue(collector, DateTime.MinValue);
            }
        }

        [Theory]
        [InlineData("Reboot", 6, null)]
        [InlineData("Shutdown", 5, null)]
        [InlineData("SafeModeReboot", 6, "/set {current} safeboot network")]
        [InlineData("Hibernate", null, null)]
        public void PowerActionsReachWindowsWithFlagsDelayAndMessage(string action, int? flags, string bcdedit)
        {
            MachineState.Change(root => { root.Element("Win32_OperatingSystem").Attribute("ShutdownFlags")?.Remove(); return 0; });
            File.Delete(BcdeditRecord);

            var response = Request("PowerManagementController", action, "{'globalParameters':[]}");

            XElement os = MachineState.Read(root => root.Element("Win32_OperatingSystem"));
            Assert.Equal(flags.HasValue ? "Completed" : "Failed", response.Status);
            Assert.Equal(flags, (int?)os.Attribute("ShutdownFlags"));
            if (flags.HasValue)
            {
                Assert.Equal("15", (string)os.Attribute("ShutdownTimeout"));
                Assert.Contains("Please save your work.", (string)os.Attribute("ShutdownComment"));
            }
            Assert.Equal(bcdedit, File.Exists(BcdeditRecord) ? File.ReadAllText(BcdeditRecord).Trim() : null);
        }

        private static JToken ListedProcess(ProcessResponse r, int id)
        {
            return r.Data.FirstOrDefault(p => (int)p["processId"] == id);
        }

        private class ProcessResponse
        {
            public string Status;
            public JArray Results;
            public List<JToken> Data;
        }

        private static ProcessResponse ProcessRequest(string action, string target, string priority = null)
        {
            string globals = priority == null ? "[]" : "[{'paramName':'Priority','paramValue':'" + priority + "'}]";
            string targets = target == null ? "" : ",'targets':[{'targetId':'" + target + "'}]";
            var response = Request("ProcessController", action, "{'globalParameters':" + globals + targets + "}");
            return new ProcessResponse { Status = response.Status, Results = Results(response), Data = Extended(response)["Data"].ToList() };
        }

        [Fact]
        public void ProcessStartedListedReprioritisedAndStopped()
        {
            var before = ChildSleeps();
            int id = 0;
            try
            {
                var started = ProcessRequest("Start", "sleep 617");
                Assert.Equal("Completed", started.Status);
                id = ChildSleeps().Except(before).Single();
                Assert.Equal("sleep", (string)ListedProcess(started, id)["processName"]);
                Assert.Equal("Normal", (string)ListedProcess(started, id)["priority"]);

                var reprioritised = ProcessRequest("SetPriority", id.ToString(), "belownormal");
                Assert.Equal("Completed", reprioritised.Status);
                Assert.Equal("BelowNormal", (string)ListedProcess(reprioritised, id)["priority"]);

                var stopped = ProcessRequest("Stop", id.ToString());
                Assert.Equal("Completed", stopped.Status);
                Assert.Null(ListedProcess(stopped, id));
                Assert.DoesNotContain(id, ChildSleeps());

                var listed = ProcessRequest("List", null);
                Assert.Equal("Completed", listed.Status);
                Assert.NotNull(ListedProcess(listed, Process.GetCurrentProcess().Id));
            }
            finally
            {
                foreach (int child in ChildSleeps().Except(before))
                {
                    Process.GetProcessById(child).Kill();
                }
            }
        }

        /// <summary>The sleep processes this test process started (the agent runs in it).</summary>
        private static List<int> ChildSleeps()
        {
            string self = Process.GetCurrentProcess().Id.ToString();
            return Process.GetProcessesByName("sleep").Select(p => p.Id)
                .Where(id => { try { return File.ReadAllText("/proc/" + id + "/stat").Split(')')[1].Split(' ')[2] == self; } catch (IOException) { return false; } })
                .ToList();
        }

        [Theory]
        [InlineData("Stop", "2147483647", null, "2147483647")]
        [InlineData("SetPriority", "self", "Bogus", "Bogus")]
        [InlineData("Start", "no-such-program-8", null, "no-such-program-8")]
        [InlineData("Suspend", "self", null, "Process action Unknown is invalid.")]
        public void ProcessActionFailsWithItsReason(string action, string target, string priority, string reason)
        {
            target = target.Replace("self", Process.GetCurrentProcess().Id.ToString());
            var response = ProcessRequest(action, target, priority);

            Assert.Equal("Failed", response.Status);
            Assert.Equal("Failed", (string)response.Results.Single()["status"]);
            Assert.Contains(reason, (string)response.Results.Single()["statusDetail"]);
            Assert.Equal(ProcessPriorityClass.Normal, Process.GetCurrentProcess().PriorityClass);
        }

        [Theory]
        [InlineData("echo oops >&2; exit 3", "10", "Completed", "oops\n", 3, null)]
        [InlineData("sleep 5", "1", "Failed", "", null, "The command did not finish within 1 seconds and was stopped.")]
        public void CommandPromptRunsWithinItsTimeLimit(string command, string timeout, string status, string output, int? exitCode, string detail)
        {
            var watch = Stopwatch.StartNew();
            var response = Request("CommandPrompt", "Start",
                "{'globalParameters':[{'paramName':'timeout','paramValue':'" + timeout + "'}],'targets':[{'targetId':'" + command + "'}]}");

            Assert.InRange(watch.Elapsed.TotalSeconds, 0, 4.5);
            Assert.Equal(status, response.Status);
            Assert.Equal(detail, (string)Results(response).Single()["statusDetail"]);
            var data = Extended(response)["Data"].Single();
            Assert.Equal(command, (string)data["command"]);
            Assert.Equal(output, (string)data["output"]);
            Assert.Equal(exitCode, (int?)data["exitCode"]);
        }
    }
}

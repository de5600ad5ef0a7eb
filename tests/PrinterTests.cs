using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using WindowsHost;
using Xunit;
using static ReactiveManagement.Tests.AgentHarness;

namespace ReactiveManagement.Tests
{
    public class PrinterTests
    {
        // a user profile whose SID Mono cannot translate: its name is the profile folder's
        private const string User = "printuser7";
        private const string Sid = "S-1-5-21-700-700-700-1007";
        private const string Plotter = @"\\printsrv\plotter";

        public PrinterTests()
        {
            var server = Server;
            using (RegistryKey profile = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + Sid))
            {
                profile.SetValue("ProfileImagePath", @"C:\Users\" + User);
            }
            Registry.Users.CreateSubKey(Sid + @"\Software\Microsoft\Windows NT\CurrentVersion\Windows").Close();
            Registry.Users.CreateSubKey(Sid + @"\Printers\Connections\,,printsrv,plotter").Close();
        }

        private static JArray List()
        {
            return (JArray)Extended(Request("PrinterController", "List", "{'globalParameters':[]}"))["data"];
        }

        private static JToken Printer(JArray printers, string name)
        {
            return printers.Single(p => (string)p["printerName"] == name);
        }

        private static bool? IsUsersDefault(JToken printer)
        {
            return (bool?)printer["userAccounts"].SingleOrDefault(u => (string)u["userName"] == User)?["defaultStatus"];
        }

        private static void AddPrinter(string name, bool local, string status = "3", string extendedStatus = "3")
        {
            MachineState.Change(root =>
            {
                root.Add(new XElement("Win32_Printer", new XAttribute("Name", name), new XAttribute("DriverName", "Generic / Text Only"),
                    new XAttribute("PortName", "FILE:"), new XAttribute("ServerName", ""), new XAttribute("Comment", ""), new XAttribute("Location", ""),
                    new XAttribute("Local", local), new XAttribute("Network", !local), new XAttribute("Default", false), new XAttribute("WorkOffline", false),
                    new XAttribute("PrinterStatus", status), new XAttribute("ExtendedPrinterStatus", extendedStatus)));
                return true;
            });
        }

        private static bool HasInstance(string className, string name)
        {
            return MachineState.Read(root => MachineState.Find(root, className, name) != null);
        }

        [Fact]
        public void ListShowsThePrintersWithDriverPortStatusAndEachUsersDefault()
        {
            string driverKey = @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-3\HP LaserJet Pro M404-M405 PCL 6";
            using (RegistryKey driver = Registry.LocalMachine.CreateSubKey(driverKey))
            {
                driver.SetValue("Manufacturer", "HP");
                driver.SetValue("DriverDate", "04/21/2020");
                driver.SetValue("DriverVersion", (61L << 48) | (250L << 32) | (1L << 16) | 24923L, RegistryValueKind.QWord);
            }
            using (RegistryKey windows = Registry.Users.OpenSubKey(Sid + @"\Software\Microsoft\Windows NT\CurrentVersion\Windows", true))
            {
                windows.SetValue("Device", Plotter + ",winspool,Ne01:");
            }

            JArray printers = List();

            JToken local = Printer(printers, "Office LaserJet");
            Assert.Equal("HP LaserJet Pro M404-M405 PCL 6", (string)local["driverName"]);
            Assert.Equal("61.250.1.24923", (string)local["driverVersion"]);
            Assert.Equal("HP", (string)local["manufacture"]);
            Assert.Equal("USB001", (string)local["port"]);
            Assert.Equal("Printing", (string)local["status"]);
            Assert.True((bool)local["isLocal"] && (bool)local["isDefault"]);
            Assert.True((int)local["numberOfPrintJobs"] >= 2);
            Assert.False(IsUsersDefault(local));
            JToken network = Printer(printers, Plotter);
            Assert.False((bool)network["isLocal"]);
            Assert.Equal(@"\\printsrv", (string)network["serverPath"]);
            Assert.True(IsUsersDefault(network));
        }

        [Fact]
        public void SetDefaultForAUserShowsInTheNextList()
        {
            var response = Request("PrinterController", "SetDefault", "{'globalParameters':[{'paramName':'UserAccountName','paramValue':'" + User + "'}]," +
                "'targets':[{'targetId':'Office LaserJet'},{'targetId':'No Such Printer'}]}");

            var results = Results(response);
            Assert.Equal("Completed", (string)results[0]["status"]);
            Assert.Equal("Failed", (string)results[1]["status"]);
            Assert.Equal("Printer No Such Printer not found.", (string)results[1]["statusDetail"]);
            JArray printers = List();
            Assert.True(IsUsersDefault(Printer(printers, "Office LaserJet")));
            Assert.False(IsUsersDefault(Printer(printers, Plotter)));
        }

        [Fact]
        public void ListJobsShowsTheJobsAndRefusesAnEmptyPrinterName()
        {
            var response = Request("PrinterController", "ListJobs", "{'targets':[{'targetId':'Office LaserJet'},{'targetId':''}]}");

            var results = Results(response);
            Assert.Equal("Completed", (string)results[0]["status"]);
            Assert.Equal("ExecutePrinterAction (ListJobs): Printer name is empty.", (string)results[1]["statusDetail"]);
            JToken job = Extended(response)["Data"][0]["printerJobs"].Single(j => (int)j["jobNumber"] == 4);
            Assert.Equal("Quarterly report.docx", (string)job["documentName"]);
            Assert.Equal(new[] { "Printing" }, job["status"].Select(s => (string)s));
            Assert.Equal(12, (int)job["pagesTotal"]);
        }

        [Theory]
        [InlineData("PauseJob", 701, 0, "Completed", "Paused")]
        [InlineData("ResumeJob", 702, 1, "Completed", "")]
        [InlineData("CancelJob", 703, 0, "Completed", null)]
        [InlineData("RestartJob", 704, 0, "Failed", "")] // SetJob (winspool) is not there off Windows
        [InlineData("PauseJob", 705, -1, "Failed", null)] // no such job
        public void JobActionsChangeTheJob(string action, int jobId, int statusMask, string status, string jobStatus)
        {
            if (statusMask >= 0)
            {
                MachineState.Change(root =>
                {
                    root.Add(new XElement("Win32_PrintJob", new XAttribute("Name", "Office LaserJet, " + jobId), new XAttribute("JobId", jobId),
                        new XAttribute("Document", "doc"), new XAttribute("Owner", User), new XAttribute("StatusMask", statusMask),
                        new XAttribute("TotalPages", 1), new XAttribute("PagesPrinted", 0), new XAttribute("Size", 10), new XAttribute("TimeSubmitted", "")));
                    return true;
                });
            }

            var response = Request("PrinterController", action, "{'globalParameters':[{'paramName':'PrinterName','paramValue':'Office LaserJet'}]," +
                "'targets':[{'targetId':'" + jobId + "'}]}");

            Assert.Equal(status, (string)Results(response)[0]["status"]);
            JToken job = Extended(response)["Data"][0]["printerJobs"].SingleOrDefault(j => (int)j["jobNumber"] == jobId);
            Assert.Equal(jobStatus, job == null ? null : string.Join(",", job["status"].Select(s => (string)s)));
        }

        [Fact]
        public void PrintTestPageAddsAJob()
        {
            AddPrinter("Bob's Printer", true);
            var response = Request("PrinterController", "PrintTestPage", "{'targets':[{'targetId':\"Bob's Printer\"}]}");

            Assert.Equal("Completed", (string)Results(response)[0]["status"]);
            Assert.True(MachineState.Read(root => root.Elements("Win32_PrintJob")
                .Any(j => ((string)j.Attribute("Name")).StartsWith("Bob's Printer, ") && (string)j.Attribute("Document") == "Test Page")));
        }

        [Fact]
        public void MapNetworkPrinterAddsAConnection()
        {
            var response = Request("PrinterController", "MapNetworkPrinter", @"{'targets':[{'targetId':'\\\\printsrv\\map7'}]}");

            Assert.Equal("Completed", (string)Results(response).Single()["status"]);
            Assert.True(HasInstance("Win32_Printer", @"\\printsrv\map7"));
        }

        [Theory]
        [InlineData("Delete7 Local", false, "Completed")]
        // the user's connection goes through DisconnectNetworkPrinter.exe in the user's session: none here
        [InlineData(@"\\printsrv\delete7", true, "Failed")]
        public void DeleteRemovesALocalPrinterAndLeavesAUsersConnectionToTheUser(string name, bool network, string status)
        {
            AddPrinter(name, !network);
            if (network)
            {
                Registry.Users.CreateSubKey(Sid + @"\Printers\Connections\" + name.Replace('\\', ',')).Close();
            }

            var response = Request("PrinterController", "Delete", "{'globalParameters':[{'paramName':'UserAccountName','paramValue':'" + User + "'}]," +
                "'targets':[{'targetId':'" + name.Replace(@"\", @"\\") + "'}]}");

            Assert.Equal(status, (string)Results(response)[0]["status"]);
            Assert.Equal(network, HasInstance("Win32_Printer", name));
        }

        [Theory]
        [InlineData("3", "8", "Idle", "Paused")]
        [InlineData("42", "99", "Unknown", "Unknown")]
        public void ListMapsThePrinterStatusAndAnUndefinedNumberToUnknown(string printerStatus, string extendedStatus, string status, string extended)
        {
            string name = "Status7 " + printerStatus;
            AddPrinter(name, true, printerStatus, extendedStatus);

            JToken printer = Printer(List(), name);

            Assert.Equal(status, (string)printer["status"]);
            Assert.Equal(extended, (string)printer["extendedstatus"]);
        }

        [Theory]
        [InlineData("Fail-safe with network boot", true)]
        [InlineData("Normal boot", false)]
        public void AFailedListIsEmptyInSafeModeWithNetworking(string bootupState, bool empty)
        {
            // a printer WMI cannot give the properties of makes the list fail
            MachineState.Change(root =>
            {
                root.Add(new XElement("Win32_Printer", new XAttribute("Name", "Broken7")));
                root.Element("Win32_ComputerSystem").SetAttributeValue("BootupState", bootupState);
                return true;
            });
            try
            {
                JToken data = Extended(Request("PrinterController", "List", "{'globalParameters':[]}"));

                Assert.Equal(empty, data.Type == JTokenType.Object && !data["data"].Any());
                Assert.Equal(!empty, data.Type == JTokenType.Null);
            }
            finally
            {
                MachineState.Change(root =>
                {
                    MachineState.Find(root, "Win32_Printer", "Broken7").Remove();
                    root.Element("Win32_ComputerSystem").SetAttributeValue("BootupState", "Normal boot");
                    return true;
                });
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using dradaria.agent.framework.util;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static ReactiveManagement.Tests.AgentHarness;

namespace ReactiveManagement.Tests
{
    public class ApplicationStartupTests
    {
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const string Run32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Run";
        const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
        const string MSConfig = @"SOFTWARE\Microsoft\Shared Tools\MSConfig\";
        const string Sid = "S-1-5-18";

        static RegistryKey Key(string path)
        {
            var server = Server; // the harness sets MONO_REGISTRY_PATH
            return path.StartsWith(Sid) ? Registry.Users.CreateSubKey(path) : Registry.LocalMachine.CreateSubKey(path);
        }

        static void Values(string path, params object[] nameValue)
        {
            using (RegistryKey key = Key(path))
            {
                for (int i = 0; i < nameValue.Length; i += 2)
                {
                    key.SetValue((string)nameValue[i], nameValue[i + 1]);
                }
            }
        }

        static JToken List(string feature)
        {
            string json = Request(feature, "List", "{'globalParameters':[],'targets':[{'targetId':'local'}]}").ExtendedResponse;
            return JToken.ReadFrom(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None });
        }

        static JToken Item(JToken list, string field, string value)
        {
            return list["Data"].FirstOrDefault(a => string.Equals((string)a[field], value, StringComparison.OrdinalIgnoreCase));
        }

        static JToken Act(string action, string target, string userSid = null, string feature = "StartupController")
        {
            var globals = new JArray(userSid == null ? new JObject[0] : new[] { new JObject { ["paramName"] = "UserSID", ["paramValue"] = userSid } });
            return Results(Request(feature, action, new JObject { ["globalParameters"] = globals, ["targets"] = new JArray(new JObject { ["targetId"] = target }) }.ToString())).Single();
        }

        static void Done(string action, string target, string userSid = null)
        {
            JToken result = Act(action, target, userSid);
            Assert.True("Completed" == (string)result["status"], (string)result["statusDetail"]);
        }

        static void Patches(params string[] keyVersion)
        {
            var server = Server;
            var root = new XElement("ThirdPartyPatches");
            for (int i = 0; i < keyVersion.Length; i += 2)
            {
                root.Add(new XElement("ThirdPartyPatch", new XElement("RegistryKeyName", keyVersion[i]), new XElement("InstalledVersion", keyVersion[i + 1]),
                    new XElement("InstallerUrl", "http://127.0.0.1/" + keyVersion[i]), new XElement("PatchGuid", "guid-" + keyVersion[i])));
            }
            root.Save(Path.Combine(ReactiveXMLParams.xmlRequestFileSubDirFullPath, "ThirdPartyPatches.xml"));
        }

        static string StartupFolder()
        {
            string profile = Path.Combine(WorkFolder, "profile");
            Values(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + Sid, "ProfileImagePath", profile);
            return Directory.CreateDirectory(Path.Combine(profile, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup")).FullName;
        }

        [Fact]
        public void ApplicationListShowsVisibleApplicationsWithTheirDetailsAndUpdateLink()
        {
            StartupFolder();
            Patches("I5EDITOR", "1.2.30", "i5UserTool", "2.0.1");
            Values(Uninstall + "i5Editor", "DisplayName", "i5 Editor", "Publisher", "i5 Corp", "DisplayVersion", " 1.02.0030", "EstimatedSize", 2048,
                "InstallDate", "20130304", "QuietUninstallString", "i5 /S");
            Values(Sid + @"\" + Uninstall + "i5UserTool", "DisplayName", "i5 User Tool", "DisplayVersion", "2.0", "InstallDate", "March 2012");

            JToken list = List("ApplicationController");

            JToken editor = Item(list, "name", "i5 Editor");
            Assert.Equal(@"HKEY_LOCAL_MACHINE\" + Uninstall + "i5Editor", (string)editor["applicationID"], true);
            Assert.Equal("1.2.30", (string)editor["version"]);
            Assert.Equal(2048, (int)editor["size"]);
            Assert.Equal("2013-03-04T00:00:00.0000000", (string)editor["installDate"]);
            Assert.True((bool)editor["silentUninstall"]);
            Assert.Equal("http://127.0.0.1/I5EDITOR", (string)editor["updateLink"]);
            Assert.Equal("guid-I5EDITOR", (string)editor["patchGUID"]);
            JToken tool = Item(list, "name", "i5 User Tool");
            Assert.Equal(new string[] { "2.0", null, null }, new[] { "version", "installDate", "updateLink" }.Select(n => (string)tool[n]));
        }

        [Theory]
        [InlineData("SystemComponent", 0, true)]
        [InlineData("SystemComponent", 1, false)]
        [InlineData("ReleaseType", "Hotfix", false)]
        [InlineData("ParentDisplayName", "i5 Suite", false)]
        public void ApplicationVisibilityFollowsSystemComponentReleaseTypeAndParent(string valueName, object data, bool visible)
        {
            string name = "i5Vis" + valueName + data;
            Values(Uninstall + name, "DisplayName", name, valueName, data);

            Assert.Equal(visible, Item(List("ApplicationController"), "name", name) != null);
        }

        [Fact]
        public void UninstallRunsTheQuietUninstallStringAndReportsItsExitCode()
        {
            string script = Path.Combine(WorkFolder, "i5uninstall.sh");
            File.WriteAllText(script, "exit 3\n");
            Values(Uninstall + "i5Removable", "DisplayName", "i5 Removable", "QuietUninstallString", "sh " + script);
            Values(Uninstall + "i5Fixed", "DisplayName", "i5 Fixed", "UninstallString", "sh " + script);

            JToken removed = Act("Uninstall", @"HKEY_LOCAL_MACHINE\" + Uninstall + "i5Removable", null, "ApplicationController");
            JToken kept = Act("Uninstall", @"HKEY_LOCAL_MACHINE\" + Uninstall + "i5Fixed", null, "ApplicationController");

            Assert.Equal("Completed", (string)removed["status"]);
            Assert.Equal("Uninstall Application i5 Removable exited with return code 3.", (string)removed["statusDetail"]);
            Assert.Equal("Failed", (string)kept["status"]);
            Assert.Equal(@"Cannot silently uninstall application HKEY_LOCAL_MACHINE\" + Uninstall + "i5Fixed or it was uninstalled.", (string)kept["statusDetail"]);
        }

        [Theory]
        [InlineData("\"sh\" -c \"exit 4\"")]
        [InlineData("sh -c \"exit 4\"")]
        public void UninstallRunsAQuotedProgramOrOneWithDashArguments(string command)
        {
            Values(Uninstall + "i5Dashed", "DisplayName", "i5 Dashed", "QuietUninstallString", command);

            JToken removed = Act("Uninstall", @"HKEY_LOCAL_MACHINE\" + Uninstall + "i5Dashed", null, "ApplicationController");

            Assert.Equal("Uninstall Application i5 Dashed exited with return code 4.", (string)removed["statusDetail"]);
        }

        [Fact]
        public void StartupListShowsRunValuesAndStartupFolderFilesByUserTypeAndName()
        {
            Values(Run, "i5HklmRun", "\"/opt/i5/hklm.exe\" /start");
            Values(Sid + @"\" + Run, "i5UserRun", "/opt/i5/user.exe");
            File.WriteAllText(Path.Combine(StartupFolder(), "i5Note.lnk"), "i5");

            JToken list = List("StartupController");

            Assert.Equal("True", (string)list["Property"][0]["propertyValue"]);
            Assert.Equal("\"/opt/i5/hklm.exe\" /start", (string)Item(list, "applicationID", "All Users|64|i5HklmRun")["commandLine"]);
            Assert.Equal("Registry", (string)Item(list, "applicationID", "All Users|64|i5HklmRun")["startupType"]);
            Assert.Equal(Sid, (string)Item(list, "applicationID", Sid + "|64|i5UserRun")["userSID"]);
            JToken file = Item(list, "applicationID", Sid + "|00|i5Note.lnk");
            Assert.Equal("Folder", (string)file["startupType"]);
            Assert.All(new[] { file, Item(list, "applicationID", "All Users|64|i5HklmRun") }, i => Assert.True((bool)i["enabled"]));
        }

        [Theory]
        [InlineData("All Users|64|i5W8Run", Run, Approved + "Run")]
        [InlineData(Sid + "|32|i5W8Run32", Sid + @"\" + Run32, Sid + @"\" + Approved + "Run32")]
        [InlineData(Sid + "|00|i5W8.lnk", null, Sid + @"\" + Approved + "StartupFolder")]
        public void Windows8DisableAndEnableWriteStartupApprovedData(string id, string runKey, string approvedKey)
        {
            string name = id.Split('|')[2];
            Key(approvedKey.Substring(0, approvedKey.IndexOf(@"\StartupApproved"))).Close();
            if (runKey == null)
            {
                File.WriteAllText(Path.Combine(StartupFolder(), name), "i5");
            }
            else
            {
                Values(runKey, name, "/opt/i5/" + name + ".exe");
            }

            Done("DisableStartup", id);
            byte[] disabled = (byte[])Key(approvedKey).GetValue(name);
            JToken item = Item(List("StartupController"), "applicationID", id);
            Assert.Equal("Failed", (string)Act("DisableStartup", id)["status"]);
            Done("EnableStartup", id);

            Assert.Equal(new byte[] { 3, 0, 0, 0 }, disabled.Take(4));
            DateTime disabledAt = DateTime.FromFileTime(BitConverter.ToInt64(disabled, 4)); // a FILETIME, UTC
            Assert.InRange(disabledAt, DateTime.Now.AddMinutes(-5), DateTime.Now);
            Assert.False((bool)item["enabled"]);
            Assert.Equal(disabledAt.ToString("o"), (string)item["disabledTime"]);
            Assert.Equal(new byte[] { 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, (byte[])Key(approvedKey).GetValue(name));
            Assert.True((bool)Item(List("StartupController"), "applicationID", id)["enabled"]);
        }

        [Fact]
        public void Windows7DisableAndEnableGoThroughMSConfigKeysAndTheBackupFile()
        {
            var server = Server; // the harness sets WINDOWS_HOST_STATE
            string version = WindowsHost.MachineState.Change(root => SetVersion(root, "6.1.7601"));
            try
            {
                Values(Run, "i5W7Run", "/opt/i5/w7.exe");
                Values(Sid + @"\" + Run, "i5W7User", "/opt/i5/w7user.exe");
                string file = Path.Combine(StartupFolder(), "i5W7.lnk");
                File.WriteAllText(file, "i5 shortcut");

                Done("DisableStartup", "All Users|64|i5W7Run");
                Done("DisableStartup", Sid + "|64|i5W7User");
                Done("DisableStartup", Sid + "|00|i5W7.lnk");

                Assert.False(File.Exists(file) || Key(Run).GetValue("i5W7Run") != null);
                string backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "pss", "i5W7.lnk.Startup");
                Assert.Equal("i5 shortcut", File.ReadAllText(backup));
                RegistryKey reg = Key(MSConfig + @"startupreg\i5W7Run");
                Assert.Equal(new object[] { "/opt/i5/w7.exe", "HKLM", Run, DateTime.Now.Year }, new[] { "command", "hkey", "key", "YEAR" }.Select(n => reg.GetValue(n)));
                JToken list = List("StartupController");
                JToken[] disabled = { Item(list, "applicationID", "All Users|32|i5W7Run"), Item(list, "applicationID", "|32|i5W7User"), Item(list, "name", "i5W7") };
                Assert.All(disabled, i => Assert.False((bool)i["enabled"]));
                Assert.StartsWith(Sid + "|00|", (string)disabled[2]["applicationID"]);

                Assert.All(disabled, i => Done("EnableStartup", (string)i["applicationID"], Sid));
                Assert.Equal(new[] { "/opt/i5/w7.exe", "/opt/i5/w7user.exe" }, new[] { Key(Run).GetValue("i5W7Run"), Key(Sid + @"\" + Run).GetValue("i5W7User") });
                Assert.Equal("i5 shortcut", File.ReadAllText(file));
                Assert.False(File.Exists(backup));
            }
            finally
            {
                WindowsHost.MachineState.Change(root => SetVersion(root, version));
            }
        }

        static string SetVersion(XElement root, string version)
        {
            string old = (string)root.Element("Win32_OperatingSystem").Attribute("Version");
            root.Element("Win32_OperatingSystem").SetAttributeValue("Version", version);
            return old;
        }

        [Theory]
        [InlineData(1000000, 0, "High")]
        [InlineData(0, 307200, "Medium")]
        [InlineData(299999, 307199, "Low")]
        public void StartupImpactComesFromTheStartupInfoXml(int cpu, int disk, string impact)
        {
            Values(Run, "i5Impact", "\"/opt/i5/impact.exe\"");
            string folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"wdi\LogFiles\StartupInfo")).FullName;
            new XElement("StartupData", new XElement("Process", new XAttribute("Name", "/opt/i5/impact.exe"), new XAttribute("PID", "4242"),
                new XElement("ParentPID", "4"), new XElement("DiskUsage", disk), new XElement("CpuUsage", cpu), new XElement("CommandLine", "/opt/i5/impact.exe")))
                .Save(Path.Combine(folder, "i5_StartupInfo.xml"));

            JToken item = Item(List("StartupController"), "applicationID", "All Users|64|i5Impact");

            Assert.Equal(impact, (string)item["startupImpact"]);
            Assert.Equal(new[] { cpu, disk }, new[] { (int)item["cPU"], (int)item["disk"] });
            Assert.Equal("4242", (string)item["pID"]);
        }
    }
}

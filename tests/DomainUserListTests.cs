using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using static ReactiveManagement.Tests.AgentHarness;

namespace ReactiveManagement.Tests
{
    public class DomainUserListTests
    {
        private const string Domain = "corp.example.com";
        private const string Users = ",CN=Users,DC=corp,DC=example,DC=com";
        private static readonly Random Rid = new Random();

        [Fact]
        public void UserListShowsTheProfilesWhenTheSessionsCannotBeRead()
        {
            var server = Server;
            string name = "u" + Guid.NewGuid().ToString("N").Substring(0, 8), sid = "S-1-5-21-5-5-5-" + Rid.Next(2000, 1000000);
            using (RegistryKey profiles = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
            {
                profiles.CreateSubKey("S-1-5-19").SetValue("ProfileImagePath", @"C:\Windows\ServiceProfiles\LocalService");
                profiles.CreateSubKey(sid).SetValue("ProfileImagePath", @"C:\Users\" + name);
                profiles.CreateSubKey("S-1-5-21-1-2-3-1001").Close();
            }

            var response = Request("UserListController", "List", "{'globalParameters':[],'targets':[{'targetId':'localhost'}]}");

            Assert.Equal("Completed", response.Status);
            JToken users = Extended(response)["Data"];
            Assert.Equal(name, (string)users.Single(u => (string)u["userSID"] == sid)["userName"]);
            Assert.Equal("LocalService", (string)users.Single(u => (string)u["userSID"] == "S-1-5-19")["userName"]);
            Assert.DoesNotContain(users, u => (string)u["userSID"] == "S-1-5-21-1-2-3-1001");
            Assert.All(users, u => Assert.False((bool)u["isLogin"]));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ListUsersGivesTheDomainUsersWithTheirGroupsFlagsAndDates(bool fallback)
        {
            SetFallback(fallback);

            var response = Request("DomainController", "ListUsers", "{'globalParameters':[],'targets':[{'targetId':'" + Domain + "'}]}");

            Assert.Equal("Completed", response.Status);
            JToken domain = Extended(response)["Data"][0];
            Assert.Equal(Domain, (string)domain["domainName"]);
            Func<string, JToken> user = name => domain["domainUserList"].Single(u => (string)u["logonName"] == name);
            JToken alice = user("alice"), bob = user("bob"), carol = user("carol");
            Assert.Equal(new[] { "Domain Admins", "Domain Users", "Staff" }, alice["groupMembership"].Select(g => (string)g).OrderBy(g => g));
            Assert.Equal(new[] { "Domain Users", "Staff" }, bob["groupMembership"].Select(g => (string)g).OrderBy(g => g));
            Assert.Equal(new[] { "Domain Users" }, carol["groupMembership"].Select(g => (string)g));
            Assert.Equal(new object[] { "Alice Smith", "Alice", "Smith", @"\\files\home\alice", @"\\files\profiles\alice", "H:", "logon.cmd" },
                new object[] { (string)alice["userName"], (string)alice["firstName"], (string)alice["lastName"], (string)alice["homeDirectory"],
                    (string)alice["userProfilePath"], (string)alice["homeFolderConnectSettings"], (string)alice["userLogonScriptPath"] });
            // userAccountControl: 512 normal; 66112 cannot change password and never expires; 530 disabled and locked out
            Assert.Equal(new[] { false, false, false, false, false }, Flags(alice));
            Assert.Equal(new[] { true, true, false, false, false }, Flags(bob));
            Assert.Equal(new[] { false, false, true, true, true }, Flags(carol));
            Assert.Equal(new DateTime(2026, 12, 9, 8, 30, 0), ((DateTime)alice["lastLogonTime"]).ToUniversalTime());
            Assert.True((bool)alice["accountNeverExpire"]);
            Assert.True((bool)carol["accountNeverExpire"]); // accountExpires 0
            Assert.False((bool)bob["accountNeverExpire"]);
            Assert.Equal(new DateTime(2026, 10, 1, 12, 0, 0), ((DateTime)alice["pwdLastSet"]).ToUniversalTime());
            Assert.Equal(JTokenType.Null, carol["pwdLastSet"].Type); // pwdLastSet 0
            Assert.Equal(new DateTime(2027, 6, 30), ((DateTime)bob["accountExpiry"]).ToUniversalTime());
        }

        [Fact]
        public void ListUsersOfAnUnknownDomainFails()
        {
            SetFallback(false);

            var response = Request("DomainController", "ListUsers", "{'globalParameters':[],'targets':[{'targetId':'nowhere.example.com'}]}");

            Assert.Equal("Failed", response.Status);
            Assert.Empty(Extended(response)["Data"][0]["domainUserList"]);
        }

        [Theory]
        [InlineData("DisableUser", 512, true)]
        [InlineData("EnableUser", 514, false)]
        public void DisableAndEnableUserShowInTheUserReturned(string action, int flags, bool disabled)
        {
            string name = AddUser(flags, 134353296000000000);

            var response = Request("DomainController", action, UserRequest(name));

            Assert.Equal("Completed", response.Status);
            Assert.Equal(disabled, (bool)Extended(response)["Data"][0]["accountDisabled"]);
            Assert.Equal(disabled, (bool)ListedUser(name)["accountDisabled"]);
        }

        [Fact]
        public void UnlockUserShowsInTheUserReturned()
        {
            string name = AddUser(512 | 0x10, 134353296000000000);

            var response = Request("DomainController", "UnlockUser", UserRequest(name));

            Assert.Equal("Completed", response.Status);
            Assert.False((bool)Extended(response)["Data"][0]["accountLocked"]);
            Assert.False((bool)ListedUser(name)["accountLocked"]);
        }

        [Fact]
        public void DeleteUserRemovesTheUserAndItsMemberships()
        {
            string name = AddUser(512, 134353296000000000);

            var response = Request("DomainController", "DeleteUser", UserRequest(name));

            Assert.Equal("Completed", response.Status);
            XElement domain = XDocument.Load(Environment.GetEnvironmentVariable("WINDOWS_HOST_STATE")).Root.Element("Domain");
            Assert.DoesNotContain(name, domain.ToString());
        }

        [Theory]
        [InlineData(true, true, 512, false, true)]
        [InlineData(false, false, 512, true, false)]
        [InlineData(true, true, 512 | 0x40, false, false)]
        [InlineData(null, null, 512, true, false)]
        public void ResetPwdSetsThePasswordAndUnlocksOrExpiresAsAsked(bool? unlock, bool? change, int flags, bool locked, bool mustChange)
        {
            string name = AddUser(flags | 0x10, 134353296000000000);
            DateTime before = DateTime.UtcNow.AddSeconds(-1);

            var response = Request("DomainController", "ResetPwd", UserRequest(name, ",{'paramName':'UserPwd','paramValue':'N3w-secret'}" + (unlock == null ? "" :
                string.Format(",{{'paramName':'UnlockUser','paramValue':'{0}'}},{{'paramName':'ChangePasswordAtNextLogon','paramValue':'{1}'}}", unlock, change))));

            Assert.Equal("Completed", response.Status);
            JToken user = Extended(response)["Data"][0];
            Assert.Equal(locked, (bool)user["accountLocked"]);
            Assert.Equal(mustChange, (bool)user["changePasswordAtNextLogon"]);
            if (!mustChange)
            {
                Assert.InRange(((DateTime)user["pwdLastSet"]).ToUniversalTime(), before, DateTime.UtcNow);
            }
        }

        [Theory]
        [InlineData("UnlockUser")]
        [InlineData("DeleteUser")]
        [InlineData("DisableUser")]
        [InlineData("ResetPwd")]
        public void ActionOnAUserThatDoesNotExistFails(string action)
        {
            var response = Request("DomainController", action, UserRequest("nobody" + Guid.NewGuid().ToString("N").Substring(0, 6),
                ",{'paramName':'UserPwd','paramValue':'x'},{'paramName':'UnlockUser','paramValue':'true'},{'paramName':'ChangePasswordAtNextLogon','paramValue':'false'}"));

            Assert.Equal("Failed", response.Status);
            Assert.Equal("Failed", (string)Results(response).Single()["status"]);
        }

        private static bool[] Flags(JToken user)
        {
            return new[] { "cantChangePassword", "passwordNeverExpires", "accountDisabled", "accountLocked", "changePasswordAtNextLogon" }
                .Select(f => (bool)user[f]).ToArray();
        }

        private static string UserRequest(string name, string parameters = "")
        {
            return "{'globalParameters':[{'paramName':'Domain','paramValue':'" + Domain + "'}" + parameters + "],'targets':[{'targetId':'" + name + "'}]}";
        }

        private static JToken ListedUser(string name)
        {
            var response = Request("DomainController", "ListUsers", "{'globalParameters':[],'targets':[{'targetId':'" + Domain + "'}]}");
            return Extended(response)["Data"][0]["domainUserList"].Single(u => (string)u["logonName"] == name);
        }

        /// <summary>A user of the sample domain in the Windows host state, member of Staff; returns its logon name.</summary>
        private static string AddUser(int userAccountControl, long pwdLastSet)
        {
            var server = Server;
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string path = Environment.GetEnvironmentVariable("WINDOWS_HOST_STATE");
            XDocument state = XDocument.Load(path);
            XElement domain = state.Root.Element("Domain");
            domain.Add(new XElement("User", new XAttribute("Name", "Test " + name), new XAttribute("sAMAccountName", name),
                new XAttribute("userAccountControl", userAccountControl), new XAttribute("pwdLastSet", pwdLastSet),
                new XAttribute("accountExpires", long.MaxValue), new XAttribute("primaryGroupID", 513),
                new XAttribute("objectSid", "S-1-5-21-1004336348-1177238915-682003330-" + Rid.Next(2000, 1000000))));
            domain.Elements("Group").Single(g => (string)g.Attribute("Name") == "Staff").Add(new XElement("member", "CN=Test " + name + Users));
            state.Save(path);
            return name;
        }

        /// <summary>
        /// Sets the app setting UseActiveDirectoryFallback in the test's config file. Mono's RefreshSection does
        /// nothing, so its cached configuration is dropped too and the next read loads the file.
        /// </summary>
        private static void SetFallback(bool value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["UseActiveDirectoryFallback"].Value = value.ToString();
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(system, null);
            Assert.Equal(value.ToString(), ConfigurationManager.AppSettings["UseActiveDirectoryFallback"]);
        }
    }
}

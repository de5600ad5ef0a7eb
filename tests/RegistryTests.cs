using System;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using static ReactiveManagement.Tests.AgentHarness;

namespace ReactiveManagement.Tests
{
    public class RegistryTests
    {
        /// <summary>A fresh key HKEY_LOCAL_MACHINE\SOFTWARE\RegTest…, made once the harness has set MONO_REGISTRY_PATH.</summary>
        private static string NewKey()
        {
            var server = Server;
            string name = "RegTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + name).Close();
            return "HKEY_LOCAL_MACHINE\\SOFTWARE\\" + name;
        }

        private static RegistryKey Open(string key)
        {
            return Registry.LocalMachine.OpenSubKey(key.Substring("HKEY_LOCAL_MACHINE\\".Length), true);
        }

        /// <summary>One registry request on one target, parameters as name/value pairs; the target's result.</summary>
        private static JToken Run(string action, string target, params string[] parameters)
        {
            var globals = new JArray();
            for (int i = 0; i < parameters.Length; i += 2)
            {
                globals.Add(new JObject { ["paramName"] = parameters[i], ["paramValue"] = parameters[i + 1] });
            }
            var json = new JObject { ["globalParameters"] = globals, ["targets"] = new JArray(new JObject { ["targetId"] = target }) };
            return Results(Request("RegistryController", action, json.ToString()))[0];
        }

        private static void Completed(JToken result)
        {
            Assert.True((string)result["status"] == "Completed", (string)result["statusDetail"]);
        }

        [Fact]
        public void GetKeyReturnsTheTreeToTheDepthAndTheKeysValues()
        {
            string key = NewKey();
            using (var k = Open(key))
            {
                k.SetValue("Name", "one");
                k.CreateSubKey("a\\b\\c").Close();
            }

            var response = Request("RegistryController", "GetKey", "{'globalParameters':[{'paramName':'Depth','paramValue':'2'}],'targets':[{'targetId':'" + key.Replace("\\", "\\\\") + "'}]}");

            Assert.Equal("Completed", response.Status);
            var tree = Extended(response)["Data"][0];
            Assert.Equal(key, (string)tree["keyName"]);
            Assert.Equal("one", (string)tree["keyValueList"].Single(v => (string)v["valueName"] == "Name")["valueData"]);
            var a = tree["subKeys"].Single();
            Assert.Equal("a", (string)a["keyName"]);
            var b = a["subKeys"].Single();
            Assert.Equal("b", (string)b["keyName"]);
            Assert.True((bool)b["expandable"]);
            Assert.Equal(JTokenType.Null, b["subKeys"].Type);
        }

        [Fact]
        public void GetKeyOfTheRootListsTheHivesButTheExcludedOnes()
        {
            var response = Request("RegistryController", "GetKey", "{'globalParameters':[{'paramName':'Depth','paramValue':'1'}],'targets':[{'targetId':''}]}");

            var hives = Extended(response)["Data"][0]["subKeys"].Select(k => (string)k["keyName"]);
            Assert.Equal(new[] { "HKEY_LOCAL_MACHINE", "HKEY_USERS" }, hives);
        }

        [Fact]
        public void NewKeyCreatesTheSubKeyAlsoInAUsersHive()
        {
            string key = NewKey();
            string user = "Software\\" + key.Substring(key.LastIndexOf('\\') + 1);
            Registry.Users.CreateSubKey("S-1-5-19\\" + user).Close();

            Completed(Run("NewKey", "child", "Key", key));
            Completed(Run("NewKey", "child", "Key", "HKEY_USERS\\S-1-5-19\\" + user));

            Assert.NotNull(Open(key + "\\child"));
            Assert.NotNull(Registry.Users.OpenSubKey("S-1-5-19\\" + user + "\\child"));
        }

        [Fact]
        public void DeleteKeyDeletesTheTree()
        {
            string key = NewKey();
            Open(key).CreateSubKey("old\\inner").Close();

            Completed(Run("DeleteKey", "old", "Key", key));

            Assert.Null(Open(key + "\\old"));
        }

        [Fact]
        public void RenameKeyMovesTheTreeWithItsValues()
        {
            string key = NewKey();
            using (var old = Open(key).CreateSubKey("old\\inner"))
            {
                old.SetValue("Bytes", new byte[] { 1, 2 }, RegistryValueKind.Binary);
            }

            Completed(Run("RenameKey", "new", "Key", key + "\\old"));

            Assert.Null(Open(key + "\\old"));
            using (var inner = Open(key + "\\new\\inner"))
            {
                Assert.Equal(RegistryValueKind.Binary, inner.GetValueKind("Bytes"));
                Assert.Equal(new byte[] { 1, 2 }, (byte[])inner.GetValue("Bytes"));
            }
        }

        [Theory]
        [InlineData("ExpandString", "%SystemRoot%\\x", "%SystemRoot%\\x")]
        [InlineData("DWord", "4294967295", "4294967295")]
        [InlineData("QWord", "18446744073709551615", "18446744073709551615")]
        [InlineData("Binary", "00FF10", "00FF10")]
        [InlineData("MultiString", "a\nb", "a\nb")]
        public void NewValueStoresTheKindAndGetKeyShowsItsData(string kind, string data, string shown)
        {
            string key = NewKey();

            Completed(Run("NewValue", "v", "Key", key, "ValueType", kind, "ValueData", data));

            var response = Request("RegistryController", "GetKey", "{'globalParameters':[],'targets':[{'targetId':'" + key.Replace("\\", "\\\\") + "'}]}");
            var value = Extended(response)["Data"][0]["keyValueList"].Single();
            Assert.Equal(kind, (string)value["valueType"]);
            Assert.Equal(shown, (string)value["valueData"]);
        }

        [Fact]
        public void SetValueDataKeepsTheKind()
        {
            string key = NewKey();
            Open(key).SetValue("n", 1, RegistryValueKind.DWord);

            Completed(Run("SetValueData", "n", "Key", key, "ValueData", "42"));

            using (var k = Open(key))
            {
                Assert.Equal(RegistryValueKind.DWord, k.GetValueKind("n"));
                Assert.Equal(42, k.GetValue("n"));
            }
        }

        [Fact]
        public void DeleteValueRemovesIt()
        {
            string key = NewKey();
            Open(key).SetValue("gone", "x");

            Completed(Run("DeleteValue", "gone", "Key", key));

            Assert.Null(Open(key).GetValue("gone"));
        }

        [Fact]
        public void RenameValueKeepsKindAndData()
        {
            string key = NewKey();
            Open(key).SetValue("old", new[] { "a", "b" }, RegistryValueKind.MultiString);

            Completed(Run("RenameValue", "new", "Key", key, "ValueName", "old"));

            using (var k = Open(key))
            {
                Assert.Null(k.GetValue("old"));
                Assert.Equal(RegistryValueKind.MultiString, k.GetValueKind("new"));
                Assert.Equal(new[] { "a", "b" }, (string[])k.GetValue("new"));
            }
        }

        [Fact]
        public void InUseDataFailsWithTheMessageWhereTheHandleTableCannotBeRead()
        {
            var result = Run("InUseData", "all");

            Assert.Equal("Failed", (string)result["status"]);
            Assert.StartsWith("Cannot read the handle table", (string)result["statusDetail"]);
        }

        [Theory]
        [InlineData("NewKey", "child", null, null, null, "Action NewKey, one of the parameters is empty: Key , SubKey child.")]
        [InlineData("NewValue", "v", "", "ValueType", "", "Action NewValue, one of the parameters is empty: Key {0}, ValueName v, ValueType , ValueData .")]
        [InlineData("NewKey", "child", "\\missing", null, null, "Key {0}\\missing does not exist.")]
        [InlineData("NewKey", "exists", "", null, null, "Key exists already exists in key {0}.")]
        [InlineData("DeleteKey", "missing", "", null, null, "Key {0}\\missing does not exist.")]
        [InlineData("RenameKey", "exists", "\\other", null, null, "Key {0}\\exists already exists.")]
        [InlineData("SetValueData", "missing", "", "ValueData", "1", "Value missing does not exist in key {0}.")]
        [InlineData("SetValueData", "number", "", "ValueData", "x", "Input string was not in a correct format.")]
        [InlineData("RenameValue", "new", "", "ValueName", "missing", "Value missing does not exist in key {0}.")]
        [InlineData("DeleteValue", "missing", "", null, null, "Value missing does not exist in key {0}.")]
        [InlineData("GetKey", "HKEY_LOCAL_MACHINE\\SOFTWARE\\i5missing", "", null, null, "Key HKEY_LOCAL_MACHINE\\SOFTWARE\\i5missing does not exist or cannot be read.")]
        public void ActionsFailWithTheirMessage(string action, string target, string keySuffix, string name, string value, string message)
        {
            string key = NewKey();
            using (var k = Open(key))
            {
                k.CreateSubKey("exists").Close();
                k.CreateSubKey("other").Close();
                k.SetValue("number", 1, RegistryValueKind.DWord);
            }
            var parameters = new[] { "Key", keySuffix == null ? "" : key + keySuffix, name ?? "Depth", value ?? "1" };

            var result = Run(action, target, parameters);

            Assert.Equal("Failed", (string)result["status"]);
            Assert.Equal(string.Format(message, key), (string)result["statusDetail"]);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static ReactiveManagement.Tests.AgentHarness;

namespace ReactiveManagement.Tests
{
    public class FileSystemTests
    {
        private const string Feature = "FileSystemController";

        /// <summary>A new folder holding the given files (relative paths), each containing its own full path.</summary>
        private static string NewFolder(params string[] files)
        {
            string folder = Path.Combine(WorkFolder, "fs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in files)
            {
                string full = Path.Combine(folder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllText(full, full);
            }
            return folder;
        }

        private static object P(string name, string value)
        {
            return new { paramName = name, paramValue = value };
        }

        private static object T(string id, params object[] parameters)
        {
            return new { targetId = id, parameters };
        }

        private static string Json(IEnumerable<object> globals, params object[] targets)
        {
            return JsonConvert.SerializeObject(new { globalParameters = globals, targets = targets.Length == 0 ? null : targets });
        }

        private static JToken Target(JArray results, string id)
        {
            return results.Single(r => (string)r["target"] == id);
        }

        private static string Param(JToken result, string name)
        {
            return (string)result["parameters"].SingleOrDefault(p => (string)p["paramName"] == name)?["paramValue"];
        }

        private static string LogFile()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "test-" + Guid.NewGuid().ToString("N") + ".log");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            File.WriteAllText(log, "log line " + log);
            return log;
        }

        [Fact]
        public void ListGivesTheDrivesWithTheFolderTreeDownToDepth()
        {
            string folder = NewFolder("top.txt", "sub/inner.txt", "sub/deep/x.txt");

            var response = Request(Feature, "List", Json(new[] { P("path", folder), P("depth", "2") }));

            Assert.Equal("Completed", response.Status);
            var drive = Extended(response)["Data"].Single(d => d["entryList"].HasValues);
            Assert.Equal(Path.GetPathRoot(folder), (string)drive["name"]);
            var tree = drive["entryList"];
            Assert.Equal(folder, (string)tree["commonProperty"]["name"]);
            var top = tree["fileList"].Single();
            Assert.Equal("top.txt", (string)top["commonProperty"]["name"]);
            Assert.Equal(new FileInfo(Path.Combine(folder, "top.txt")).Length, (long)top["size"]);
            var sub = tree["entryList"].Single();
            Assert.Equal("sub", (string)sub["commonProperty"]["name"]);
            Assert.True((bool)sub["expandable"]);
            Assert.Equal("inner.txt", (string)sub["fileList"].Single()["commonProperty"]["name"]);
            var deep = sub["entryList"].Single();
            Assert.True((bool)deep["expandable"]);
            Assert.False(deep["fileList"].HasValues);
        }

        [Fact]
        public void UploadWritesTheOfferedFileUnderPathAndFailsForAnUnofferedOne()
        {
            string folder = NewFolder();
            string offered = Path.Combine(NewFolder("offered.bin"), "offered.bin");

            var response = Request(Feature, "Upload", Json(new[] { P("path", folder), P("transferUUID", Server.Offer(offered)) }, T("copy.bin")));

            Assert.Equal("Completed", response.Status);
            Assert.Equal(File.ReadAllText(offered), File.ReadAllText(Path.Combine(folder, "copy.bin")));

            var unoffered = Request(Feature, "Upload", Json(new[] { P("path", folder), P("transferUUID", Guid.NewGuid().ToString()) }, T("none.bin")));

            Assert.Equal("Failed", unoffered.Status);
            Assert.Contains("404", (string)Results(unoffered).Single()["statusDetail"]);
            Assert.False(File.Exists(Path.Combine(folder, "none.bin")));
        }

        [Fact]
        public void CopySettlesEachConflictByItsMode()
        {
            string source = NewFolder("a.txt", "b.txt", "c.txt", "d/e.txt");
            string dest = NewFolder("a.txt", "b.txt", "c.txt");
            Func<string, object> mode = m => P("conflictMode", m);

            var response = Request(Feature, "Copy", Json(new[] { P("path", dest), P("sourcePath", source) },
                T("a.txt", mode("rename")), T("b.txt", mode("skip")), T("c.txt", mode("error")), T("d", mode("rename"))));

            Assert.Equal("CompletedWithError", response.Status);
            var results = Results(response);
            var renamed = Target(results, "a.txt");
            Assert.Equal("Completed", (string)renamed["status"]);
            Assert.Equal("rename", Param(renamed, "detail"));
            Assert.Equal("a (1).txt", Param(renamed, "newFileName"));
            Assert.Equal(Path.Combine(source, "a.txt"), File.ReadAllText(Path.Combine(dest, "a (1).txt")));
            Assert.Equal(Path.Combine(dest, "a.txt"), File.ReadAllText(Path.Combine(dest, "a.txt")));
            var skipped = Target(results, "b.txt");
            Assert.Equal("Completed", (string)skipped["status"]);
            Assert.Equal("skip", Param(skipped, "detail"));
            Assert.Equal(Path.Combine(dest, "b.txt"), File.ReadAllText(Path.Combine(dest, "b.txt")));
            var refused = Target(results, "c.txt");
            Assert.Equal("Failed", (string)refused["status"]);
            Assert.Equal(Path.Combine(dest, "c.txt") + " already exists.", (string)refused["statusDetail"]);
            var folder = Target(results, "d");
            Assert.Equal("Completed", (string)folder["status"]);
            Assert.Null(Param(folder, "detail"));
            Assert.Equal(Path.Combine(source, "d", "e.txt"), File.ReadAllText(Path.Combine(dest, "d", "e.txt")));
        }

        [Fact]
        public void RenameMovesTheItemUnlessTheNewNameIsTaken()
        {
            string folder = NewFolder("old.txt", "taken.txt", "dir/x.txt");

            var response = Request(Feature, "Rename", Json(new[] { P("path", folder), P("sourcePath", "old.txt") }, T("new.txt")));

            Assert.Equal("Completed", response.Status);
            Assert.False(File.Exists(Path.Combine(folder, "old.txt")));
            Assert.Equal(Path.Combine(folder, "old.txt"), File.ReadAllText(Path.Combine(folder, "new.txt")));

            var taken = Request(Feature, "Rename", Json(new[] { P("path", folder), P("sourcePath", "dir") }, T("taken.txt")));

            Assert.Equal("Failed", taken.Status);
            Assert.Equal(Path.Combine(folder, "taken.txt") + " already exists.", (string)Results(taken).Single()["statusDetail"]);
            Assert.True(Directory.Exists(Path.Combine(folder, "dir")));
        }

        [Fact]
        public void DeleteElementAnswersQuicklyThenDeletesFilesAndFolders()
        {
            string folder = NewFolder("f.txt", "d/g.txt");

            string uuid = Server.Send(Feature, "DeleteElement", Json(new[] { P("path", folder) }, T("f.txt"), T("d"), T("missing")));

            var quick = Results(Server.WaitForResponse(uuid, TimeSpan.FromSeconds(60), r => r.Status == "InProgress"));
            Assert.Equal(new[] { "InProgress", "InProgress", "Failed" }, quick.Select(r => (string)r["status"]));
            Assert.Equal("Ready to delete " + Path.Combine(folder, "f.txt") + ".", (string)Target(quick, "f.txt")["statusDetail"]);
            Assert.Equal(Path.Combine(folder, "missing") + " does not exist.", (string)Target(quick, "missing")["statusDetail"]);
            var final = Server.WaitForResponse(uuid, TimeSpan.FromSeconds(60));
            Assert.Equal("CompletedWithError", final.Status);
            Assert.False(File.Exists(Path.Combine(folder, "f.txt")));
            Assert.False(Directory.Exists(Path.Combine(folder, "d")));
        }

        [Fact]
        public void DownloadSendsEachFileToTheServer()
        {
            string folder = NewFolder("one.txt", "two.txt");
            string transfer = Guid.NewGuid().ToString();

            var response = Request(Feature, "Download", Json(new[] { P("path", folder), P("transferUUID", transfer) }, T("one.txt"), T("two.txt")));

            Assert.Equal("Completed", response.Status);
            foreach (string name in new[] { "one.txt", "two.txt" })
            {
                Assert.Equal(Path.Combine(folder, name), File.ReadAllText(Path.Combine(Server.Folder, transfer, name)));
            }
        }

        [Fact]
        public void LogRetrievalSendsTheAgentLogs()
        {
            string log = LogFile();
            string transfer = Guid.NewGuid().ToString();

            var response = Request(Feature, "LogRetrieval", Json(new[] { P("transferUUID", transfer) }, T("agent")));

            Assert.Equal("Completed", response.Status);
            Assert.Equal(File.ReadAllText(log), File.ReadAllText(Path.Combine(Server.Folder, transfer, Path.GetFileName(log))));
        }

        [Fact]
        public void FailedLogTransferIsReportedToTheServer()
        {
            LogFile();
            string transfer = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Server.Folder);
            File.WriteAllText(Path.Combine(Server.Folder, transfer), "a file where the transfer's folder would go");

            var response = Request(Feature, "LogRetrieval", Json(new[] { P("transferUUID", transfer) }, T("agent")));

            Assert.Equal("Failed", response.Status);
            string detail = (string)Results(response).Single()["statusDetail"];
            Assert.StartsWith("RetrieveLogs caught Exception: ", detail);
            Assert.Contains("failed log transfer: " + detail, File.ReadAllText(Path.Combine(Server.Folder, "errors.log")));
        }

        [Theory]
        [InlineData("Download", "transferUUID", "MessageUUID , path {0} or target list is empty.")]
        [InlineData("Upload", "transferUUID", "MessageUUID  or file path {0} is empty.")]
        [InlineData("LogRetrieval", "transferUUID", "MessageUUID  or target is empty.")]
        [InlineData("DeleteElement", "path", "Parameter path  is empty.")]
        public void MissingParametersAreAnsweredWithTheCodesMessages(string action, string missing, string message)
        {
            string folder = NewFolder("f.txt");
            var globals = new List<object>();
            if (missing != "path")
            {
                globals.Add(P("path", folder));
            }
            if (missing != "transferUUID")
            {
                globals.Add(P("transferUUID", "x"));
            }

            var response = Request(Feature, action, Json(globals, T("f.txt")));

            Assert.Equal("Failed", response.Status);
            var result = Results(response).Single();
            Assert.Equal("f.txt", (string)result["target"]);
            Assert.Equal(string.Format(message, folder), (string)result["statusDetail"]);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.ReactiveManagement;
using Xunit;
using static ReactiveManagement.Tests.AgentHarness;

namespace ReactiveManagement.Tests
{
    public class TransportTests
    {
        [Fact]
        public void RequestCarriedThroughToItsResponse()
        {
            var response = Request("RegistryController", "Frobnicate", "{'globalParameters':[],'targets':[{'targetId':'a'},{'targetId':'b'}]}");

            Assert.Equal("Failed", response.Status);
            var results = Results(response);
            Assert.Equal(new[] { "a", "b" }, results.Select(r => (string)r["target"]));
            Assert.All(results, r => Assert.Equal("Registry action Unknown is invalid.", (string)r["statusDetail"]));
        }

        [Fact]
        public void ParseRequestRefusesAMalformedMessage()
        {
            Assert.Throws<FormatException>(() => ReactiveManagementUtil.ParseRequest("<message><body>{}</body>"));
            Assert.Throws<FormatException>(() => ReactiveManagementUtil.ParseRequest("<message><body>{}</body></message>"));
        }

        [Fact]
        public void ResponseLargerThanOneChunkArrivesWhole()
        {
            var request = new ReactiveActionParameters { FeatureString = "Overview", ActionString = "List", Uuid = Guid.NewGuid().ToString() };
            string big = new string('x', 200 * 1024);
            var server = Server;
            new OngoingControllerAction(request).SubmitResponse(new FeatureActionResult { Status = "Completed", CompleteCount = "1", ActionResultJson = "{}", ExtendedResponse = big });

            var response = server.WaitForResponse(request.Uuid, TimeSpan.FromSeconds(30));
            Assert.Equal(big, response.ExtendedResponse);
        }

        [Fact]
        public void ActionPastTheTimeLimitIsReportedTerminated()
        {
            var server = Server;
            XDocument config = XDocument.Load(GetConfigItem.AgentConfigPath);
            XElement limit = config.Root.Element("ReactiveConfig").Element("DirectSupportActionTimeout");
            string minutes = limit.Value;
            limit.Value = "0";
            config.Save(GetConfigItem.AgentConfigPath);
            try
            {
                var response = Request("CommandPrompt", "Start", "{'globalParameters':[{'paramName':'timeout','paramValue':'10'}],'targets':[{'targetId':'sleep 3'}]}", 10);

                Assert.Equal("FailedTerminated", response.Status);
            }
            finally
            {
                limit.Value = minutes;
                config.Save(GetConfigItem.AgentConfigPath);
            }
        }

        [Fact]
        public void RestartReportsUnansweredRequestsAsCrashedAndResendsStoredResponses()
        {
            var server = Server;
            var logger = new AgentLog(log4net.LogManager.GetLogger(typeof(TransportTests)));
            string crashed = Guid.NewGuid().ToString(), stored = Guid.NewGuid().ToString();
            Func<string, XmlRequest> request = uuid => new XmlRequest
            {
                startTimeStamp = "2000-01-01 00:00:00",
                action = new ReactiveActionParameters
                {
                    FeatureString = "ServiceController", ActionString = "Start", Uuid = uuid,
                    RequestJsonGeneric = new RequestJson { Targets = new[] { new Target { TargetId = "svc" } } }
                }
            };
            var withResponse = request(stored);
            withResponse.endTimeStamp = "2000-01-01 00:00:01";
            withResponse.response = new FeatureActionResult { Status = "Completed", CompleteCount = "1", ActionResultJson = "{\"result\":[]}", ExtendedResponse = "stored" };
            XmlFileHelper.AppendToXMLFile(ReactiveXMLParams.xmlRequestFileFullPath, request(crashed), logger);
            XmlFileHelper.AppendToXMLFile(ReactiveXMLParams.xmlRequestFileFullPath, withResponse, logger);

            AgentActionMessageHandler.Instance.ReportOngoingRequestResults(true);

            var crashedResponse = server.WaitForResponse(crashed, TimeSpan.FromSeconds(30));
            Assert.Equal("FailedCrashed", crashedResponse.Status);
            Assert.Equal("svc", (string)Results(crashedResponse).Single()["target"]);
            Assert.Equal("Unknown", (string)Results(crashedResponse).Single()["status"]);
            var storedResponse = server.WaitForResponse(stored, TimeSpan.FromSeconds(30));
            Assert.Equal("Completed", storedResponse.Status);
            Assert.Equal("stored", storedResponse.ExtendedResponse);
            // The agent removes the record once its send has returned, just after the Supervisor has the response.
            for (int i = 0; i < 50 && File.ReadAllText(ReactiveXMLParams.xmlRequestFileFullPath).Contains(crashed); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.DoesNotContain(crashed, File.ReadAllText(ReactiveXMLParams.xmlRequestFileFullPath));
        }
    }
}

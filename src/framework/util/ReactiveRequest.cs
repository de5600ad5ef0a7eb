using System.Xml.Serialization;
using Newtonsoft.Json;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// One request of the server, as ReactiveManagementUtil.ParseRequest reads it from the message.
    /// </summary>
    public class ReactiveActionParameters
    {
        public string FeatureString { get; set; }
        public string ActionString { get; set; }
        public string Uuid { get; set; }
        public string JsonReq { get; set; }
        public RequestJson RequestJsonGeneric { get; set; }
    }

    /// <summary>
    /// The body of a request: {"globalParameters":[…],"targets":[…]}.
    /// </summary>
    public class RequestJson
    {
        [JsonProperty("globalParameters")]
        public Parameter[] GlobalParameters { get; set; }

        [JsonProperty("targets")]
        public Target[] Targets { get; set; }
    }

    public class Target
    {
        [JsonProperty("targetId")]
        public string TargetId { get; set; }

        [JsonProperty("parameters")]
        public Parameter[] Parameters { get; set; }
    }

    public class Parameter
    {
        [JsonProperty("paramName")]
        public string ParamName { get; set; }

        [JsonProperty("paramValue")]
        public string ParamValue { get; set; }
    }

    /// <summary>
    /// The result of an action on one target.
    /// </summary>
    public class Result
    {
        [JsonProperty("target")]
        public string Target { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("statusDetail")]
        public string StatusDetail { get; set; }

        [JsonProperty("parameters")]
        public Parameter[] Parameters { get; set; }
    }

    /// <summary>
    /// The result JSON of a response: {"result":[…]}.
    /// </summary>
    public class RTResponse
    {
        [JsonProperty("result")]
        public Result[] Result { get; set; }
    }

    public class FeatureActionResult
    {
        public string Status { get; set; }
        public string CompleteCount { get; set; }
        public string ExtendedResponse { get; set; }
        public string ActionResultJson { get; set; }
    }

    /// <summary>
    /// A request as recorded in ReactiveRequests.xml until its response is sent.
    /// </summary>
    public class XmlRequest
    {
        public string startTimeStamp;
        public string endTimeStamp;

        [XmlElement("ReactiveActionParameters")]
        public ReactiveActionParameters action;

        [XmlElement("FeatureActionResult")]
        public FeatureActionResult response;
    }

    public static class ReactiveXMLParams
    {
        public static string xmlRequestFileSubDirFullPath;
        public static string xmlRequestFileFullPath;
    }
}

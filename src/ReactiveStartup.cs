using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace dradaria.agent.ReactiveManagement
{
    public class ReactiveStartup
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("userSID")]
        public string UserSID { get; set; }
        [JsonProperty("userName")]
        public string UserName { get; set; }
        [JsonProperty("applicationID")]
        public string ApplicationID { get; set; }
        [JsonProperty("pID")]
        public string PID { get; set; }
        [JsonProperty("parentPID")]
        public string ParentPID { get; set; }
        [JsonProperty("publisher")]
        public string Publisher { get; set; }
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
        [JsonProperty("startupImpact")]
        [JsonConverter(typeof(StringEnumConverter))]
        public StartupImpactType StartupImpact { get; set; }
        [JsonProperty("startupType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public StartupType StartupType { get; set; }
        [JsonProperty("disk")]
        public uint DiskIO { get; set; }
        [JsonProperty("cPU")]
        public uint CPU { get; set; }
        [JsonProperty("runningNow")]
        public bool RunningNow { get; set; }
        [JsonProperty("disabledTime")]
        public string DisabledTime { get; set; }
        [JsonProperty("commandLine")]
        public string CommandLine { get; set; }
    }
}

using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace dradaria.agent.ReactiveManagement
{
    public class KeyValue
    {
        [JsonProperty("valueName")]
        public string ValueName { get; set; }
        [JsonProperty("valueType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RegistryValueKind ValueType { get; set; }
        [JsonProperty("valueData")]
        public string ValueData { get; set; }
    }

    public class RegistryKeys
    {
        [JsonProperty("keyName")]
        public string KeyName { get; set; }
        [JsonProperty("subKeys")]
        public RegistryKeys[] SubKeys { get; set; }
        [JsonProperty("keyValueList")]
        public KeyValue[] KeyValueList { get; set; }
        [JsonProperty("expandable")]
        public bool Expandable { get; set; }
    }

    public class RegistryInUseList
    {
        [JsonProperty("registryKeys")]
        public RegistryKeys[] RegistryKeys { get; set; }
        [JsonProperty("property")]
        public Property[] Property { get; set; }
    }

    public class RegProcess
    {
        [JsonProperty("processName")]
        public string ProcessName { get; set; }
        [JsonProperty("processId")]
        public string ProcessId { get; set; }
    }

    public class RegistryInUseKeys
    {
        [JsonProperty("registryKeyPath")]
        public string RegistryKeyPath { get; set; }
        [JsonProperty("processes")]
        public RegProcess[] RegProcess { get; set; }
    }

    public class RegistryList
    {
        [JsonProperty("registryInUseKeys")]
        public RegistryInUseKeys[] RegistryInUseKeys { get; set; }
        [JsonProperty("property")]
        public Property[] Property { get; set; }
    }
}

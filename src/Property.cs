/*
 * A name/value pair of strings, serialized to JSON under the keys propertyName and propertyValue.
 */
using Newtonsoft.Json;

namespace dradaria.agent.ReactiveManagement
{
    public class Property {

        [JsonProperty("propertyName")]
        public string PropertyName { get; set; }

        [JsonProperty("propertyValue")]
        public string PropertyValue { get; set; }
    }
}

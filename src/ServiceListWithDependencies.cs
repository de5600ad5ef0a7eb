/*
 * JSON envelope holding the service inventory under "service" plus an optional "property" array of
 * name/value pairs.
 */
using Newtonsoft.Json;

namespace dradaria.agent.ReactiveManagement
{
    public class ServiceListWithDependencies
    {
        [JsonProperty("service")]
        public ServiceWithDependencies[] Service
        {
            get;
            set;
        }

        [JsonProperty("property")]
        public Property[] Property
        {
            get;
            set;
        }
    }
}

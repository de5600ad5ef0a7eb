/*
 * Holds one service's entry in the inventory that GetResponseData builds, serialized with
 * camelCase JSON keys. Status is written as its enum name through StringEnumConverter, for example
 * "StartPending" rather than a number. The Accept flags are derived from the service's state and
 * WMI capabilities, and are all false for disabled or excluded services.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ServiceProcess;

namespace dradaria.agent.ReactiveManagement
{
    public class ServiceWithDependencies
    {
        [JsonProperty("displayName")]
        public string DisplayName
        {
            get;
            set;
        }

        [JsonProperty("serviceName")]
        public string ServiceName
        {
            get;
            set;
        }

        [JsonProperty("serviceType")]
        public string ServiceType
        {
            get;
            set;
        }

        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ServiceControllerStatus Status
        {
            get;
            set;
        }

        /// <summary>
        /// Account name from Utility.GetServiceLogOnNamebySID; only the exact value "LocalSystem"
        /// leads to an AllowInteract lookup.
        /// </summary>
        [JsonProperty("logOnAs")]
        public string LogOnAs
        {
            get;
            set;
        }

        [JsonProperty("allowInteract")]
        public bool AllowInteract
        {
            get;
            set;
        }

        [JsonProperty("path")]
        public string Path
        {
            get;
            set;
        }

        /// <summary>
        /// The WMI StartMode text, or "AutoDelay" when delayed automatic start is detected.
        /// </summary>
        [JsonProperty("startupType")]
        public string StartupType
        {
            get;
            set;
        }

        /// <summary>
        /// Kept as text because stringConvert stores each WMI value as a string.
        /// </summary>
        [JsonProperty("processId")]
        public string ProcessId
        {
            get;
            set;
        }

        [JsonProperty("description")]
        public string Description
        {
            get;
            set;
        }

        [JsonProperty("acceptStop")]
        public bool AcceptStop
        {
            get;
            set;
        }

        [JsonProperty("acceptPause")]
        public bool AcceptPause
        {
            get;
            set;
        }

        [JsonProperty("acceptStart")]
        public bool AcceptStart
        {
            get;
            set;
        }

        [JsonProperty("acceptRestart")]
        public bool AcceptRestart
        {
            get;
            set;
        }

        [JsonProperty("acceptResume")]
        public bool AcceptResume
        {
            get;
            set;
        }

        /// <summary>
        /// Display names of services that depend on this one, sorted; null when none do.
        /// </summary>
        [JsonProperty("dependencies")]
        public string[] Dependencies
        {
            get;
            set;
        }
    }
}

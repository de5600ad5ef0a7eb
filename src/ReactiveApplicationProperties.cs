/*
 * Holds one installed application as reported to the server, serialized under the camelCase names
 * in its JsonProperty attributes; GetApplicationListByKey fills it from one uninstall registry
 * key.
 */
using System;
using System.ServiceProcess;
using Newtonsoft.Json;

using dradaria.agent.framework.util;


namespace dradaria.agent.ReactiveManagement
{
    public class ReactiveApplication
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// The full registry key path of the entry, which UninstallApplication takes back as its
        /// target.
        /// </summary>
        [JsonProperty("applicationID")]
        public string ApplicationID { get; set; }

        [JsonProperty("publisher")]
        public string Publisher { get; set; }

        [JsonProperty("installDate")]
        public string InstallDate { get; set; }

        [JsonProperty("size")]
        public uint Size { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("installLocation")]
        public string InstallLocation { get; set; }

        [JsonProperty("silentUninstall")]
        public bool SilentUninstall { get; set; }

        [JsonProperty("patchGUID")]
        public string PatchGUID { get; set; }

        [JsonProperty("updateLink")]
        public string UpdateLink { get; set; }
    }
}

namespace dradaria.agent.framework.PatchManagement.Objects
{
    public class ThirdPartyPatch
    {
        public string RegistryKeyName { get; set; }
        public string InstalledVersion { get; set; }
        public string InstallerUrl { get; set; }
        public string PatchGuid { get; set; }
    }
}

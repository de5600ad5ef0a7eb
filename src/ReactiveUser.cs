using Newtonsoft.Json;

namespace dradaria.agent.ReactiveManagement
{
    public class ReactiveUser
    {
        [JsonProperty("userSID")]
        public string userSID { get; set; }

        [JsonProperty("userName")]
        public string userName { get; set; }

        [JsonProperty("isLogin")]
        public bool isLogin { get; set; }

        [JsonProperty("isConsoleSession")]
        public bool isConsoleSession { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.util
{
    public class GetLastLoggedInUser
    {
        public enum WTS_CONNECTSTATE_CLASS
        {
            Active, Connected, ConnectQuery, Shadow, Disconnected, Idle, Listen, Reset, Down, Init
        }

        public class userLoggedInfo
        {
            public string domainUserName;
            public WTS_CONNECTSTATE_CLASS connectState;
            public bool consoleSession;
        }

        public GetLastLoggedInUser(AgentLog logger) { throw new NotImplementedException("issue 6"); }
        public List<userLoggedInfo> ListUsers(string host) { throw new NotImplementedException("issue 6"); }
    }
}

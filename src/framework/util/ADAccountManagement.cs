using System;
using System.DirectoryServices.AccountManagement;

namespace dradaria.agent.framework.util
{
    public class ADAccountManagement
    {
        public ADAccountManagement(string domain, string user, string password) { throw new NotImplementedException("issue 6"); }
        public UserPrincipal GetUser(string userName) { throw new NotImplementedException("issue 6"); }
        public bool UnlockUserAccount(string userName) { throw new NotImplementedException("issue 6"); }
        public bool DeleteUser(string userName, ref string msg, AgentLog logger) { throw new NotImplementedException("issue 6"); }
        public bool EnableUserAccount(string userName, bool enable, ref string msg, AgentLog logger) { throw new NotImplementedException("issue 6"); }
    }
}

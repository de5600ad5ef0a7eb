using System;
using System.DirectoryServices.AccountManagement;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// The user accounts of an Active Directory domain (null: the domain of this machine), bound with the given
    /// account (null: the agent's own).
    /// </summary>
    public class ADAccountManagement
    {
        private readonly string _domain;
        private readonly string _user;
        private readonly string _password;

        public ADAccountManagement(string domain, string user, string password)
        {
            _domain = domain;
            _user = user;
            _password = password;
        }

        /// <summary>The user by logon name, or null when the domain has none.</summary>
        public UserPrincipal GetUser(string userName)
        {
            PrincipalContext context = new PrincipalContext(ContextType.Domain, _domain, _user, _password);
            return UserPrincipal.FindByIdentity(context, userName);
        }

        public void UnlockUserAccount(string userName)
        {
            GetExistingUser(userName).UnlockAccount();
        }

        public bool DeleteUser(string userName, ref string msg, AgentLog logger)
        {
            bool isDeleted = false;
            try
            {
                GetExistingUser(userName).Delete();
                isDeleted = true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                logger.ErrorFormat("DeleteUser=> {0} caught exception: {1}", userName, ex.Message);
            }
            return isDeleted;
        }

        public bool EnableUserAccount(string userName, bool enable, ref string msg, AgentLog logger)
        {
            bool isDone = false;
            try
            {
                UserPrincipal user = GetExistingUser(userName);
                user.Enabled = enable;
                user.Save();
                isDone = true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                logger.ErrorFormat("EnableUserAccount=> {0} {1} caught exception: {2}", userName, enable, ex.Message);
            }
            return isDone;
        }

        private UserPrincipal GetExistingUser(string userName)
        {
            UserPrincipal user = GetUser(userName);
            if (user == null)
            {
                throw new ArgumentException(string.Format("User {0} was not found in the domain.", userName));
            }
            return user;
        }
    }
}

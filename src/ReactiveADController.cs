using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using dradaria.agent.framework.util;
using dradaria.agent.framework;
using System.IO;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace dradaria.agent.ReactiveManagement
{
    /// <summary>
    /// Controller for AD.
    /// </summary>
    class ReactiveADController : IReactiveToolController
    {
        private static readonly AgentLog _vLogger = new AgentLog(log4net.LogManager.GetLogger(typeof(ADControllerAction)));

        private const int UF_ACCOUNTDISABLE = 0x0002;
        private const int UF_LOCKOUT = 0x0010;
        private const int UF_PASSWD_CANT_CHANGE = 0x0040;
        private const int UF_DONT_EXPIRE_PASSWD = 0x10000;

        #region IReactiveToolController Members

        /// <summary>
        /// Get response data.
        /// </summary>
        /// <returns>Response data without domain users.</returns>
        public object GetResponseData(out String returnMessage)
        {
            returnMessage = String.Empty;
            object vDataObject = null;
            try
            {
                vDataObject = new ResponseData
                {
                    Data = null
                };
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;
            }
            return vDataObject;
        }
        #endregion

        public List<DomainUser> GetADUserList(string domainPath, out String returnMessage)
        {
            _vLogger.Debug("Stating GetADUserList");
            returnMessage = null;
            List<DomainUser> _vResult = new List<DomainUser>();

            try
            {
                using (PrincipalContext vPrincipalContext = new PrincipalContext(ContextType.Domain, domainPath))
                {

                    using (PrincipalSearcher vPrincipalSearcher = new PrincipalSearcher(new UserPrincipal(vPrincipalContext)))
                    {
                        using (PrincipalSearchResult<Principal> results = vPrincipalSearcher.FindAll())
                        {
                            foreach (var result in results)
                            {
                                string vAccount = result.SamAccountName;
                                result.Dispose();
                                DomainUser _vDomainUser = GetOneADUser(domainPath, vAccount);

                                if (_vDomainUser != null)
                                {
                                    _vResult.Add(_vDomainUser);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                returnMessage = String.Format("GetADUsers => caught exception: {0}", ex.Message);
                _vLogger.ErrorFormat(returnMessage);
                _vLogger.Info("Using fallback method");
                _vResult = GetADUserListFallback(domainPath, out returnMessage);
            }
            _vLogger.Debug("Ending GetADUserList");
            return _vResult;
        }

        public List<DomainUser> GetADUserListFallback(string domainPath, out String returnMessage)
        {
            _vLogger.Debug("Stating GetADUserListFallback");
            List<DomainUser> _vResult = new List<DomainUser>();
            try
            {
                string _vCurrentDomainPath = GetCurrentDomainPath(domainPath);
                _vLogger.Info("AD get domain path for: " + _vCurrentDomainPath);

                using (DirectoryEntry entry = new DirectoryEntry(_vCurrentDomainPath))
                using (DirectorySearcher mySearcher = new DirectorySearcher(entry))
                {
                    _vLogger.Info("Directory entry created: " + entry.Name);

                    mySearcher.Filter = "(&(objectCategory=person)(objectClass=user))";
                    _vLogger.Info("Directory Filter created: " + mySearcher.Filter);

                    using (SearchResultCollection results = mySearcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            _vResult.Add(GetOneADUser(result, entry));
                        }
                    }
                }
                returnMessage = "success";
            }
            catch (Exception ex)
            {
                _vLogger.Info("Error during retrieving user account: {0}", ex);
                returnMessage = ex.Message;
            }
            return _vResult;
        }

        private string GetCurrentDomainPath(string domainPath)
        {
            _vLogger.Info("DomainPath = " + domainPath);
            string[] DomainPath = domainPath.Split('.');
            string _vDomainName = string.Empty;
            for (int i = 0; i < DomainPath.Length; i++)
            {
                if (i == 0)
                    _vDomainName = "DC=" + DomainPath[i];
                else
                    _vDomainName = _vDomainName + ",DC=" + DomainPath[i];
            }
            _vLogger.Info("LDAP Domain name:" + _vDomainName);
            return "LDAP://" + _vDomainName;
        }

        /// <summary>
        /// Get one AD user.
        /// </summary>
        /// <param name="userName">User name.</param>
        /// <returns>one user.</returns>
        public DomainUser GetOneADUser(String DomainPath,string userName)
        {
            DomainUser _vDomainUser = null;
            try
            {
                ADAccountManagement vADAccountManagement = new ADAccountManagement(DomainPath, null, null);
                UserPrincipal vUser = vADAccountManagement.GetUser(userName);
                if (vUser != null)
                {
                    _vDomainUser = new DomainUser();
                    _vDomainUser.UserName = vUser.Name;
                    _vDomainUser.FirstName = vUser.GivenName;
                    _vDomainUser.LastName = vUser.Surname;
                    _vDomainUser.DisplayName = vUser.DisplayName;
                    _vDomainUser.Description = vUser.Description;
                    _vDomainUser.LogonName = vUser.SamAccountName;
                    _vDomainUser.CantChangePassword = vUser.UserCannotChangePassword;
                    _vDomainUser.PasswordNeverExpires = vUser.PasswordNeverExpires;
                    _vDomainUser.UserLogonScriptPath = vUser.ScriptPath;
                    _vDomainUser.HomeFolderConnectSettings = vUser.HomeDrive;
                    _vDomainUser.HomeDirectory = vUser.HomeDirectory;
                    _vDomainUser.AccountDisabled = !(vUser.Enabled ?? false);
                    _vDomainUser.AccountLocked = vUser.IsAccountLockedOut();

                    if (vUser.GetUnderlyingObjectType() == typeof(DirectoryEntry))
                    {
                        DirectoryEntry vUserDirectoryEntry = vUser.GetUnderlyingObject() as DirectoryEntry;

                        if (vUserDirectoryEntry.Properties["profilePath"] != null && vUserDirectoryEntry.Properties["profilePath"].Value != null)
                        {
                            _vDomainUser.UserProfilePath = vUserDirectoryEntry.Properties["profilePath"].Value.ToString();
                        }
                        _vDomainUser.GroupMembership = GetADGroups(vUserDirectoryEntry);
                    }
                    if (vUser.LastLogon.HasValue)
                    {
                        DateTime vLastLogon = vUser.LastLogon.Value;
                        _vDomainUser.LastLogonTime = vLastLogon.ToString("o");
                    }

                    if (vUser.AccountExpirationDate == null)
                    {
                        _vDomainUser.AccountNeverExpire = true;
                    }
                    else
                    {
                        DateTime vAccountExpiry = vUser.AccountExpirationDate.Value;
                        _vDomainUser.AccountExpiry = vAccountExpiry.ToString("o");
                    }

                    if (vUser.LastPasswordSet == null)
                    {
                        if (!_vDomainUser.PasswordNeverExpires)
                        {
                            _vDomainUser.ChangePasswordAtNextLogon = true;
                        }
                    }
                    else
                    {
                        DateTime vLastSetTime = vUser.LastPasswordSet.Value;
                        _vDomainUser.PwdLastSet = vLastSetTime.ToString("o");
                    }
                }
            }
            catch (Exception ex)
            {
                string returnMessage = String.Format("GetOneADUser=> caught exception: {0}", ex.Message);
                _vLogger.ErrorFormat(returnMessage);
            }
            return _vDomainUser;
        }

        public DomainUser GetOneADUser(SearchResult searchResult, DirectoryEntry domainDirectoryEntry)
        {
            if (searchResult == null || searchResult.Properties.Count == 0)
            {
                throw new ArgumentException("SearchResult must be set");
            }

            DomainUser _vDomainUser = null;
            try
            {
                _vDomainUser = new DomainUser();

                _vDomainUser.UserName = GetUserProperty(searchResult, "name");
                _vDomainUser.FirstName = GetUserProperty(searchResult, "givenname");
                _vDomainUser.LastName = GetUserProperty(searchResult, "sn");
                _vDomainUser.DisplayName = GetUserProperty(searchResult, "displayname");
                _vDomainUser.Description = GetUserProperty(searchResult, "description");
                _vDomainUser.LogonName = GetUserProperty(searchResult, "samaccountname");
                string userAccountControlFlagsStr = GetUserProperty(searchResult, "userAccountControl");
                int userAccountControlFlags = 0;
                if (userAccountControlFlagsStr != null && Int32.TryParse(userAccountControlFlagsStr, out userAccountControlFlags))
                {
                    _vDomainUser.PasswordNeverExpires = Convert.ToBoolean(userAccountControlFlags & UF_DONT_EXPIRE_PASSWD);
                    _vDomainUser.CantChangePassword = Convert.ToBoolean(userAccountControlFlags & UF_PASSWD_CANT_CHANGE);
                    _vDomainUser.AccountDisabled = Convert.ToBoolean(userAccountControlFlags & UF_ACCOUNTDISABLE);
                    _vDomainUser.AccountLocked = Convert.ToBoolean(userAccountControlFlags & UF_LOCKOUT);
                }
                _vDomainUser.UserLogonScriptPath = GetUserProperty(searchResult, "scriptpath");
                _vDomainUser.HomeFolderConnectSettings = GetUserProperty(searchResult, "homedrive");
                _vDomainUser.HomeDirectory = GetUserProperty(searchResult, "homedirectory");

                if (searchResult.Properties.Contains("profilepath"))
                {
                    // it is not the logonScriptPath
                    _vDomainUser.UserProfilePath = GetUserProperty(searchResult, "profilePath");
                }

                if (searchResult.Properties.Contains("lastlogon"))
                {
                    var lastLogOnDateTime = DateTime.FromFileTime((Int64)searchResult.Properties["lastLogon"][0]);

                    _vDomainUser.LastLogonTime = lastLogOnDateTime.ToString("o");
                }

                if (!searchResult.Properties.Contains("accountexpires"))
                {
                    _vDomainUser.AccountNeverExpire = true;
                }
                else
                {
                    var accountexpiresProperty = GetUserProperty(searchResult, "accountexpires");
                    // 0 and the largest value both mean that the account never expires
                    if (accountexpiresProperty == "9223372036854775807" || accountexpiresProperty == "0")
                    {
                        _vDomainUser.AccountNeverExpire = true;
                    }
                    else
                    {
                        var accountExpyrationDate = DateTime.FromFileTime((Int64)searchResult.Properties["accountexpires"][0]);
                        _vDomainUser.AccountExpiry = accountExpyrationDate.ToString("o");
                    }
                }
                if (searchResult.Properties.Contains("pwdlastset"))
                {
                    string pwdlastset = GetUserProperty(searchResult, "pwdlastset");
                    _vDomainUser.ChangePasswordAtNextLogon = "0".Equals(pwdlastset);
                }

                // pwdLastSet 0 is no time: the password must change at next logon
                if (searchResult.Properties.Contains("pwdlastset") && !_vDomainUser.ChangePasswordAtNextLogon)
                {
                    var pwdlastsetDateTime = DateTime.FromFileTime((Int64)searchResult.Properties["pwdlastset"][0]);

                    _vDomainUser.PwdLastSet = pwdlastsetDateTime.ToString("o");
                }

                using (DirectoryEntry userDirectoryEntry = searchResult.GetDirectoryEntry())
                {
                    _vDomainUser.GroupMembership = GetAdGroupsForUser(GetUserProperty(searchResult, "distinguishedname"), userDirectoryEntry, domainDirectoryEntry).ToArray();
                }
            }
            catch (Exception ex)
            {
                string returnMessage = String.Format("GetOneADUser=> caught exception: {0}", ex.Message);
                _vLogger.Error(returnMessage,ex);
            }
            return _vDomainUser;
        }

        private string GetUserProperty(SearchResult searchResult, string propertyName)
        {
            if (searchResult.Properties.Contains(propertyName))
                return searchResult.Properties[propertyName][0].ToString();

            return null;
        }

        private string[] GetADGroups(DirectoryEntry userADEntry)
        {
            List<string> groups = new List<string>();

            object obGroups = userADEntry.Invoke("Groups", new object[0]);

            foreach (object ob in (IEnumerable)obGroups)
            {
                string gpName;
                using (DirectoryEntry obGpEntry = new DirectoryEntry(ob))
                {
                    gpName = obGpEntry.Name.Replace("cn=", String.Empty);
                }
                gpName = gpName.Replace("CN=", String.Empty);
                if (!groups.Contains(gpName))
                {
                    groups.Add(gpName);
                }
            }

            string primaryGroupName = GetPrimaryGroupName(userADEntry);
            if (primaryGroupName != null)
            {
                groups.Add(primaryGroupName);
            }

            return groups.ToArray();
        }

        //https://stackoverflow.com/questions/10104308/how-to-identify-the-user-primary-group

        /// <summary>
        /// Get a DirectoryEntry's primary group name,
        /// using the "PrimaryGroupToken" attribute.
        /// </summary>
        /// <param name="entry">The entry to check.</param>
        /// <returns>The name of the primary group.</returns>
        private string GetPrimaryGroupName(DirectoryEntry entry)
        {
            string primaryGroupName = null;

            if (entry.Properties["objectSid"] != null && entry.Properties["objectSid"].Value != null)
            {
                var sid = entry.Properties["objectSid"].Value as byte[];
                entry.RefreshCache(new string[] { "primaryGroupId" });
                if (entry.Properties.Contains("primaryGroupId"))
                {
                    int number = (int)entry.Properties["primaryGroupId"].Value;
                    StringBuilder builder = new StringBuilder();

                    for (uint j = 0; j < sid.Length - 4; j++)
                    {
                        builder.AppendFormat("{0:x2}", sid[j]);
                    }
                    for (uint k = 0; k < 4; k++)
                    {
                        builder.AppendFormat("{0:x2}", number & 0xFF);
                        number = number >> 8;
                    }

                    string path = string.Format("LDAP://<SID={0}>", builder.ToString());

                    using (DirectoryEntry groupEntry = new DirectoryEntry(path, null, null, AuthenticationTypes.Secure))
                    {
                        try
                        {
                            object nativeobj = groupEntry.NativeObject;

                            primaryGroupName = groupEntry.Properties["cn"][0].ToString();
                        }
                        catch
                        {
                            //Error due to primary group was disabled.
                        }
                    }
                }
            }

            return primaryGroupName;
        }

        private List<string> GetAdGroupsForUser(string distinguishedName, DirectoryEntry userDirectoryEntry, DirectoryEntry domainDirectoryEntry)
        {
            List<string> groups = new List<string>();

            try
            {
                using (DirectorySearcher mySearcher = new DirectorySearcher(domainDirectoryEntry))
                {
                    mySearcher.Filter = string.Format("(&(objectCategory=group)(member={0}))", EscapeLdapFilterValue(distinguishedName));
                    mySearcher.SearchScope = SearchScope.Subtree;
                    mySearcher.PropertiesToLoad.Add("cn");

                    using (SearchResultCollection results = mySearcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            if (result.Properties.Contains("cn"))
                                groups.Add(result.Properties["cn"][0].ToString());

                        }
                    }

                    try
                    {
                        string primaryGroupName = GetPrimaryGroupName(userDirectoryEntry);

                        if (!String.IsNullOrWhiteSpace(primaryGroupName))
                        {
                            groups.Add(primaryGroupName);
                        }
                    }
                    catch(Exception)
                    {
                        //Avoid to exception in case the account is deeny
                        _vLogger.Error("Error during retrieve of primary group");
                    }
                }
            }
            catch(Exception ex)
            {
                _vLogger.Error("Error during retrieving groups", ex);
            }
            
            return groups;
        }

        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;

            StringBuilder builder = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }
    }
}

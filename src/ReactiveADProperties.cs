/*
 * Defines the JSON shapes for Active Directory results, using Newtonsoft.Json attributes to give
 * each property its camelCase name on the wire. ADDomain pairs a domain name with an array of
 * DomainUser records, and the ListUsers action returns it as its data.
 */
using System;
using System.ServiceProcess;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using Newtonsoft.Json;

using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    /// <summary>
    /// One directory user. Dates such as LastLogonTime, PwdLastSet and AccountExpiry are carried as
    /// strings, and the flags are plain booleans, so an unset flag serializes as false.
    /// </summary>
    public class DomainUser
    {
        [JsonProperty("userName")]
        public String UserName { get; set; }

        [JsonProperty("firstName")]
        public String FirstName { get; set; }

        [JsonProperty("lastName")]
        public String LastName { get; set; }

        [JsonProperty("displayName")]
        public String DisplayName { get; set; }

        [JsonProperty("description")]
        public String Description { get; set; }

        [JsonProperty("logonName")]
        public String LogonName { get; set; }

        [JsonProperty("lastLogonTime")]
        public String LastLogonTime { get; set; } 

        [JsonProperty("changePasswordAtNextLogon")]
        public bool ChangePasswordAtNextLogon { get; set; } 

        [JsonProperty("cantChangePassword")]
        public bool CantChangePassword { get; set; } 

        [JsonProperty("passwordNeverExpires")]
        public bool PasswordNeverExpires { get; set; }

        [JsonProperty("accountDisabled")]
        public bool AccountDisabled { get; set; }

        [JsonProperty("accountLocked")]
        public bool AccountLocked { get; set; } 

        /// <summary>
        /// A string array that stays null unless whoever fills the user sets it.
        /// </summary>
        [JsonProperty("groupMembership")]
        public string[] GroupMembership { get; set; } 

        [JsonProperty("userProfilePath")]
        public String UserProfilePath { get; set; } 

        [JsonProperty("userLogonScriptPath")]
        public String UserLogonScriptPath { get; set; }

        [JsonProperty("homeDirectory")]
        public String HomeDirectory { get; set; } 

        [JsonProperty("homeFolderConnectSettings")]
        public String HomeFolderConnectSettings { get; set; }

        [JsonProperty("pwdLastSet")]
        public String PwdLastSet { get; set; } 

        [JsonProperty("accountNeverExpire")]
        public bool AccountNeverExpire { get; set; } 

        [JsonProperty("accountExpiry")]
        public String AccountExpiry { get; set; }
    }

    /// <summary>
    /// A domain controller's name and IP address, both held as strings.
    /// </summary>
    public class ReactiveDomainController
    {
        [JsonProperty("name")]
        public String Name { get; set; }

        [JsonProperty("ipAddress")]
        public String IPAddress { get; set; }
    }

    public class ADDomain
    {
        [JsonProperty("domainName")]
        public String DomainName { get; set; }

        /// <summary>
        /// Filled from the listed users in ADControllerAction; it is an empty array, not null, when
        /// the listing found none.
        /// </summary>
        [JsonProperty("domainUserList")]
        public DomainUser[] DomainUserList { get; set; }
    }
}

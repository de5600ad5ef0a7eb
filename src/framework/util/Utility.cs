using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Security.Principal;

namespace dradaria.agent.framework.util
{
    public static class Utility
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(Utility)));

        // The predefined constants the server knows for the built-in service accounts.
        private static readonly KeyValuePair<string, WellKnownSidType>[] PredefinedAccounts = new[]
        {
            new KeyValuePair<string, WellKnownSidType>("LocalSystem", WellKnownSidType.LocalSystemSid),
            new KeyValuePair<string, WellKnownSidType>("LocalService", WellKnownSidType.LocalServiceSid),
            new KeyValuePair<string, WellKnownSidType>("NetworkService", WellKnownSidType.NetworkServiceSid)
        };

        public static bool IsVistaAndAbove()
        {
            Version version = GetOSVersion();
            return version != null && version.Major >= 6;
        }

        public static bool IsWin8AndAbove()
        {
            Version version = GetOSVersion();
            return version != null && version >= new Version(6, 2);
        }

        /// <summary>The built-in account name (e.g. NT AUTHORITY\SYSTEM) as its predefined constant (LocalSystem); any other name as it is.</summary>
        public static string ConvertUserToPredefinedConstants(string user)
        {
            foreach (KeyValuePair<string, WellKnownSidType> account in PredefinedAccounts)
            {
                if (string.Equals(user, GetAccountName(account.Value), StringComparison.OrdinalIgnoreCase))
                {
                    return account.Key;
                }
            }
            return user;
        }

        /// <summary>The predefined constant (e.g. LocalService) as the account name of this machine; any other name as it is.</summary>
        public static string ConvertPredefinedConstantsToUserName(string constant)
        {
            foreach (KeyValuePair<string, WellKnownSidType> account in PredefinedAccounts)
            {
                if (string.Equals(constant, account.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return GetAccountName(account.Value);
                }
            }
            return constant;
        }

        /// <summary>The log-on account of a service (Win32_Service.StartName) as the predefined constant of its SID, else as it is.</summary>
        public static string GetServiceLogOnNamebySID(string startName, AgentLog logger)
        {
            try
            {
                SecurityIdentifier sid = (SecurityIdentifier)new NTAccount(startName).Translate(typeof(SecurityIdentifier));
                foreach (KeyValuePair<string, WellKnownSidType> account in PredefinedAccounts)
                {
                    if (sid.IsWellKnown(account.Value))
                    {
                        return account.Key;
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("GetServiceLogOnNamebySID: no SID for {0}: {1}", startName, ex.Message);
                }
            }
            return startName;
        }

        /// <summary>The value with at most the given number of decimals, in the invariant culture.</summary>
        public static string GetFormattedDouble(double value, int digits)
        {
            return value.ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        }

        private static string GetAccountName(WellKnownSidType sidType)
        {
            return new SecurityIdentifier(sidType, null).Translate(typeof(NTAccount)).ToString();
        }

        // The version the machine reports (Win32_OperatingSystem.Version), or null.
        private static Version GetOSVersion()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Version FROM Win32_OperatingSystem"))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementObject os in collection)
                    {
                        return new Version(os["Version"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GetOSVersion caught exception: {0}", ex.Message);
                }
            }
            return null;
        }
    }
}

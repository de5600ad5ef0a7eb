// Stand-in for System.DirectoryServices and System.DirectoryServices.AccountManagement (the Active Directory
// domain) over the machine state of MachineState.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes { None = 0, Secure = 1 }

    public enum SearchScope { Base, OneLevel, Subtree }

    public class DirectoryEntry : IDisposable
    {
        public DirectoryEntry(string path) { throw new NotImplementedException("issue 6"); }
        public DirectoryEntry(object adsObject) { throw new NotImplementedException("issue 6"); }
        public DirectoryEntry(string path, string user, string password, AuthenticationTypes authenticationType) { throw new NotImplementedException("issue 6"); }
        public string Name { get { throw new NotImplementedException("issue 6"); } }
        public PropertyCollection Properties { get { throw new NotImplementedException("issue 6"); } }
        public object Invoke(string methodName, params object[] args) { throw new NotImplementedException("issue 6"); }
        public void RefreshCache(string[] propertyNames) { throw new NotImplementedException("issue 6"); }
        public object NativeObject { get { throw new NotImplementedException("issue 6"); } }
        public void Dispose() { }
    }

    public class PropertyCollection
    {
        public PropertyValueCollection this[string propertyName] { get { throw new NotImplementedException("issue 6"); } }
        public bool Contains(string propertyName) { throw new NotImplementedException("issue 6"); }
    }

    public class PropertyValueCollection
    {
        public object Value { get { throw new NotImplementedException("issue 6"); } }
        public object this[int index] { get { throw new NotImplementedException("issue 6"); } }
    }

    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher(DirectoryEntry searchRoot) { throw new NotImplementedException("issue 6"); }
        public string Filter { get; set; }
        public SearchScope SearchScope { get; set; }
        public System.Collections.Specialized.StringCollection PropertiesToLoad { get; } = new System.Collections.Specialized.StringCollection();
        public SearchResultCollection FindAll() { throw new NotImplementedException("issue 6"); }
        public void Dispose() { }
    }

    public class SearchResultCollection : IEnumerable
    {
        public IEnumerator GetEnumerator() { throw new NotImplementedException("issue 6"); }
    }

    public class SearchResult
    {
        public ResultPropertyCollection Properties { get { throw new NotImplementedException("issue 6"); } }
        public DirectoryEntry GetDirectoryEntry() { throw new NotImplementedException("issue 6"); }
    }

    public class ResultPropertyCollection
    {
        public int Count { get { throw new NotImplementedException("issue 6"); } }
        public ResultPropertyValueCollection this[string name] { get { throw new NotImplementedException("issue 6"); } }
        public bool Contains(string propertyName) { throw new NotImplementedException("issue 6"); }
    }

    public class ResultPropertyValueCollection
    {
        public object this[int index] { get { throw new NotImplementedException("issue 6"); } }
    }
}

namespace System.DirectoryServices.ActiveDirectory
{
    public class ActiveDirectoryObjectNotFoundException : Exception
    {
    }
}

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine, Domain, ApplicationDirectory }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name) { throw new NotImplementedException("issue 6"); }
        public void Dispose() { }
    }

    public class Principal : IDisposable
    {
        public string Name { get { throw new NotImplementedException("issue 6"); } }
        public string SamAccountName { get { throw new NotImplementedException("issue 6"); } }
        public string DisplayName { get { throw new NotImplementedException("issue 6"); } }
        public string Description { get { throw new NotImplementedException("issue 6"); } }
        public Type GetUnderlyingObjectType() { throw new NotImplementedException("issue 6"); }
        public object GetUnderlyingObject() { throw new NotImplementedException("issue 6"); }
        public void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context) { throw new NotImplementedException("issue 6"); }
        public string GivenName { get { throw new NotImplementedException("issue 6"); } }
        public string Surname { get { throw new NotImplementedException("issue 6"); } }
        public bool UserCannotChangePassword { get { throw new NotImplementedException("issue 6"); } }
        public bool PasswordNeverExpires { get { throw new NotImplementedException("issue 6"); } }
        public string ScriptPath { get { throw new NotImplementedException("issue 6"); } }
        public string HomeDrive { get { throw new NotImplementedException("issue 6"); } }
        public string HomeDirectory { get { throw new NotImplementedException("issue 6"); } }
        public bool? Enabled { get { throw new NotImplementedException("issue 6"); } }
        public DateTime? LastLogon { get { throw new NotImplementedException("issue 6"); } }
        public DateTime? AccountExpirationDate { get { throw new NotImplementedException("issue 6"); } }
        public DateTime? LastPasswordSet { get { throw new NotImplementedException("issue 6"); } }
        public bool IsAccountLockedOut() { throw new NotImplementedException("issue 6"); }
        public void UnlockAccount() { throw new NotImplementedException("issue 6"); }
        public void SetPassword(string password) { throw new NotImplementedException("issue 6"); }
        public void ExpirePasswordNow() { throw new NotImplementedException("issue 6"); }
    }

    public class PrincipalSearcher : IDisposable
    {
        public PrincipalSearcher(Principal queryFilter) { throw new NotImplementedException("issue 6"); }
        public IEnumerable<Principal> FindAll() { throw new NotImplementedException("issue 6"); }
        public void Dispose() { }
    }
}

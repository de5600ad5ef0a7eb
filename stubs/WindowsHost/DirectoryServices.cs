// Stand-in for System.DirectoryServices and System.DirectoryServices.AccountManagement (the Active Directory
// domain) over the machine state of MachineState: <Domain Name="dns.name"> holds <User> and <Group> entries,
// each attribute an LDAP attribute, each child element one value of a multi-valued one (a group's member DNs).
// Entries live in CN=Users; property names match without regard to case; changes are saved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WindowsHost;

namespace WindowsHost
{
    /// <summary>The domains of the state as LDAP sees them: paths, typed properties, filters.</summary>
    internal static class Ldap
    {
        private static readonly string[] IntAttributes = { "userAccountControl", "primaryGroupID" };
        private static readonly string[] LongAttributes = { "lastLogon", "accountExpires", "pwdLastSet" };

        public static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static XElement FindDomain(XElement root, string name)
        {
            return root.Elements("Domain").FirstOrDefault(d => name == null || Same((string)d.Attribute("Name"), name));
        }

        public static XElement FindUser(XElement domain, string identity)
        {
            return domain.Elements("User").FirstOrDefault(u => Same(Get(u, "sAMAccountName"), identity) || Same(Get(u, "Name"), identity));
        }

        public static string DomainDN(XElement entry)
        {
            XElement domain = entry.AncestorsAndSelf("Domain").First();
            return string.Join(",", ((string)domain.Attribute("Name")).Split('.').Select(p => "DC=" + p));
        }

        public static string DN(XElement entry)
        {
            return entry.Name == "Domain" ? DomainDN(entry) : "CN=" + Get(entry, "Name") + ",CN=Users," + DomainDN(entry);
        }

        /// <summary>The entry at an ADsPath: LDAP://distinguished name, or LDAP://&lt;SID=hex&gt;.</summary>
        public static XElement Resolve(XElement root, string path)
        {
            string dn = Regex.Replace(path, "^LDAP://", "", RegexOptions.IgnoreCase);
            IEnumerable<XElement> entries = root.Elements("Domain").SelectMany(d => new[] { d }.Concat(d.Elements()));
            Match sid = Regex.Match(dn, "^<SID=([0-9a-fA-F]+)>$");
            if (sid.Success)
            {
                byte[] bytes = Enumerable.Range(0, sid.Groups[1].Value.Length / 2).Select(i => Convert.ToByte(sid.Groups[1].Value.Substring(i * 2, 2), 16)).ToArray();
                string value = new SecurityIdentifier(bytes, 0).Value;
                return entries.FirstOrDefault(e => Same(Get(e, "objectSid"), value));
            }
            return entries.FirstOrDefault(e => Same(DN(e), dn));
        }

        public static string Get(XElement entry, string attribute)
        {
            return (string)entry.Attributes().FirstOrDefault(a => Same(a.Name.LocalName, attribute));
        }

        public static void Set(XElement entry, string attribute, object value)
        {
            XAttribute existing = entry.Attributes().FirstOrDefault(a => Same(a.Name.LocalName, attribute));
            entry.SetAttributeValue(existing != null ? existing.Name : attribute, value);
        }

        public static void SetFlag(XElement user, int flag, bool on)
        {
            int flags = int.Parse(Get(user, "userAccountControl") ?? "0");
            Set(user, "userAccountControl", on ? flags | flag : flags & ~flag);
        }

        /// <summary>The entry's properties with their values typed as LDAP gives them, keyed without regard to case.</summary>
        public static Dictionary<string, object[]> Properties(XElement entry)
        {
            var properties = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
            foreach (XAttribute attribute in entry.Attributes())
            {
                properties[attribute.Name.LocalName] = new[] { Typed(attribute.Name.LocalName, attribute.Value) };
            }
            foreach (var values in entry.Elements().Where(e => e.Name != "User" && e.Name != "Group").GroupBy(e => e.Name.LocalName))
            {
                properties[values.Key] = values.Select(v => (object)v.Value).ToArray();
            }
            bool user = entry.Name == "User", group = entry.Name == "Group";
            properties["cn"] = new object[] { Get(entry, "Name") };
            properties["distinguishedName"] = new object[] { DN(entry) };
            properties["objectClass"] = user ? new object[] { "top", "person", "organizationalPerson", "user" }
                : group ? new object[] { "top", "group" } : new object[] { "top", "domain", "domainDNS" };
            properties["objectCategory"] = new object[] { user ? "person" : group ? "group" : "domainDNS" };
            return properties;
        }

        private static object Typed(string attribute, string value)
        {
            if (IntAttributes.Any(a => Same(a, attribute)))
            {
                return int.Parse(value);
            }
            if (LongAttributes.Any(a => Same(a, attribute)))
            {
                return long.Parse(value);
            }
            if (Same(attribute, "objectSid"))
            {
                SecurityIdentifier sid = new SecurityIdentifier(value);
                byte[] binary = new byte[sid.BinaryLength];
                sid.GetBinaryForm(binary, 0);
                return binary;
            }
            return value;
        }

        /// <summary>Whether properties answer an LDAP filter: (&amp;…), (|…), (attr=value) with * wildcards.</summary>
        public static bool Matches(Dictionary<string, object[]> properties, string filter)
        {
            int position = 0;
            return Matches(properties, filter, ref position);
        }

        private static bool Matches(Dictionary<string, object[]> properties, string filter, ref int position)
        {
            position++;
            bool result;
            char op = filter[position];
            if (op == '&' || op == '|')
            {
                position++;
                result = op == '&';
                while (filter[position] == '(')
                {
                    bool match = Matches(properties, filter, ref position);
                    result = op == '&' ? result && match : result || match;
                }
            }
            else
            {
                int end = filter.IndexOf(')', position);
                string item = filter.Substring(position, end - position);
                position = end;
                int equals = item.IndexOf('=');
                string pattern = "^" + string.Join(".*", item.Substring(equals + 1).Split('*').Select(p => Regex.Escape(
                    Regex.Replace(p, @"\\([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString())))) + "$";
                object[] values;
                result = properties.TryGetValue(item.Substring(0, equals), out values)
                    && values.Any(v => Regex.IsMatch(v is byte[] ? new SecurityIdentifier((byte[])v, 0).Value : v.ToString(), pattern, RegexOptions.IgnoreCase));
            }
            position++;
            return result;
        }
    }
}

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes { None = 0, Secure = 1 }

    public enum SearchScope { Base, OneLevel, Subtree }

    public class DirectoryEntry : IDisposable
    {
        private XElement _entry;
        private PropertyCollection _properties;

        public DirectoryEntry(string path) { Path = path; }
        public DirectoryEntry(object adsObject) { _entry = (XElement)adsObject; Path = "LDAP://" + Ldap.DN(_entry); }
        public DirectoryEntry(string path, string user, string password, AuthenticationTypes authenticationType) : this(path) { }

        public string Path { get; private set; }

        /// <summary>The entry's element as read when bound; binding fails as ADSI does when the path names no entry.</summary>
        public object NativeObject
        {
            get
            {
                if (_entry == null)
                {
                    _entry = MachineState.Read(root => Ldap.Resolve(root, Path));
                    if (_entry == null)
                    {
                        throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
                    }
                }
                return _entry;
            }
        }

        public string Name
        {
            get
            {
                XElement entry = (XElement)NativeObject;
                return entry.Name == "Domain" ? Ldap.DN(entry).Split(',')[0] : "CN=" + Ldap.Get(entry, "Name");
            }
        }

        public PropertyCollection Properties
        {
            get { return _properties ?? (_properties = new PropertyCollection(Ldap.Properties((XElement)NativeObject))); }
        }

        public void RefreshCache(string[] propertyNames)
        {
            _entry = null;
            _properties = null;
        }

        /// <summary>The ADSI method the code calls: Groups, the groups whose member holds this entry.</summary>
        public object Invoke(string methodName, params object[] args)
        {
            if (methodName != "Groups")
            {
                throw new COMException("Unknown name.", unchecked((int)0x80020006));
            }
            XElement entry = (XElement)NativeObject;
            string dn = Ldap.DN(entry);
            return entry.Parent.Elements("Group").Where(g => g.Elements("member").Any(m => Ldap.Same(m.Value, dn))).ToList();
        }

        public void Dispose() { }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, object[]> _properties;
        internal PropertyCollection(Dictionary<string, object[]> properties) { _properties = properties; }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                object[] values;
                return new PropertyValueCollection(_properties.TryGetValue(propertyName, out values) ? values : new object[0]);
            }
        }

        public bool Contains(string propertyName) { return _properties.ContainsKey(propertyName); }
    }

    public class PropertyValueCollection
    {
        private readonly object[] _values;
        internal PropertyValueCollection(object[] values) { _values = values; }
        public object Value { get { return _values.Length == 0 ? null : _values.Length == 1 ? _values[0] : _values; } }
        public object this[int index] { get { return _values[index]; } }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry _searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot) { _searchRoot = searchRoot; }
        public string Filter { get; set; }
        public SearchScope SearchScope { get; set; }
        public System.Collections.Specialized.StringCollection PropertiesToLoad { get; } = new System.Collections.Specialized.StringCollection();

        /// <summary>The entries under the search root that answer the filter, with the properties to load (all if none named).</summary>
        public SearchResultCollection FindAll()
        {
            return MachineState.Read(root =>
            {
                XElement scope = Ldap.Resolve(root, _searchRoot.Path);
                if (scope == null)
                {
                    throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
                }
                var results = new List<SearchResult>();
                foreach (XElement entry in new[] { scope }.Concat(scope.Elements("User")).Concat(scope.Elements("Group")))
                {
                    Dictionary<string, object[]> properties = Ldap.Properties(entry);
                    if (Ldap.Matches(properties, Filter ?? "(objectClass=*)"))
                    {
                        if (PropertiesToLoad.Count > 0)
                        {
                            properties = properties.Where(p => PropertiesToLoad.Cast<string>().Any(n => Ldap.Same(n, p.Key)))
                                .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                        }
                        results.Add(new SearchResult(new ResultPropertyCollection(properties), "LDAP://" + Ldap.DN(entry)));
                    }
                }
                return new SearchResultCollection(results);
            });
        }

        public void Dispose() { }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> _results;
        internal SearchResultCollection(List<SearchResult> results) { _results = results; }
        public IEnumerator GetEnumerator() { return _results.GetEnumerator(); }
        public void Dispose() { }
    }

    public class SearchResult
    {
        private readonly string _path;
        internal SearchResult(ResultPropertyCollection properties, string path) { Properties = properties; _path = path; }
        public ResultPropertyCollection Properties { get; private set; }
        public DirectoryEntry GetDirectoryEntry() { return new DirectoryEntry(_path); }
    }

    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, object[]> _properties;
        internal ResultPropertyCollection(Dictionary<string, object[]> properties) { _properties = properties; }
        public int Count { get { return _properties.Count; } }

        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                object[] values;
                return new ResultPropertyValueCollection(_properties.TryGetValue(name, out values) ? values : new object[0]);
            }
        }

        public bool Contains(string propertyName) { return _properties.ContainsKey(propertyName); }
    }

    public class ResultPropertyValueCollection
    {
        private readonly object[] _values;
        internal ResultPropertyValueCollection(object[] values) { _values = values; }
        public object this[int index] { get { return _values[index]; } }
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

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    /// <summary>A domain of the state by its name; with no name, the domain this machine belongs to (the first).</summary>
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, null) { }

        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            XElement domain = MachineState.Read(root => Ldap.FindDomain(root, name));
            if (domain == null)
            {
                throw new PrincipalServerDownException("The server could not be contacted.");
            }
            Name = (string)domain.Attribute("Name");
        }

        public string Name { get; private set; }
        public void Dispose() { }
    }

    public class Principal : IDisposable
    {
        internal PrincipalContext Context;
        internal XElement Entry;

        public string Name { get { return Ldap.Get(Entry, "Name"); } }
        public string SamAccountName { get { return Ldap.Get(Entry, "sAMAccountName"); } }
        public string DisplayName { get { return Ldap.Get(Entry, "displayName"); } }
        public string Description { get { return Ldap.Get(Entry, "description"); } }
        public Type GetUnderlyingObjectType() { return typeof(DirectoryEntry); }
        public object GetUnderlyingObject() { return new DirectoryEntry("LDAP://" + Ldap.DN(Entry)); }

        public void Save()
        {
            XAttribute[] attributes = Entry.Attributes().ToArray();
            Store(entry => entry.ReplaceAttributes(attributes));
        }

        /// <summary>Removes the entry and its membership of groups.</summary>
        public void Delete()
        {
            string dn = Ldap.DN(Entry);
            Store(entry =>
            {
                entry.Parent.Elements("Group").Elements("member").Where(m => Ldap.Same(m.Value, dn)).Remove();
                entry.Remove();
            });
        }

        /// <summary>Applies a change to this principal and saves it to the state.</summary>
        internal void Store(Action<XElement> change)
        {
            string identity = SamAccountName;
            change(Entry);
            MachineState.Change(root =>
            {
                XElement domain = Ldap.FindDomain(root, Context.Name);
                XElement entry = domain == null ? null : Ldap.FindUser(domain, identity);
                if (entry == null)
                {
                    throw new InvalidOperationException("The principal no longer exists in the store.");
                }
                change(entry);
                return entry;
            });
        }

        public void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        private const int UF_ACCOUNTDISABLE = 0x0002, UF_LOCKOUT = 0x0010, UF_PASSWD_CANT_CHANGE = 0x0040, UF_DONT_EXPIRE_PASSWD = 0x10000;

        public UserPrincipal(PrincipalContext context) { Context = context; }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            XElement entry = MachineState.Read(root => Ldap.FindUser(Ldap.FindDomain(root, context.Name), identityValue));
            return entry == null ? null : new UserPrincipal(context) { Entry = entry };
        }

        public string GivenName { get { return Ldap.Get(Entry, "givenName"); } }
        public string Surname { get { return Ldap.Get(Entry, "sn"); } }
        public bool UserCannotChangePassword { get { return Flag(UF_PASSWD_CANT_CHANGE); } }
        public bool PasswordNeverExpires { get { return Flag(UF_DONT_EXPIRE_PASSWD); } }
        public string ScriptPath { get { return Ldap.Get(Entry, "scriptPath"); } }
        public string HomeDrive { get { return Ldap.Get(Entry, "homeDrive"); } }
        public string HomeDirectory { get { return Ldap.Get(Entry, "homeDirectory"); } }

        public bool? Enabled
        {
            get { return !Flag(UF_ACCOUNTDISABLE); }
            set { Ldap.SetFlag(Entry, UF_ACCOUNTDISABLE, value == false); }
        }

        public DateTime? LastLogon { get { return FileTime("lastLogon"); } }
        public DateTime? AccountExpirationDate { get { return FileTime("accountExpires"); } }
        public DateTime? LastPasswordSet { get { return FileTime("pwdLastSet"); } }
        public bool IsAccountLockedOut() { return Flag(UF_LOCKOUT); }
        public void UnlockAccount() { Store(entry => Ldap.SetFlag(entry, UF_LOCKOUT, false)); }

        public void SetPassword(string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            long now = DateTime.UtcNow.ToFileTimeUtc();
            Store(entry => Ldap.Set(entry, "pwdLastSet", now));
        }

        public void ExpirePasswordNow() { Store(entry => Ldap.Set(entry, "pwdLastSet", 0)); }

        private bool Flag(int flag)
        {
            return (int.Parse(Ldap.Get(Entry, "userAccountControl") ?? "0") & flag) != 0;
        }

        /// <summary>A FILETIME attribute as UTC; 0 and the largest value (never) give null.</summary>
        private DateTime? FileTime(string attribute)
        {
            long value;
            return long.TryParse(Ldap.Get(Entry, attribute), out value) && value != 0 && value != long.MaxValue
                ? DateTime.FromFileTimeUtc(value) : (DateTime?)null;
        }
    }

    /// <summary>Query by example: the users of the filter's domain.</summary>
    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal _queryFilter;

        public PrincipalSearcher(Principal queryFilter) { _queryFilter = queryFilter; }

        public PrincipalSearchResult<Principal> FindAll()
        {
            return new PrincipalSearchResult<Principal>(MachineState.Read(root => Ldap.FindDomain(root, _queryFilter.Context.Name).Elements("User")
                .Select(u => (Principal)new UserPrincipal(_queryFilter.Context) { Entry = u }).ToList()));
        }

        public void Dispose() { }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> _principals;
        internal PrincipalSearchResult(List<T> principals) { _principals = principals; }
        public IEnumerator<T> GetEnumerator() { return _principals.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }
}

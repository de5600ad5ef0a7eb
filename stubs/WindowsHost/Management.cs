// Stand-in for System.Management (WMI) over the machine state of MachineState: each element of the state
// is an instance of the class its name gives, each attribute a property. Answers "SELECT * | props FROM Class
// [WHERE Prop = 'v' [AND …]]"; methods are static methods of WmiMethods named Class_Method.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WindowsHost;

namespace System.Management
{
    public partial class ManagementScope
    {
        public ManagementScope(string path) { Path = path; }
        public string Path { get; private set; }
        public bool IsConnected { get; private set; }
        public void Connect() { IsConnected = true; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new Regex(@"^\s*select\s+(?<props>.+?)\s+from\s+(?<cls>\w+)(\s+where\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex Condition = new Regex(@"^\s*(?<prop>\w+)\s*(?<op>=|<>|!=|\blike\b)\s*(['""])(?<value>.*)\1\s*$", RegexOptions.IgnoreCase);
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(string query) : this(null, new ObjectQuery(query)) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { _query = query; }

        public ManagementObjectCollection Get()
        {
            Match match = Wql.Match(_query.QueryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string className = match.Groups["cls"].Value;
            string[] conditions = match.Groups["where"].Success
                ? Regex.Split(match.Groups["where"].Value, @"\s+and\s+", RegexOptions.IgnoreCase) : new string[0];
            return MachineState.Read(root => new ManagementObjectCollection(root.Elements()
                .Where(e => string.Equals(e.Name.LocalName, className, StringComparison.OrdinalIgnoreCase))
                .Where(e => conditions.All(c => Matches(e, c)))
                .Select(e => new ManagementObject(e)).ToList()));
        }

        private static bool Matches(XElement instance, string condition)
        {
            Match match = Condition.Match(condition);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string actual = (string)instance.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, match.Groups["prop"].Value, StringComparison.OrdinalIgnoreCase));
            string expected = match.Groups["value"].Value.Replace(@"\\", @"\");
            string op = match.Groups["op"].Value.ToLowerInvariant();
            if (op == "like")
            {
                string pattern = "^" + Regex.Escape(expected).Replace("%", ".*").Replace("_", ".") + "$";
                return actual != null && Regex.IsMatch(actual, pattern, RegexOptions.IgnoreCase);
            }
            bool equal = string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
            return op == "=" ? equal : !equal;
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;
        internal ManagementObjectCollection(List<ManagementObject> objects) { _objects = objects; }
        public int Count { get { return _objects.Count; } }
        public IEnumerator GetEnumerator() { return _objects.GetEnumerator(); }
        public void Dispose() { }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly XElement _instance;
        internal PropertyDataCollection(XElement instance) { _instance = instance; }

        public PropertyData this[string propertyName]
        {
            get
            {
                XAttribute attribute = _instance.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, propertyName, StringComparison.OrdinalIgnoreCase));
                if (attribute == null)
                {
                    throw new ManagementException("Not found");
                }
                return new PropertyData(attribute.Name.LocalName, attribute.Value);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _instance.Attributes().Select(a => new PropertyData(a.Name.LocalName, a.Value)).GetEnumerator();
        }
    }

    public partial class ManagementBaseObject : IDisposable
    {
        internal XElement Instance;
        internal ManagementBaseObject(XElement instance) { Instance = instance; }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(Instance); } }
        public object this[string propertyName] { get { return Properties[propertyName].Value; } }
        public string ClassName { get { return Instance.Name.LocalName; } }
        public void Dispose() { }
    }

    public partial class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(XElement instance) : base(instance) { }

        /// <summary>Runs WmiMethods.Class_Method on this instance in the saved state; returns its result.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            MethodInfo method = typeof(WmiMethods).GetMethod(ClassName + "_" + methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (method == null)
            {
                throw new ManagementException("Invalid method");
            }
            string name = (string)Instance.Attribute("Name");
            return MachineState.Change(root =>
            {
                XElement current = MachineState.Find(root, ClassName, name);
                if (current == null)
                {
                    throw new ManagementException("Not found");
                }
                object result = method.Invoke(null, new object[] { root, current, args ?? new object[0] });
                Instance = current;
                return result;
            });
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }
}

namespace WindowsHost
{
    /// <summary>
    /// The WMI methods the agent invokes: static object Class_Method(XElement machine, XElement instance, object[] args),
    /// one file per area (partial).
    /// </summary>
    internal static partial class WmiMethods
    {
    }
}

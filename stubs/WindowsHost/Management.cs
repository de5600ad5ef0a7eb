// Stand-in for System.Management (WMI) over the machine state of MachineState: each element of the state
// is an instance of the class its name gives, each attribute a property. Answers "SELECT * | props FROM Class
// [WHERE Prop = 'v']"; methods are static methods of WmiMethods named Class_Method.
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
        public ManagementScope(string path) { }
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
        private static readonly Regex Condition = new Regex(@"^\s*(?<prop>\w+)\s*=\s*(['""])(?<value>.*)\1\s*$", RegexOptions.IgnoreCase);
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
            Match condition = Condition.Match(match.Groups["where"].Value);
            if (match.Groups["where"].Success && !condition.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string expected = Regex.Replace(condition.Groups["value"].Value, @"\\(.)", "$1");
            return MachineState.Read(root => new ManagementObjectCollection(root.Elements()
                .Where(e => string.Equals(e.Name.LocalName, className, StringComparison.OrdinalIgnoreCase))
                .Where(e => !condition.Success || Matches(e, condition.Groups["prop"].Value, expected))
                .Select(e => new ManagementObject(e)).ToList()));
        }

        private static bool Matches(XElement instance, string property, string expected)
        {
            string actual = (string)instance.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, property, StringComparison.OrdinalIgnoreCase));
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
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
        internal PropertyData(object value) { Value = value; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection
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
                return new PropertyData(attribute.Value);
            }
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

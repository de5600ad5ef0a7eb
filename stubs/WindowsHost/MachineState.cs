// Stand-in for the Windows machine that Mono cannot give (service control manager, WMI, Active Directory):
// the machine's state is one XML file, loaded on each call and saved on each change. Its path is the
// environment variable WINDOWS_HOST_STATE, else WindowsHostState.xml beside this assembly.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WindowsHost
{
    public static class MachineState
    {
        private static readonly object StateLock = new object();

        public static string StatePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("WINDOWS_HOST_STATE");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(Path.GetDirectoryName(typeof(MachineState).Assembly.Location), "WindowsHostState.xml")
                    : path;
            }
        }

        /// <summary>Reads the state.</summary>
        public static T Read<T>(Func<XElement, T> read)
        {
            lock (StateLock)
            {
                return read(XDocument.Load(StatePath).Root);
            }
        }

        /// <summary>Changes the state and saves it.</summary>
        public static T Change<T>(Func<XElement, T> change)
        {
            lock (StateLock)
            {
                XDocument doc = XDocument.Load(StatePath);
                T result = change(doc.Root);
                doc.Save(StatePath);
                return result;
            }
        }

        /// <summary>The instance of a class by its Name, or null.</summary>
        public static XElement Find(XElement root, string className, string name)
        {
            return root.Elements(className).FirstOrDefault(e => string.Equals((string)e.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

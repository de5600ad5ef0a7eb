using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Keeps objects in an XML file under one root element, written and read with XmlSerializer.
    /// </summary>
    public static class XmlFileHelper
    {
        // a serializer with a root override is generated anew each time it is made: one each, kept
        private static readonly Dictionary<string, XmlSerializer> RootSerializers = new Dictionary<string, XmlSerializer>();
        private static readonly XmlSerializerNamespaces NoNamespaces = new XmlSerializerNamespaces(new[] { new System.Xml.XmlQualifiedName("", "") });

        private static XElement ToElement(object obj)
        {
            XDocument doc = new XDocument();
            using (var writer = doc.CreateWriter())
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj, NoNamespaces);
            }
            return doc.Root;
        }

        private static object FromElement(XElement element, Type type)
        {
            using (var reader = element.CreateReader())
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }

        public static bool CreateXMLFile(string file, object obj, string root, AgentLog logger)
        {
            try
            {
                XElement rootElement = new XElement(root);
                if (obj != null)
                {
                    rootElement.Add(ToElement(obj));
                }
                new XDocument(rootElement).Save(file);
                return true;
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("CreateXMLFile {0}: {1}", file, ex.Message);
                return false;
            }
        }

        public static bool AppendToXMLFile(string file, object obj, AgentLog logger)
        {
            try
            {
                XDocument doc = XDocument.Load(file);
                doc.Root.Add(ToElement(obj));
                doc.Save(file);
                return true;
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("AppendToXMLFile {0}: {1}", file, ex.Message);
                return false;
            }
        }

        public static bool RemoveNodeXMLFile(string file, string xpath, Type type, AgentLog logger)
        {
            try
            {
                XDocument doc = XDocument.Load(file);
                var nodes = doc.XPathSelectElements(xpath).ToList();
                nodes.ForEach(n => n.Remove());
                doc.Save(file);
                return nodes.Count > 0;
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("RemoveNodeXMLFile {0}: {1}", file, ex.Message);
                return false;
            }
        }

        public static object FindObjectInXMLFile(string file, string xpath, Type type, AgentLog logger)
        {
            try
            {
                XElement node = XDocument.Load(file).XPathSelectElement(xpath);
                return node == null ? null : FromElement(node, type);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("FindObjectInXMLFile {0}: {1}", file, ex.Message);
                return null;
            }
        }

        public static void UpdateNodeInXMLFile(string file, string xpath, object obj, AgentLog logger)
        {
            try
            {
                XDocument doc = XDocument.Load(file);
                XElement node = doc.XPathSelectElement(xpath);
                if (node != null)
                {
                    node.ReplaceWith(ToElement(obj));
                    doc.Save(file);
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("UpdateNodeInXMLFile {0}: {1}", file, ex.Message);
            }
        }

        public static bool AppendObject2NodeInXMLFile(string file, string xpath, object obj, AgentLog logger)
        {
            try
            {
                XDocument doc = XDocument.Load(file);
                XElement node = doc.XPathSelectElement(xpath);
                if (node == null)
                {
                    return false;
                }
                node.Add(ToElement(obj));
                doc.Save(file);
                return true;
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("AppendObject2NodeInXMLFile {0}: {1}", file, ex.Message);
                return false;
            }
        }

        public static T DeserializeXmlFile<T>(string file, string root, AgentLog logger)
        {
            try
            {
                if (!File.Exists(file))
                {
                    return default(T);
                }
                XmlSerializer serializer;
                string key = typeof(T).FullName + "/" + root;
                lock (RootSerializers)
                {
                    if (!RootSerializers.TryGetValue(key, out serializer))
                    {
                        serializer = RootSerializers[key] = new XmlSerializer(typeof(T), new XmlRootAttribute(root));
                    }
                }
                using (var stream = File.OpenRead(file))
                {
                    return (T)serializer.Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("DeserializeXmlFile {0}: {1}", file, ex.Message);
                return default(T);
            }
        }
    }
}

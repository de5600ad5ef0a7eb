using System;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Reads a request message and builds the elements of a response message.
    /// </summary>
    public static class ReactiveManagementUtil
    {
        public static readonly XNamespace PropertiesNamespace = "http://www.jivesoftware.com/xmlns/xmpp/properties";

        /// <summary>
        /// Reads a request: a message whose body holds the request JSON (already decoded) and whose properties
        /// name the feature, the action and the messageUUID.
        /// </summary>
        public static ReactiveActionParameters ParseRequest(string decodedMessage)
        {
            XElement message;
            try
            {
                message = XElement.Parse(decodedMessage);
            }
            catch (Exception ex)
            {
                throw new FormatException("The request is not a message: " + ex.Message, ex);
            }
            ReactiveActionParameters parameters = new ReactiveActionParameters();
            parameters.FeatureString = GetProperty(message, "feature");
            parameters.ActionString = GetProperty(message, "action");
            parameters.Uuid = GetProperty(message, "messageUUID");
            if (string.IsNullOrEmpty(parameters.FeatureString) || string.IsNullOrEmpty(parameters.ActionString) || string.IsNullOrEmpty(parameters.Uuid))
            {
                throw new FormatException("The request lacks its feature, action or messageUUID.");
            }
            XElement body = message.Elements().FirstOrDefault(e => e.Name.LocalName == "body");
            parameters.JsonReq = body == null ? null : body.Value;
            if (!string.IsNullOrEmpty(parameters.JsonReq))
            {
                parameters.RequestJsonGeneric = JsonConvert.DeserializeObject<RequestJson>(parameters.JsonReq);
            }
            return parameters;
        }

        /// <summary>
        /// The value of one Jive message property, or null.
        /// </summary>
        public static string GetProperty(XElement message, string name)
        {
            return message.Descendants(PropertiesNamespace + "property")
                .Where(p => (string)p.Element(PropertiesNamespace + "name") == name)
                .Select(p => (string)p.Element(PropertiesNamespace + "value"))
                .FirstOrDefault();
        }

        public static XElement BuildMessageElement()
        {
            return new XElement("message", new XAttribute("type", "normal"));
        }

        public static XElement BuildPropertiesHeader()
        {
            return new XElement(PropertiesNamespace + "properties");
        }

        public static XElement BuildXElementForProperty(string name, string value)
        {
            return new XElement(PropertiesNamespace + "property",
                new XElement(PropertiesNamespace + "name", name),
                new XElement(PropertiesNamespace + "value", new XAttribute("type", "string"), value ?? ""));
        }
    }
}

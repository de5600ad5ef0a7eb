using System;
using System.IO;
using System.Xml.Linq;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Reads the agent config (AgentConfig.xml beside the agent): a section element holding key elements.
    /// </summary>
    public static class GetConfigItem
    {
        public static string AgentConfigPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AgentConfig.xml"); }
        }

        public static string ReadConfigValueFromXML(string section, string key, AgentLog logger)
        {
            try
            {
                XElement sectionElement = XDocument.Load(AgentConfigPath).Root.Element(section);
                XElement keyElement = sectionElement == null ? null : sectionElement.Element(key);
                if (keyElement == null)
                {
                    logger.WarnFormat("ReadConfigValueFromXML: {0}/{1} is not in {2}", section, key, AgentConfigPath);
                    return null;
                }
                return keyElement.Value;
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("ReadConfigValueFromXML: {0}/{1}: {2}", section, key, ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// The agent's settings from the agent config.
    /// </summary>
    public class ApplianceConfig
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ApplianceConfig)));

        private static readonly ApplianceConfig instance = new ApplianceConfig();

        public static ApplianceConfig Instance
        {
            get { return instance; }
        }

        public int XmppChunkInKBytes
        {
            get { return int.Parse(GetConfigItem.ReadConfigValueFromXML("XmppConfig", "XmppChunkInKBytes", Logger)); }
        }

        public int DirectSupportActionTimeout
        {
            get { return int.Parse(GetConfigItem.ReadConfigValueFromXML("ReactiveConfig", "DirectSupportActionTimeout", Logger)); }
        }
    }
}

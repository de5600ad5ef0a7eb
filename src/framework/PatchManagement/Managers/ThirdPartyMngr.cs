using System;
using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework.util;
using dradaria.agent.framework.PatchManagement.Objects;

namespace dradaria.agent.framework.PatchManagement.Managers
{
    /// <summary>
    /// The third-party patches available for this machine, kept by the agent in Temp/ThirdPartyPatches.xml
    /// (root ThirdPartyPatches, one ThirdPartyPatch element each). No file means no patches.
    /// </summary>
    public class ThirdPartyMngr
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ThirdPartyMngr)));

        private const string PatchFileName = "ThirdPartyPatches.xml";

        private static readonly ThirdPartyMngr instance = new ThirdPartyMngr();

        public static ThirdPartyMngr Instance
        {
            get { return instance; }
        }

        public List<ThirdPartyPatch> GetAvailablePatchesForReactive()
        {
            string file = Path.Combine(ReactiveXMLParams.xmlRequestFileSubDirFullPath, PatchFileName);
            ThirdPartyPatch[] patches = XmlFileHelper.DeserializeXmlFile<ThirdPartyPatch[]>(file, "ThirdPartyPatches", Logger);

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("GetAvailablePatchesForReactive=> {0} patches in {1}", patches == null ? 0 : patches.Length, file);
            }

            return patches == null ? new List<ThirdPartyPatch>() : new List<ThirdPartyPatch>(patches);
        }
    }
}

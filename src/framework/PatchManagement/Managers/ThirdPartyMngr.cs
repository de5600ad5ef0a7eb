using System;
using System.Collections.Generic;
using dradaria.agent.framework.PatchManagement.Objects;

namespace dradaria.agent.framework.PatchManagement.Managers
{
    public class ThirdPartyMngr
    {
        public static ThirdPartyMngr Instance { get; } = new ThirdPartyMngr();
        public List<ThirdPartyPatch> GetAvailablePatchesForReactive() { throw new NotImplementedException("issue 5"); }
    }
}

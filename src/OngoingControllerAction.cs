using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    /// <summary>
    /// Sends the response of a request that was under way when the agent stopped (ReportOngoingRequestResults).
    /// </summary>
    public class OngoingControllerAction : BaseReactiveFeature
    {
        public OngoingControllerAction(ReactiveActionParameters reactiveActionParameters)
            : base(reactiveActionParameters)
        {
        }

        public void SetXMLResultFileName(string xmlResultFileFullPath)
        {
            xmlResultFileNameFullPath = xmlResultFileFullPath;
        }
    }
}

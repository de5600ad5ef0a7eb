using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    public interface IReactiveToolFeature
    {
        void SubmitResponse(FeatureActionResult _FeatureActionResult);
        void DoWork();
    }
}

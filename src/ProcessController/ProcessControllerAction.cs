using System;
using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    public class ProcessControllerAction : BaseReactiveFeature
    {
        public ProcessControllerAction(ReactiveActionParameters reactiveActionParameters)
            : base(reactiveActionParameters)
        {
            throw new NotImplementedException("issue 8");
        }
    }
}

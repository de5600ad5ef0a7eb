using System;
using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    public class CommandPromptControllerAction : BaseReactiveFeature
    {
        public CommandPromptControllerAction(ReactiveActionParameters reactiveActionParameters)
            : base(reactiveActionParameters)
        {
            throw new NotImplementedException("issue 8");
        }
    }
}

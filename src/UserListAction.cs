using dradaria.agent.framework.util;
using dradaria.agent.framework;

namespace dradaria.agent.ReactiveManagement
{
    public class UserListAction : BaseReactiveFeature
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(UserListAction)));
        private ReactiveUserListController _ReactiveUserListController = new ReactiveUserListController();

        public UserListAction(ReactiveActionParameters _ReactiveActionParameters)
            : base(_ReactiveActionParameters)
        {
            _ReactiveController = _ReactiveUserListController;
        }
    }
}

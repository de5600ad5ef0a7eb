namespace dradaria.agent.ReactiveManagement
{
    interface IReactiveInfo
    {
        bool InProgress();
    }
}

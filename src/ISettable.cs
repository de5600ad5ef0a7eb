namespace dradaria.agent.ReactiveManagement
{
    internal interface ISettable
    {
        void Set(object obj);
    }
}

namespace dradaria.agent.ReactiveManagement
{
    internal interface ISetConfig<PARAMTYPE> where PARAMTYPE : dradaria.agent.framework.ConfigReactive
    {
        void Set(PARAMTYPE config);
    }
}

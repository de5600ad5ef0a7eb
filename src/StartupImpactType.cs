namespace dradaria.agent.ReactiveManagement
{
    public enum StartupImpactType
    {
        None,
        High,
        Medium,
        Low,
        NotMeasured
    }
}

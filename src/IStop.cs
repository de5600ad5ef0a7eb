namespace dradaria.agent.ReactiveManagement
{
    interface IStop
    {
        void Stop();
    }
}

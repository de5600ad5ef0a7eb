namespace dradaria.agent.ReactiveManagement
{
    interface ITriggerSendOngoingRequests
    {
        void SendOngoingRequests();
    }
}

using System;

namespace dradaria.agent.ReactiveManagement
{
    /// <summary>
    /// This class is for saving the start time and the instance of the transaction that gives the list of action requests
    /// </summary>
    public class ActionRequests
    {
        public DateTime startTime;
        /// <summary>
        /// Null until assigned, and no format is checked here.
        /// </summary>
        public string UUID;
    }
}

using System;

namespace dradaria.agent.ReactiveManagement
{
    public interface IReactiveToolController
    {
        /// <summary>
        /// Get the response data.
        /// </summary>
        /// <param name="returnMessage">The status message.</param>
        /// <returns>The response data.</returns>
        object GetResponseData(out String returnMessage);
    }
}

using System;
using System.Threading;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// A named background thread that runs ExecuteTask once it starts and lives until Stop.
    /// </summary>
    public class TriggeredThreadUsingDelegates
    {
        private readonly string _name;
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private Thread _thread;

        public TriggeredThreadUsingDelegates(string name)
        {
            _name = name;
        }

        public AgentLog Logger { get; set; }
        public int MaxQueueSize { get; set; }
        public event Action<object> ExecuteTask;

        public void Start()
        {
            _stopEvent.Reset();
            _thread = new Thread(Run) { Name = _name, IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _stopEvent.Set();
            if (_thread != null)
            {
                _thread.Join();
                _thread = null;
            }
        }

        private void Run()
        {
            try
            {
                if (ExecuteTask != null)
                {
                    ExecuteTask(null);
                }
            }
            catch (Exception ex)
            {
                if (Logger != null)
                {
                    Logger.ErrorFormat("{0}: task failed: {1}", _name, ex.Message);
                }
            }
            _stopEvent.WaitOne();
        }
    }
}

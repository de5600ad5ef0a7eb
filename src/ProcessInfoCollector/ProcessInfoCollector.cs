using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using dradaria.agent.framework;
using log4net;

namespace ProcessInfoCollector
{
    public class TopProcessItem
    {
        public string Name { get; set; }
        public int ProcessID { get; set; }
        public long VirMemoryConsumption { get; set; }
        public long PhyMemoryConsumption { get; set; }
        public double CpuUsagePercent { get; set; }
    }

    /// <summary>
    /// Samples the machine's processes: the total CPU from the "Processor" counter, and per process its memory
    /// and its share of all CPUs over a sample interval. Calls within SampleLifetime share one sample.
    /// </summary>
    public class ProcessInfoCollector
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(ProcessInfoCollector)));
        private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan SampleLifetime = TimeSpan.FromSeconds(5);

        private readonly object _sampleLock = new object();
        private List<TopProcessItem> _samples = new List<TopProcessItem>();
        private DateTime _sampleTime = DateTime.MinValue;

        private static readonly ProcessInfoCollector instance = new ProcessInfoCollector();

        public static ProcessInfoCollector Instance
        {
            get { return instance; }
        }

        public int GetTotalCPUUsage()
        {
            using (PerformanceCounter counter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
            {
                counter.NextValue();
                Thread.Sleep(SampleInterval);
                return (int)Math.Round(counter.NextValue());
            }
        }

        public List<TopProcessItem> GetTopN(int n, string kind)
        {
            List<TopProcessItem> samples;
            lock (_sampleLock)
            {
                if (DateTime.UtcNow - _sampleTime > SampleLifetime)
                {
                    _samples = Sample();
                    _sampleTime = DateTime.UtcNow;
                }
                samples = _samples;
            }

            IEnumerable<TopProcessItem> ordered = string.Compare(kind, "CPU", true) == 0
                ? samples.OrderByDescending(p => p.CpuUsagePercent)
                : samples.OrderByDescending(p => p.PhyMemoryConsumption);
            return ordered.Take(n).ToList();
        }

        private static List<TopProcessItem> Sample()
        {
            Dictionary<int, TimeSpan> startTimes = new Dictionary<int, TimeSpan>();
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        startTimes[process.Id] = process.TotalProcessorTime;
                    }
                    catch (Exception)
                    {
                        // exited, or no access: no CPU share for it
                    }
                }
            }
            Stopwatch watch = Stopwatch.StartNew();
            Thread.Sleep(SampleInterval);

            List<TopProcessItem> items = new List<TopProcessItem>();
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        TopProcessItem item = new TopProcessItem();
                        item.Name = process.ProcessName;
                        item.ProcessID = process.Id;
                        item.VirMemoryConsumption = process.VirtualMemorySize64;
                        item.PhyMemoryConsumption = process.WorkingSet64;
                        TimeSpan startTime;
                        if (startTimes.TryGetValue(process.Id, out startTime))
                        {
                            item.CpuUsagePercent = (process.TotalProcessorTime - startTime).TotalMilliseconds * 100.0
                                / (watch.Elapsed.TotalMilliseconds * Environment.ProcessorCount);
                        }
                        items.Add(item);
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ProcessInfoCollector: process {0} skipped: {1}", process.Id, ex.Message);
                        }
                    }
                }
            }
            return items;
        }
    }
}

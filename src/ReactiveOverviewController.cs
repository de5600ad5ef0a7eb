/*
 * Builds a one-shot snapshot of machine load for a reactive request: total CPU percentage, total
 * and used memory, up to five processes ranked by memory and by CPU, and system up time, all
 * placed in a JSON-mapped OverviewDetails object. OverviewControllerAction only wires a
 * ReactiveOverviewController into its base class. GetResponseData does all of the gathering and
 * keeps no state between calls. When a ranking comes back null or empty, its array is filled with
 * five entries whose strings are all empty. Any exception makes the method return null, with the
 * exception message passed out through returnMessage.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;
using Newtonsoft.Json;

namespace dradaria.agent.ReactiveManagement
{
    /// <summary>
    /// Feature wrapper whose only job is to hand the overview controller to BaseReactiveFeature
    /// through the inherited _ReactiveController field.
    /// </summary>
    public class OverviewControllerAction : BaseReactiveFeature
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(AgentActionMessageHandler)));        
        private ReactiveOverviewController _ReactiveOverviewController = new ReactiveOverviewController();

        public OverviewControllerAction(ReactiveActionParameters _ReactiveActionParameters) : base(_ReactiveActionParameters)
        {
            // Field initializers run before the base constructor, so the controller already exists
            // here and only needs to be handed to the base class field.
            _ReactiveController = _ReactiveOverviewController;
        }        
    }

    /// <summary>
    /// Payload returned by GetResponseData; the JsonProperty names are the keys used when
    /// serialized. Memory fields stay 0 when the memory query fails.
    /// </summary>
    public class OverviewDetails
    {
        [JsonProperty("cpuUsagePercentage")]
        public int CPUUsagePercentage
        {
            get;
            set;
        }

        [JsonProperty("memoryUsageAmount")]
        public ulong MemoryUsageAmount
        {
            get;
            set;
        }

        [JsonProperty("memoryTotalAmount")]
        public ulong MemoryTotalAmount
        {
            get;
            set;
        }

        /// <summary>
        /// Holds at most five entries once GetResponseData has filled it, because the idle process
        /// is skipped and the loop stops after five.
        /// </summary>
        [JsonProperty("top5cpuProcesses")]
        public CpuTop5ProcessDetail[] CpuTop5Processes
        {
            get;
            set;
        }

        /// <summary>
        /// Sized to the count returned by the memory ranking, or five blank entries when that
        /// ranking is null or empty.
        /// </summary>
        [JsonProperty("top5memoryProcesses")]
        public MemoryTop5ProcessDetail[] MemoryTop5Processes
        {
            get;
            set;
        }

        /// <summary>
        /// Filled from SystemTicks.GetSystemUpTimeMS.
        /// </summary>
        [JsonProperty("systemUpTime")]
        public ulong SystemUpTime
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Every field is a string; CPUUsage comes from Utility.GetFormattedDouble, and a blank row
    /// uses empty strings.
    /// </summary>
    public class CpuTop5ProcessDetail
    {
        [JsonProperty("processName")]
        public string ProcessName
        {
            get;
            set;
        }

        [JsonProperty("processId")]
        public string ProcessId
        {
            get;
            set;
        }

        [JsonProperty("cpuUsage")]
        public string CPUUsage
        {
            get;
            set;
        }
    }

    /// <summary>
    /// PID and both memory figures are turned into text with the "g" format specifier; a blank row
    /// uses empty strings.
    /// </summary>
    public class MemoryTop5ProcessDetail
    {
        [JsonProperty("processName")]
        public string ProcessName
        {
            get;
            set;
        }

        [JsonProperty("processId")]
        public string ProcessId
        {
            get;
            set;
        }

        [JsonProperty("physicalMemoryUsage")]
        public string PhysicalMemoryUsage
        {
            get;
            set;
        }

        [JsonProperty("virtualMemoryUsage")]
        public string VirtualMemoryUsage
        {
            get;
            set;
        }
    }
    
    public class ReactiveOverviewController : IReactiveToolController
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(AgentActionMessageHandler)));

        /// <summary>
        /// Queries CPU, memory, the two process rankings and up time in sequence, and logs each
        /// part at debug level.
        /// </summary>
        public object GetResponseData(out string returnMessage)
        {
            try
            {
                // Set first so that the success path returns an empty message; the catch block
                // overwrites it.
                returnMessage = string.Empty;
                OverviewDetails overviewDetails = new OverviewDetails();

                //CPU
                overviewDetails.CPUUsagePercentage = ProcessInfoCollector.ProcessInfoCollector.Instance.GetTotalCPUUsage();

                //Memory
                ulong totalMemory = 0 , usedMemory = 0;
                // If the memory query returns false, both memory fields keep their default 0, and
                // the debug log below shows 0 bytes.
                if (PinvokeGlobalMemStatEx.GetMemDetails(ref totalMemory, ref usedMemory))
                {
                    overviewDetails.MemoryTotalAmount = totalMemory;
                    overviewDetails.MemoryUsageAmount = usedMemory;
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("GetOverviewData: CPU {0}%, Total memory: {1} bytes, Memory usage: {2} bytes", overviewDetails.CPUUsagePercentage,
                    overviewDetails.MemoryTotalAmount, overviewDetails.MemoryUsageAmount);
                }

                //Memory Top 5 Processes
                List<ProcessInfoCollector.TopProcessItem> topMemoryProcesses = ProcessInfoCollector.ProcessInfoCollector.Instance.GetTopN(5, "MEMORY");
                // A null or empty ranking falls through to the placeholder branch.
                if (topMemoryProcesses != null && topMemoryProcesses.Count > 0)
                {
                    // Sized to the returned count rather than a fixed five, so a ranking of three
                    // gives a three-element array.
                    overviewDetails.MemoryTop5Processes = new MemoryTop5ProcessDetail[topMemoryProcesses.Count];
                    int pos = 0;
                    foreach (ProcessInfoCollector.TopProcessItem item in topMemoryProcesses)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("GetOverviewData (Top 5 memory): {0}. Name: {1} (PID: {2}, VirMemoryInUse: {3}, PhyMemoryInUse: {4})", pos + 1,
                            item.Name, item.ProcessID, item.VirMemoryConsumption, item.PhyMemoryConsumption); 
                        }

                        overviewDetails.MemoryTop5Processes[pos] = new MemoryTop5ProcessDetail();
                        overviewDetails.MemoryTop5Processes[pos].ProcessName = item.Name;
                        overviewDetails.MemoryTop5Processes[pos].ProcessId = item.ProcessID.ToString("g");
                        overviewDetails.MemoryTop5Processes[pos].VirtualMemoryUsage = item.VirMemoryConsumption.ToString("g");
                        overviewDetails.MemoryTop5Processes[pos].PhysicalMemoryUsage = item.PhyMemoryConsumption.ToString("g");
                        pos++;
                    }                    
                }
                else
                {
                    // Five placeholder rows with empty strings stand in when no memory ranking is
                    // available.
                    overviewDetails.MemoryTop5Processes = new MemoryTop5ProcessDetail[5];
                    for (int i = 0; i < overviewDetails.MemoryTop5Processes.Length; i++)
                    {
                        MemoryTop5ProcessDetail aMemoryTop5ProcessDetail = new MemoryTop5ProcessDetail();
                        aMemoryTop5ProcessDetail.ProcessId = "";
                        aMemoryTop5ProcessDetail.ProcessName = "";
                        aMemoryTop5ProcessDetail.PhysicalMemoryUsage = "";
                        aMemoryTop5ProcessDetail.VirtualMemoryUsage = "";
                        overviewDetails.MemoryTop5Processes[i] = aMemoryTop5ProcessDetail;
                    }
                }

                //CPU Top 5 Processes
                List<ProcessInfoCollector.TopProcessItem> topCpuProcesses = ProcessInfoCollector.ProcessInfoCollector.Instance.GetTopN(6, "CPU");                
                // Six entries are requested, one more than needed, so that five can remain after
                // the idle process (PID 0) is dropped.
                if(topCpuProcesses != null && topCpuProcesses.Count > 0)
                {
                    // the idle process (ID 0) is left out
                    if (topCpuProcesses.Count == 6 || topCpuProcesses.Exists(item => item.ProcessID == 0))
                    {
                        // Trace: 6 items without PID 0 give an array of 5, and the sixth item is
                        // never reached because of the break; 6 items including PID 0 give 5 slots
                        // for the 5 others; 4 items including PID 0 give 3 slots.
                        overviewDetails.CpuTop5Processes = new CpuTop5ProcessDetail[topCpuProcesses.Count - 1];
                    }
                    else
                    {
                        // Fewer than six items and no PID 0, so every item gets a slot; for
                        // example, 3 items give an array of 3.
                        overviewDetails.CpuTop5Processes = new CpuTop5ProcessDetail[topCpuProcesses.Count];
                    }

                    int pos = 0;
                    foreach (ProcessInfoCollector.TopProcessItem item in topCpuProcesses)
                    {
                        // pos advances only for items that are written, so the array stays packed
                        // without gaps where PID 0 was.
                        if (item.ProcessID != 0)
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("GetOverviewData (Top 5 cpu): {0}. Name: {1} (PID: {2}, Cpu usage: {3}%)", pos + 1, item.Name, item.ProcessID, item.CpuUsagePercent);
                            }

                            overviewDetails.CpuTop5Processes[pos] = new CpuTop5ProcessDetail();
                            overviewDetails.CpuTop5Processes[pos].ProcessName = item.Name;
                            overviewDetails.CpuTop5Processes[pos].ProcessId = item.ProcessID.ToString();
                            // CPU share is passed to Utility.GetFormattedDouble with 7 as its
                            // second argument and stored as a string.
                            overviewDetails.CpuTop5Processes[pos].CPUUsage = Utility.GetFormattedDouble(item.CpuUsagePercent, 7);
                            pos++;
                            // Stops after the fifth row, which keeps a six-item list without PID 0
                            // from writing past the five-slot array.
                            if (pos > 4)
                            {
                                break;
                            }
                        }
                    }                    
                }
                else
                {
                    // Same five-row placeholder as for memory, used when the CPU ranking is null
                    // or empty.
                    overviewDetails.CpuTop5Processes = new CpuTop5ProcessDetail[5];
                    for (int i = 0; i < overviewDetails.CpuTop5Processes.Length; i++)
                    {
                        CpuTop5ProcessDetail aCpuTop5ProcessDetail = new CpuTop5ProcessDetail();
                        aCpuTop5ProcessDetail.ProcessId = "";
                        aCpuTop5ProcessDetail.ProcessName = "";
                        aCpuTop5ProcessDetail.CPUUsage = "";
                        overviewDetails.CpuTop5Processes[i] = aCpuTop5ProcessDetail;
                    }
                }

                //System UpTime
                overviewDetails.SystemUpTime = SystemTicks.GetSystemUpTimeMS();

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("GetOverviewData (SystemUpTime: {0}.)", overviewDetails.SystemUpTime);
                }

                return overviewDetails;
            }
            catch (Exception ex)
            {
                // On failure the partly filled object is discarded, and the caller receives null
                // plus this message.
                returnMessage = ex.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("Exception in GetOverviewData: {0}", ex.Message);
                }
            }

            return null;
        }        
    }
}

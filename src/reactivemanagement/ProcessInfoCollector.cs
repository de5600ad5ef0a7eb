using System;
using System.Collections.Generic;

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

    public class ProcessInfoCollector
    {
        public static ProcessInfoCollector Instance { get; } = new ProcessInfoCollector();
        public int GetTotalCPUUsage() { throw new NotImplementedException("issue 8"); }
        public List<TopProcessItem> GetTopN(int n, string kind) { throw new NotImplementedException("issue 8"); }
    }
}

using System;
using System.Runtime.InteropServices;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// The physical memory of the machine (GlobalMemoryStatusEx).
    /// </summary>
    public static class PinvokeGlobalMemStatEx
    {
        [StructLayout(LayoutKind.Sequential)]
        private class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        /// <summary>Total and used physical memory in bytes; false when Windows cannot tell.</summary>
        public static bool GetMemDetails(ref ulong total, ref ulong used)
        {
            try
            {
                MEMORYSTATUSEX status = new MEMORYSTATUSEX();
                if (!GlobalMemoryStatusEx(status))
                {
                    return false;
                }
                total = status.ullTotalPhys;
                used = status.ullTotalPhys - status.ullAvailPhys;
                return true;
            }
            catch (Exception)
            {
                // no kernel32 (not Windows)
                return false;
            }
        }
    }

    public static class SystemTicks
    {
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>Milliseconds since the system started.</summary>
        public static ulong GetSystemUpTimeMS()
        {
            try
            {
                return GetTickCount64();
            }
            catch (Exception)
            {
                // no kernel32 (not Windows): the 32-bit count, which wraps after 49.7 days
                return (uint)Environment.TickCount;
            }
        }
    }
}

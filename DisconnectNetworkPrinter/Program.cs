using System;
using System.Runtime.InteropServices;

namespace dradaria.agent.DisconnectNetworkPrinter
{
    /// <summary>
    /// Removes the named printer connection for the user who runs it (the agent runs it in the user's session
    /// to delete that user's network printer): DisconnectNetworkPrinter.exe "\\server\printer". The exit code is
    /// 0, or the Win32 error.
    /// </summary>
    public static class Program
    {
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeletePrinterConnection(string name);

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: DisconnectNetworkPrinter.exe \"\\\\server\\printer\"");
                return 87;
            }
            if (!DeletePrinterConnection(args[0]))
            {
                int error = Marshal.GetLastWin32Error();
                Console.Error.WriteLine("DeletePrinterConnection {0} failed with error {1}.", args[0], error);
                return error;
            }
            return 0;
        }
    }
}

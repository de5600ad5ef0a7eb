using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// The sessions on a server (Remote Desktop Services API), each with its user, connect state and whether it is
    /// the console session. When the API fails it logs and returns what it has.
    /// </summary>
    public class GetLastLoggedInUser
    {
        public enum WTS_CONNECTSTATE_CLASS
        {
            Active, Connected, ConnectQuery, Shadow, Disconnected, Idle, Listen, Reset, Down, Init
        }

        public class userLoggedInfo
        {
            public string domainUserName;
            public WTS_CONNECTSTATE_CLASS connectState;
            public bool consoleSession;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public int SessionID;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        private const int WTSUserName = 5;
        private const int WTSDomainName = 7;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern IntPtr WTSOpenServer(string pServerName);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        private readonly AgentLog _logger;

        public GetLastLoggedInUser(AgentLog logger)
        {
            _logger = logger;
        }

        public List<userLoggedInfo> ListUsers(string host)
        {
            List<userLoggedInfo> users = new List<userLoggedInfo>();
            IntPtr server = IntPtr.Zero;
            try
            {
                server = WTSOpenServer(host);
                if (server == IntPtr.Zero)
                {
                    // a zero handle would be this machine's, not the host's
                    _logger.ErrorFormat("ListUsers=> WTSOpenServer on {0} failed with error {1}", host, Marshal.GetLastWin32Error());
                    return users;
                }
                IntPtr sessions;
                int count;
                if (!WTSEnumerateSessions(server, 0, 1, out sessions, out count))
                {
                    _logger.ErrorFormat("ListUsers=> WTSEnumerateSessions on {0} failed with error {1}", host, Marshal.GetLastWin32Error());
                    return users;
                }
                try
                {
                    int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                    for (int i = 0; i < count; i++)
                    {
                        WTS_SESSION_INFO session = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(sessions.ToInt64() + i * size), typeof(WTS_SESSION_INFO));
                        string userName = QuerySessionString(server, session.SessionID, WTSUserName);
                        if (!String.IsNullOrEmpty(userName))
                        {
                            userLoggedInfo user = new userLoggedInfo();
                            user.domainUserName = QuerySessionString(server, session.SessionID, WTSDomainName) + "\\" + userName;
                            user.connectState = session.State;
                            user.consoleSession = (String.Compare(session.pWinStationName, "Console", true) == 0);
                            users.Add(user);
                        }
                    }
                }
                finally
                {
                    WTSFreeMemory(sessions);
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("ListUsers=> sessions on {0} caught exception: {1}", host, ex.Message);
            }
            finally
            {
                if (server != IntPtr.Zero)
                {
                    WTSCloseServer(server);
                }
            }

            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("ListUsers=> {0} sessions with a user on {1}", users.Count, host);
            }
            return users;
        }

        private static string QuerySessionString(IntPtr server, int sessionId, int infoClass)
        {
            IntPtr buffer;
            int bytes;
            if (!WTSQuerySessionInformation(server, sessionId, infoClass, out buffer, out bytes))
            {
                return null;
            }
            try
            {
                return Marshal.PtrToStringAnsi(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
    }
}

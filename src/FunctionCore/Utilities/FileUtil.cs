/*
 * Asks the Windows Restart Manager which processes have a file open. WhoIsLocking starts a
 * session, registers the one path, and calls RmGetList first with an empty buffer. A result of 0
 * means no process holds the file, and an empty list is returned; ERROR_MORE_DATA instead reports
 * how many entries a second call needs. Any other failure throws, and the session is ended in
 * every case.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace FunctionCore.Utilities
{
    public static class FileUtil
    {
        /// <summary>
        /// ERROR_MORE_DATA, the value RmGetList returns when the buffer is too small for the
        /// affected processes.
        /// </summary>
        private const int ErrorMoreData = 234;

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            /// <summary>
            /// Inline buffer sizes as Restart Manager defines them; the sizes and order must match
            /// for the array to be read back correctly.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

        /// <summary>
        /// The names of the processes that hold the file open, as the Restart Manager reports them.
        /// </summary>
        public static List<string> WhoIsLocking(string path)
        {
            var processes = new List<string>();
            uint handle;
            // The builder receives the session key and is sized for the key plus its terminator.
            if (RmStartSession(out handle, 0, new StringBuilder(33)) != 0)
                throw new Exception("Could not begin restart session.");

            try
            {
                uint needed, count = 0, reasons = 0;
                // Registers one file, with no applications and no services.
                if (RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null) != 0)
                    throw new Exception("Could not register resource.");

                var res = RmGetList(handle, out needed, ref count, null, ref reasons);
                if (res == ErrorMoreData)
                {
                    var infos = new RM_PROCESS_INFO[needed];
                    // count tells the second call how big infos is, and on return it holds how
                    // many entries were filled; for example, needed 2 gives an array of 2 and two
                    // names.
                    count = needed;
                    res = RmGetList(handle, out needed, ref count, infos, ref reasons);
                    // Names are read only when the second call succeeded.
                    for (var i = 0; res == 0 && i < count; i++)
                        processes.Add(infos[i].strAppName);
                }

                if (res != 0)
                    throw new Exception("Could not list processes locking resource.");
            }
            finally
            {
                // Ends the session whether or not a step above threw.
                RmEndSession(handle);
            }

            return processes;
        }
    }
}

/*
 * Finds the processes that hold a set of files open, builds the list of printer-related files to
 * check for a driver type, and restarts the print spooler service. WhoIsLocking runs a Windows
 * Restart Manager session in a fixed order: start a session, register the file paths, ask once for
 * the count of holders, ask again with a buffer of that size, then end the session. LoadFileList
 * picks a name prefix and a suffix from the driver type and from IsWindowsServer, and Program
 * passes the array it returns to WhoIsLocking. The class keeps no state besides constants, so its
 * methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace Unlocker {
    public static class FileUtil {

        /// <summary>
        /// Starting value for the reboot-reasons argument of RmGetList. The two CCH sizes feed the
        /// SizeConst attributes of RM_PROCESS_INFO, which is why they must stay compile-time
        /// constants.
        /// </summary>
        private const int RmRebootReasonNone = 0;
        private const int CCH_RM_MAX_APP_NAME = 255;
        private const int CCH_RM_MAX_SVC_NAME = 63;
        private const int OS_ANYSERVER = 29;

        /// <summary>
        /// Only file names are registered here, because WhoIsLocking passes zero applications and
        /// zero services with null arrays. Unicode marshalling sends each path as a wide string.
        /// </summary>
        [DllImport("rstrtmgr.dll", EntryPoint = "RmRegisterResources", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle,
            UInt32 nFiles, String[] rgsFilenames,
            UInt32 nApplications,
            [In] RM_UNIQUE_PROCESS[] rgApplications,
            UInt32 nServices,
            String[] rgsServiceNames);

        [DllImport("rstrtmgr.dll", EntryPoint = "RmStartSession", CharSet = CharSet.Auto)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll", EntryPoint = "RmEndSession")]
        private static extern int RmEndSession(uint pSessionHandle);

        /// <summary>
        /// Called twice per lookup: first with a null array and a zero count to learn the size
        /// needed, then with an array of that size. pnProcInfo goes in as the array capacity and
        /// comes back as the number of entries filled.
        /// </summary>
        [DllImport("rstrtmgr.dll", EntryPoint = "RmGetList")]
        private static extern int RmGetList(uint dwSessionHandle,
                                           out uint pnProcInfoNeeded,
                                           ref uint pnProcInfo,
                                           [In, Out] RM_PROCESS_INFO[] rgAffectedApps,
                                           ref uint lpdwRebootReasons);

        /// <summary>
        /// Imported by ordinal rather than by name, so the entry point string must stay exactly as
        /// written.
        /// </summary>
        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        private static extern bool IsOS(int os);

        /// <summary>
        /// Queries the OS on every call, and LoadFileList calls it once per recognised driver type
        /// to choose between the server and non-server suffix.
        /// </summary>
        public static bool IsWindowsServer()
        {
            return IsOS(OS_ANYSERVER);
        }


        /// <summary>
        /// Find out what process(es) have a lock on the specified files.
        /// </summary>
        /// <param name="resources">Paths of the files.</param>
        /// <returns>Processes locking the files</returns>
        /// <remarks>
        /// See also:
        /// http://msdn.microsoft.com/en-us/library/windows/desktop/aa373661(v=vs.85).aspx
        /// </remarks>
        public static List<Process> WhoIsLocking(string[] resources)
        {
            uint handle;
            // A new GUID string on each call gives each lookup its own session key, so separate
            // calls open separate sessions.
            var key = Guid.NewGuid().ToString();
            // Starts empty so that a file set with no holders returns an empty list rather than
            // null.
            var processes = new List<Process>();

            var res = RmStartSession(out handle, 0, key);
            
            // Thrown before the try block, so RmEndSession is never called on a handle that was
            // not obtained.
            if (res != 0) throw new Exception("Could not begin restart session. Unable to determine file locker.");

            try
            {
                const uint ERROR_MORE_DATA = 234;
                // pnProcInfo starts at 0, so the first RmGetList call supplies no buffer and only
                // reports how many entries are needed.
                uint pnProcInfoNeeded = 0,
                     pnProcInfo = 0,
                     lpdwRebootReasons = RmRebootReasonNone;

                // Any non-zero result means the paths were not registered. The session opened
                // above is still closed by the finally block.
                res = RmRegisterResources(handle, (uint)resources.Length, resources, 0, null, 0, null);

                if (res != 0)
                    throw new Exception("Could not register resource.");

                //Note: there's a race condition here -- the first call to RmGetList() returns
                //      the total number of process. However, when we call RmGetList() again to get
                //      the actual processes this number may have increased.
                res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, null, ref lpdwRebootReasons);

                // ERROR_MORE_DATA means at least one process holds a file. A result of 0 on this
                // first call means none do, and the method returns the empty list. Any other code
                // throws.
                if (res == ERROR_MORE_DATA)
                {
                    // Create an array to store the process results
                    var processInfo = new RM_PROCESS_INFO[pnProcInfoNeeded];
                    // Tells the second call how many slots processInfo has. For example, if 3
                    // holders were reported, pnProcInfo goes in as 3.
                    pnProcInfo = pnProcInfoNeeded;

                    // Get the list
                    res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, processInfo, ref lpdwRebootReasons);

                    // If more holders appeared between the two calls, the second call does not
                    // return 0, so this path throws instead of returning a partial list.
                    if (res == 0)
                    {
                        // After the second call, pnProcInfo holds the number of entries actually
                        // written, and that number bounds the loop below.
                        processes = new List<Process>((int)pnProcInfo);

                        // Enumerate all of the results and add them to the 
                        // list to be returned
                        for (int i = 0; i < pnProcInfo; i++)
                        {
                            try
                            {
                                // Only the process id is used here; the start time and names in
                                // RM_PROCESS_INFO are not read. A process found here can still
                                // exit before the caller acts on it.
                                processes.Add(Process.GetProcessById(processInfo[i].Process.dwProcessId));
                            }
                            // catch the error -- in case the process is no longer running
                            catch (ArgumentException) { }
                        }
                    }
                    else throw new Exception("Could not list processes locking resource.");
                }
                else if (res != 0) throw new Exception("Could not list processes locking resource. Failed to get size of result.");
            }
            finally
            {
                // Runs on success and on every throw after RmStartSession succeeded, so each
                // opened session is closed exactly once.
                RmEndSession(handle);
            }

            return processes;
        }

        // restart the spooler service
        public static void RestartPrintSpooler()
        {
            try
            {
                // The using block disposes the controller even when Stop, Start or a wait throws.
                using (ServiceController sc = new ServiceController("Spooler"))
                {
                    // A spooler that is already stopped skips the stop step and goes straight to
                    // Start.
                    if (!sc.Status.Equals(ServiceControllerStatus.Stopped))
                    {
                        // When a stop is already pending, Stop is not called again, but Start
                        // still waits for the spooler to report Stopped.
                        if (!sc.Status.Equals(ServiceControllerStatus.StopPending))
                        {
                            sc.Stop();
                        }
                        // With no timeout given, this blocks until the service reports Stopped.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                    // Start is only reached once the service is stopped. For example, a Running
                    // spooler goes through stop requested, Stopped, Start, then waits for Running.
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running);
                }
            }
            catch 
            {
                // Any failure, such as a missing service or denied access, ends the method without
                // reporting it, so callers cannot tell a restart from a failure.
                return;
            }
        }

        // return a file list according to the driver type
        public static string[] LoadFileList(int iDriverType)
        {
            // Driver prefix and platform suffix
            string DRV = "";
            // Both values stay empty for a driver type outside 0 to 13, so the spool entries in
            // the returned array become names such as Pro.dll and Drv.dll.
            string SUFFIX = "";

            // Check driver type
            switch (iDriverType)
            {
                // Client Drivers
                case 0:
                    // Types 0 to 4 each pick one of five prefixes and take TD on a server OS, ND
                    // otherwise.
                    DRV = "BuC";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TD";
                    }
                    else
                    {
                        SUFFIX = "ND";
                    }
                    break;
                case 1:
                    DRV = "BuA";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TD";
                    }
                    else
                    {
                        SUFFIX = "ND";
                    }
                    break;
                case 2:
                    DRV = "BuE";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TD";
                    }
                    else
                    {
                        SUFFIX = "ND";
                    }
                    break;
                case 3:
                    DRV = "BuM";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TD";
                    }
                    else
                    {
                        SUFFIX = "ND";
                    }
                    break;
                case 4:
                    DRV = "BuP";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TD";
                    }
                    else
                    {
                        SUFFIX = "ND";
                    }
                    break;
                // Server Drivers
                case 5:
                    // Types 5 to 9 reuse the prefixes of types 0 to 4 but take TS on a server OS
                    // and NT otherwise. For example, type 6 on a workstation yields prefix BuA
                    // with suffix NT.
                    DRV = "BuC";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TS";
                    }
                    else
                    {
                        SUFFIX = "NT";
                    }
                    break;
                case 6:
                    DRV = "BuA";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TS";
                    }
                    else
                    {
                        SUFFIX = "NT";
                    }
                    break;
                case 7:
                    DRV = "BuE";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TS";
                    }
                    else
                    {
                        SUFFIX = "NT";
                    }
                    break;
                case 8:
                    DRV = "BuM";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TS";
                    }
                    else
                    {
                        SUFFIX = "NT";
                    }
                    break;
                case 9:
                    DRV = "BuP";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TS";
                    }
                    else
                    {
                        SUFFIX = "NT";
                    }
                    break;
                // Type P2E
                case 10:
                    // Types 10, 11 and 12 give identical results: prefix P2E with TS or NT.
                    DRV = "P2E";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TS";
                    }
                    else
                    {
                        SUFFIX = "NT";
                    }
                    break;
                case 11:
                    DRV = "P2E";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TS";
                    }
                    else
                    {
                        SUFFIX = "NT";
                    }
                    break;
                case 12:
                    DRV = "P2E";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TS";
                    }
                    else
                    {
                        SUFFIX = "NT";
                    }
                    break;
                // EPA
                case 13:
                    // Type 13 uses prefix EPA with the same TS or NT choice as types 5 to 12.
                    DRV = "EPA";
                    if (IsWindowsServer())
                    {
                        SUFFIX = "TS";
                    }
                    else
                    {
                        SUFFIX = "NT";
                    }
                    break;
            }

            // Always returns 19 paths: eleven fixed file names in the system directory, then four
            // names built from the prefix and suffix under the x64 spool folders and the same four
            // under the W32X86 folders. For example, type 6 on a non-server OS joins BuA, Drv and
            // NT into spool\drivers\x64\3\BuADrvNT.dll under the system directory.
            return new string[] 
            {             
                Path.Combine(Environment.SystemDirectory, "BiImgUser.dll"),
                Path.Combine(Environment.SystemDirectory, "BiPDFInterfaceP.dll"),
                Path.Combine(Environment.SystemDirectory, "BiPDFP.dll"),
                Path.Combine(Environment.SystemDirectory, "BiPDFResources.dll"),
                Path.Combine(Environment.SystemDirectory, "BiRegExp.dll"),
                Path.Combine(Environment.SystemDirectory, "BuAAppNT.exe"), 
                Path.Combine(Environment.SystemDirectory, "BuAMonNT.dll"),
                Path.Combine(Environment.SystemDirectory, "Dib32.dll"),
                Path.Combine(Environment.SystemDirectory, "Jpeg32.dll"),
                Path.Combine(Environment.SystemDirectory, "Pdf32.dll"), 
                Path.Combine(Environment.SystemDirectory, "Tiff32.dll"),
                Path.Combine(Environment.SystemDirectory, @"spool\prtprocs\x64", DRV + "Pro" + SUFFIX + ".dll"), 
                Path.Combine(Environment.SystemDirectory, @"spool\drivers\x64\3", DRV + "Drv" + SUFFIX + ".dll"),
                Path.Combine(Environment.SystemDirectory, @"spool\drivers\x64\3", DRV + "Res" + SUFFIX + ".dll"),
                Path.Combine(Environment.SystemDirectory, @"spool\drivers\x64\3", DRV + "Uif" + SUFFIX + ".dll"),
                Path.Combine(Environment.SystemDirectory, @"spool\prtprocs\W32X86", DRV + "Pro" + SUFFIX + ".dll"), 
                Path.Combine(Environment.SystemDirectory, @"spool\drivers\W32X86\3", DRV + "Drv" + SUFFIX + ".dll"),
                Path.Combine(Environment.SystemDirectory, @"spool\drivers\W32X86\3", DRV + "Res" + SUFFIX + ".dll"),
                Path.Combine(Environment.SystemDirectory, @"spool\drivers\W32X86\3", DRV + "Uif" + SUFFIX + ".dll")
            };
        }

        /// <summary>
        /// Sequential layout with Unicode strings mirrors the native structure that RmGetList
        /// fills, so field order and sizes must not change. Each name buffer is one character
        /// longer than its maximum to hold the terminating null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
            public string strAppName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
            public string strServiceShortName;

            public RM_APP_TYPE ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        /// <summary>
        /// Pairs a process id with that process's start time; only dwProcessId is read in this
        /// file.
        /// </summary>
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        /// <summary>
        /// The marshaller copies raw integers into ApplicationType, so these numbers must stay as
        /// they are.
        /// </summary>
        private enum RM_APP_TYPE
        {
            RmUnknownApp = 0,
            RmMainWindow = 1,
            RmOtherWindow = 2,
            RmService = 3,
            RmExplorer = 4,
            RmConsole = 5,
            RmCritical = 1000
        }

    }

}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace Unlocker {
    /// <summary>
    /// Entry point. One argument opens the window for that driver type; three arguments run
    /// silently and end every process locking the driver files.
    /// </summary>
    static class Program {

        // Public variable set constant
        public const string VERSION_STR = "15.90";
        public const string VERSION_REVISION = "15.9.0.2283";
        public const string COPYYEAR = "2019";

        // Driver Type
        public static int iDriverType = 6;

        // Check silent mode
        public static bool bSilent = true;

        // Should we log stuff ?
        public static bool bEnableLog = true;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(String[] args) {

            // check if we have something as args
            if (args.Length == 1) {
                // A non-numeric type falls back to 6. A numeric value outside 0 to 13 is passed
                // through unchanged.
                if (!Int32.TryParse(args[0], out iDriverType)) {
                    // Default is "BuA"
                    iDriverType = 6;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1(iDriverType));
                return 0;
            }
            else if (args.Length == 3) {
                // Silent hammer mode
                // First the driver type
                // Third the log flag

                // Check log flag
                // Only the value 1 turns logging on, and unparsable text also keeps it on.
                int iLogFlag = 1;
                if (!Int32.TryParse(args[2], out iLogFlag)) {

                    // by default we always log
                    bEnableLog = true;

                } else {

                    // If the value is set to one enable logs
                    if(iLogFlag == 1) {
                        bEnableLog = true;
                    } else {
                        bEnableLog = false;
                    }

                }

                // Log only when log is enabled
                TraceLog("Start AlneNor version " + VERSION_REVISION);
                
                // Check driver type
                if (!Int32.TryParse(args[0], out iDriverType)) {
                    // Default is "BuA"
                    iDriverType = 6;
                }
                // The second argument is never read in silent mode.
                TraceLog("Start AlneNor: Driver Type: " + iDriverType);

                // Always on for the hammer
                bSilent = true;
                // bSilent is forced true just above, so the interactive branch below is never
                // reached from this path.
                TraceLog("Start AlneNor: Silent mode: " + bSilent.ToString());

                // Ok get the list of files via driver type variable
                if (bSilent) {
                    // Silent mode Hammer on
                    TraceLog("Start AlneNor: Silent mode.");

                    var processes = new List<Process>();
                    try {

                        string[] ImagingFiles = FileUtil.LoadFileList(iDriverType);
                        foreach (string filename in ImagingFiles) {
                            TraceLog("Start AlneNor: Check: " + filename);
                        }

                        // A lookup failure is logged and returns 1, so callers can tell "no lockers"
                        // from "lookup failed".
                        try {
                            // Ok will ask here for the locking process for the driver
                            processes = FileUtil.WhoIsLocking(ImagingFiles);

                        } catch (Exception exp) {
                            TraceLog("Start AlneNor: Error occurred while checking process: " + exp.Message);
                            return 1;
                        }

                        // A Kill failure, such as a process that has already exited or access
                        // being denied, is logged and the loop goes on with the next process.
                        foreach (var process in processes) {
                            try {
                                TraceLog("Start AlneNor: Close process: " + process.ProcessName);
                                process.Kill();

                            } catch (Exception exp) {
                                TraceLog("Start AlneNor: Error occurred while restaring process: " + exp.Message);
                            }
                        }

                        // Returns 0 whether or not every locking process was ended.
                        return 0;

                    } catch (Exception exp) {
                        TraceLog("Start AlneNor: Error occurred while checking processes: " + exp.Message);
                        return 1;
                    }
                }
                else {

                    // Interactive mode show the UI
                    TraceLog("Start AlneNor: Interactive mode.");

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Form1(iDriverType));
                }

            }

            // We should have exited earlier - if not return 1
            return 1;
        }

        // Define a method to concatenate a log message to our text document
        public static void TraceLog(string msg) {

            // Only Log when allowed
            if (bEnableLog) {

                // Create our text document var path;
                string strPath = Path.GetTempPath() + "BiPDMSITraceDataLog.txt";

                // Get Local Time from system
                DateTime timeNow = DateTime.Now;

                // Check if the file exits
                if (!System.IO.File.Exists(strPath)) {

                    // Create the file and write to it
                    System.IO.File.WriteAllText(strPath, timeNow.ToString("MM/dd/yy HH:mm:ss") + ": " + msg + Environment.NewLine);

                } else {

                    // Append to the file when existing
                    System.IO.File.AppendAllText(strPath, timeNow.ToString("MM/dd/yy HH:mm:ss") + ": " + msg + Environment.NewLine);

                }

            }

        }

    }

}

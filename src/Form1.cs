using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace Unlocker {
    /// <summary>
    /// The window for one driver type: lists the processes that hold its files, ends them and
    /// restarts the print spooler.
    /// </summary>
    public partial class Form1 : Form {

        // Driver type whose files are checked
        private int iDriverType;

        // Processes found by the last check
        private List<Process> processes = new List<Process>();

        public Form1(int iDriverType) {
            InitializeComponent();
            this.iDriverType = iDriverType;
            this.Text = "Unlocker " + Program.VERSION_STR;
        }

        private void Form1_Load(object sender, EventArgs e) {
            ListProcesses();
        }

        // Ask for the processes locking the driver files and show one line a process
        private void ListProcesses() {
            listProcesses.Items.Clear();
            try {
                processes = FileUtil.WhoIsLocking(FileUtil.LoadFileList(iDriverType));
            } catch (Exception exp) {
                processes = new List<Process>();
                labelStatus.Text = exp.Message;
                Program.TraceLog("Start AlneNor: Error occurred while checking process: " + exp.Message);
                return;
            }
            foreach (var process in processes) {
                listProcesses.Items.Add(process.ProcessName + " (" + process.Id + ")");
            }
            labelStatus.Text = processes.Count == 0 ? "No process holds the driver files." : "Processes holding the driver files:";
        }

        private void buttonEnd_Click(object sender, EventArgs e) {
            foreach (var process in processes) {
                try {
                    Program.TraceLog("Start AlneNor: Close process: " + process.ProcessName);
                    process.Kill();

                } catch (Exception exp) {
                    Program.TraceLog("Start AlneNor: Error occurred while restaring process: " + exp.Message);
                }
            }
            ListProcesses();
        }

        private void buttonRestart_Click(object sender, EventArgs e) {
            FileUtil.RestartPrintSpooler();
            ListProcesses();
        }

    }

}

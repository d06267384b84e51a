/*
 * Runs a Windows Forms tray application with no main window. The constructor exits if another
 * process with the same name is running. It then sets up file logging from the registry, deletes
 * old log files, builds the tray icon and its menu, starts BkuInterfaceMenu and checks that the
 * required library files are installed. Main runs the message loop on this context; exiting from
 * the tray menu ends the loop, and Dispose stops BkuMainMenu. Any exception during startup is
 * logged and ends the application.
 */
using SolviDor.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelmeVex
{
    //----------------------------------------------------------------------------------
    internal class Program : ApplicationContext
    {
        public NotifyIcon trayIcon;
        private ASignClientMenu asignClientMenu;

        //----------------------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                BkuMainMenu.stop();
            }

            base.Dispose(disposing);
        }

        private string ASignClientRegKey = @"SOFTWARE\SolviDor GmbH\a.sign Client";

        //----------------------------------------------------------------------------------
        public Program()
        {
            try
            {
                // Runs before logging is set up, so a second instance leaves without writing a log
                // entry.
                checkIfRunning();
                InitLogging();
                DeleteOldLogFiles();

                // ContextMenuStrip starts empty so the menu classes below can add their items. The
                // exit item is added last, so it is the final entry.
                trayIcon = new NotifyIcon()
                {
                    Icon = Properties.Resources.SolviDorIcon,
                    ContextMenuStrip = new ContextMenuStrip() { },
                    Text = "SolviDor Launcher",
                    Visible = true
                };

                BkuInterfaceMenu bkuInterfaceMenu = new BkuInterfaceMenu();
                if (bkuInterfaceMenu.start())
                {
                    MetaLogging.Instance().LogMessage("ASignLauncher", "Started BKU Interface");
                }
                else
                {
                    MetaLogging.Instance().LogWarning("ASignLauncher", "BKU Interface not running");
                }

                BkuMainMenu.addToMenu(trayIcon);
                asignClientMenu = ASignClientMenu.addToMenu(trayIcon);

                // Runs after asignClientMenu is assigned because a failed check calls its
                // LaunchFixItTool.
                CheckFiles();

                trayIcon.ContextMenuStrip.Items.Add(Properties.Resources.StopLauncher, null, OnExit);
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("ASignLauncher", "Unknown exception - exit application", ex);
                Application.Exit();
            }
        }

        //----------------------------------------------------------------------------------
        private static void checkIfRunning()
        {
            // The list includes this process itself, so a count above one means another copy is
            // running; exit code 0 ends this copy quietly.
            Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);

            if (processes != null && processes.Count() > 1)
            {
                // already running
                Environment.Exit(0);                
            }
        }

        //----------------------------------------------------------------------------------
        private void InitLogging()
        {
            try
            {
                // Checks the current user key first and the local machine key as a fallback; if
                // neither exists, no file logging is set up. The log directory is the folder of
                // the Filename value, and any failure, such as a missing value, is swallowed.
                RegistryKey traceSubKey = Registry.CurrentUser.OpenSubKey(@"Software\SolviDor GmbH\a.sign Client\Trace");
                if (traceSubKey == null)
                {
                    traceSubKey = Registry.LocalMachine.OpenSubKey(@"Software\SolviDor GmbH\a.sign Client\Trace");
                }

                if (traceSubKey != null)
                {
                    string directory = Path.GetDirectoryName((string)traceSubKey.GetValue("Filename"));
                    MetaLogging.Instance().InitFileLogging("DEBUG", "ASignLauncher",
                        directory,
                        false);

                    MetaLogging.Instance().LogMessage("ASignLauncher", "started");
                }
            }
            catch { }
        }

        private void DeleteOldLogFiles()
        {
            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(ASignClientRegKey))
                {
                    if (regKey == null)
                    {
                        //if the key does not exist dont delete the age files
                        return;
                    }

                    // The value must be stored as an integer; a missing or differently typed value
                    // makes the cast throw, and the outer catch skips cleanup. Values below 1 turn
                    // cleanup off.
                    int days = (int)regKey.GetValue("DeleteLogfilesAfterXDays");
                    if(days < 1)
                    {
                        return;
                    }

                    using (RegistryKey traceKey = regKey.OpenSubKey("Trace"))
                    {
                        if(traceKey == null)
                        {
                            return;
                        }

                        DeleteOldFiles(Path.GetDirectoryName((string)traceKey.GetValue("Filename")), days);
                    }
                }

               
            }
            catch { }
        }
        /// <summary>
        /// Deletes *.log files directly in directoryPath whose last write time is more than days
        /// days old. Example: with days 7, a file last written eight days ago is deleted and one
        /// written six days ago is kept. A file that fails to delete does not stop the loop, and
        /// only the last error message is logged, once.
        /// </summary>
        public static void DeleteOldFiles(string directoryPath, int days)
        {
            if (days < 0)
            {
                return;
            }
            if(!Directory.Exists(directoryPath))
            {
                return;
            }


            string[] logFiles = Directory.GetFiles(directoryPath, "*.log");
            DateTime cutoffTime = DateTime.Now.AddDays(-days);

            var hasErrors = false;
            var errorString = "";
            foreach (string logFile in logFiles)
            {
                try
                {
                    if (File.GetLastWriteTime(logFile) < cutoffTime)
                    {
                        File.Delete(logFile);
                    }
                }
                catch (Exception ex) 
                {
                    hasErrors = true;
                    errorString = ex.Message;
                }
            }

            if (hasErrors)
            {
                MetaLogging.Instance().LogError("Error deleting old file from directory path " + directoryPath + ": " + errorString);
            }
        }
        /// <summary>
        /// Does nothing unless FixIt, read from the 64-bit view and then the 32-bit view, equals
        /// "yes" in any letter case.
        /// </summary>
        private void CheckFiles()
        {
            try
            {
                string fixIt = RegistryUtils.GetRegistryValueBothViews(RegistryHive.LocalMachine, 
                    ASignClientRegKey, "FixIt");
                if(fixIt?.ToLower() != "yes")
                {
                    return;
                }

                bool found = true;
                string[] files = { "asignp11.dll", "asignp11a.dll", "asignminidriver.dll" };

                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

                string system32 = Path.Combine(win, "System32");
                string syswow64 = Path.Combine(win, "SysWOW64");

                // Windows redirects System32 for a 32-bit process on a 64-bit system, so the
                // Sysnative alias is used to reach the real System32.
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    system32 = Path.Combine(win, "Sysnative");
                }

                foreach (string file in files)
                {
                    string file32 = Path.Combine(system32, file);
                    // &= does not short-circuit, so every file is checked and each missing one is
                    // logged, not only the first.
                    found &= findFile(file32);

                    if (Environment.Is64BitOperatingSystem)
                    {
                        string file64 = Path.Combine(syswow64, file);
                        found &= findFile(file64);
                    }
                }

                if (!found)
                {
                    MetaLogging.Instance().LogError("Installation not complete, need to repair");
                    // The dialog offers only an OK button, and the repair tool starts when it
                    // returns OK.
                    if (MessageBox.Show(Properties.Resources.CheckFilesMessage, Properties.Resources.CheckFilesTitle, MessageBoxButtons.OK, MessageBoxIcon.Information) == DialogResult.OK)
                    {
                        this.asignClientMenu.LaunchFixItTool();
                    }
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("Exception checking files", ex);
            }
        }

        private bool findFile(string file)
        {
            if (!File.Exists(file))
            {
                MetaLogging.Instance().LogError("Required file not found: " + file);
                return false;
            }

            return true;
        }

        //----------------------------------------------------------------------------------
        void OnExit(object sender, EventArgs e)
        {
            MetaLogging.Instance().LogMessage("ASignLauncher", "exit");
            // Hides the icon before exiting so it does not stay in the notification area.
            trayIcon.Visible = false;
            Application.Exit();
        }

        //----------------------------------------------------------------------------------
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Program program = new Program();
            Application.Run(program);
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // .NET Framework disposes the context when its loop ends (which stops the BKU software), Mono does not
                program.Dispose();
            }
        }
    }
}

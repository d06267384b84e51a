/*
 * Manages a per-user background program that sits in a subfolder of an install directory read from
 * the local-machine registry. It offers a submenu with a status line and a start/stop entry.
 * addToMenuInternal resolves the executable path, builds the items and refreshes their text
 * whenever the context menu opens. It then starts the program silently if no copy owned by the
 * current user is running. Starting first makes sure a Windows service is running. Stopping
 * signals a named per-user event, waits one second and kills whatever user-owned copies remain.
 * Ownership comes from WMI on Windows and from /proc Uid lines elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using SolviDor.Logging;
using System.ServiceProcess;
using System.IO;
using System.Threading;
using System.Text;
using System.Management;
using System.Runtime.InteropServices;


namespace PelmeVex
{
    class BkuInterfaceMenu
    {
        private NotifyIcon trayIcon;
        private ToolStripMenuItem startStopMenuItem;
        private ToolStripMenuItem statusMenuItem;
        /// <summary>
        /// StopProgram appends the Base64 of the ASCII user name, so each user gets a separate
        /// event. For example, user "ab" gives bytes 0x61 0x62, which becomes the suffix "YWI=".
        /// </summary>
        private const string EventName = "Global\\RenvoDexShutdownEvent";

        private string targetProcessName = "RenvoDex";
        private string dir = "";
        /// <summary>
        /// Filled only by isInstalled. StartProgram launches this path, so isInstalled must have
        /// run before any start.
        /// </summary>
        private string exe = "";


        private string ASignClientRegKey = @"SOFTWARE\SolviDor GmbH\a.sign Client";

        public BkuInterfaceMenu()
        {

        }

        /// <summary>
        /// Returns false when not installed. Otherwise it starts the program without a success
        /// balloon if needed, then reports whether a copy owned by the current user is running.
        /// </summary>
        public bool start()
        {
            if (!isInstalled())
            {
                return false;
            }
            if (!IsProcessRunning())
            {
                StartProgram(false);
            }
            return IsProcessRunning();
        }

        public static void addToMenu(NotifyIcon trayIcon)
        {
            BkuInterfaceMenu menu = new BkuInterfaceMenu();
            menu.addToMenuInternal(trayIcon);
        }

        protected String getInstallPath()
        {
            // Blank or missing InstallDir yields null. This makes getPathToExe return null and
            // isInstalled return false.
            String installDir = RegistryUtils.GetRegistryValueBothViews(RegistryHive.LocalMachine, ASignClientRegKey, "InstallDir");
            if (!String.IsNullOrWhiteSpace(installDir))
            {
                // The executable lives in the BkuInterface subfolder of the install directory.
                return Path.Combine(installDir, "BkuInterface");
            }
            return null;
        }
        public bool isInstalled()
        {
            try
            {
                // A side effect of this call is that the exe field is cached for later starts.
                exe = getPathToExe();
                return !String.IsNullOrEmpty(exe);
            }
            catch
            {
            }
            return false;
        }


        public void addToMenuInternal(NotifyIcon trayIcon)
        {
            if (!isInstalled())
            {
                MetaLogging.Instance().LogMessage("BkuInterfaceMenu", "BKU interface not installed");
                return;
            }
            // The tray icon is stored only here; StartProgram and StopProgram use it for balloon
            // tips.
            this.trayIcon = trayIcon;

            startStopMenuItem = new ToolStripMenuItem("Start Program", null, OnStartStop);
            statusMenuItem = new ToolStripMenuItem("Status: Unknown");
            statusMenuItem.Enabled = true;
            statusMenuItem.Click += (s, e) => { };


            ToolStripMenuItem bkuMenu = new ToolStripMenuItem("BKU Interface");
            bkuMenu.DropDownItems.Add(statusMenuItem);
            bkuMenu.DropDownItems.Add(startStopMenuItem);
            trayIcon.ContextMenuStrip.Items.Add(bkuMenu);

            trayIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());

            // Refreshes the labels on every menu open, since the program may have started or
            // exited since the last check.
            trayIcon.ContextMenuStrip.Opening += (s, e) => { UpdateMenuText(); };

            UpdateMenuText();

            // Starts silently when the menu is first built, so no success balloon is shown.
            if (!IsProcessRunning())
            {
                StartProgram(false);
            }
        }


        protected String getPathToExe()
        {
            try
            {
                String installDir = getInstallPath();
                if (installDir != null)
                {
                    return Path.Combine(installDir, targetProcessName + ".exe");
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Chooses start or stop from the live process state rather than from the menu text, then
        /// updates the labels to match.
        /// </summary>
        private void OnStartStop(object sender, EventArgs e)
        {
            if (!IsProcessRunning())
            {
                StartProgram();
            }
            else
            {
                StopProgram();
            }
            UpdateMenuText();
        }

        /// <summary>
        /// show only controls the success balloon; the service-not-running balloon appears even
        /// when show is false. Start failures are logged and swallowed.
        /// </summary>
        private void StartProgram(bool show = true)
        {
            try
            {
                MetaLogging.Instance().LogMessage("BkuInterfaceMenu", "start BKU interface");
                if (CheckService())
                {
                    Process.Start(exe);
                    if (show)
                    {
                        trayIcon.ShowBalloonTip(1, Properties.Resources.StartedTitle, Properties.Resources.StartedInterfaceMsg, ToolTipIcon.Info);
                    }
                }
                else
                {
                    MetaLogging.Instance().LogError("BkuInterfaceMenu", "could not start BKU interface because service not running");
                    trayIcon.ShowBalloonTip(1, "Error", Properties.Resources.ServiceNotRunning, ToolTipIcon.Error);
                }
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("BkuInterfaceMenu", "Failed to start BKU interface", e);
            }
        }
        private bool CheckService()
        {
            // RuntimeInformation reports the OS at run time, so the Windows-only service code
            // below is skipped elsewhere.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // no service manager to ask (as ASignCards' settings dialog): SydeRaService is started on its own
                return true;
            }
            ServiceController sc = new ServiceController("SydeRaService");
            bool started = false;
            try
            {
                // Only Stopped or Paused triggers a start attempt. Any other status, such as
                // Running or StartPending, counts as started.
                if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.Paused)
                {
                    sc.Start();
                    // WaitForStatus throws a timeout exception after 10 seconds. That exception
                    // lands in the catch, so the method returns false.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        started = true;
                    }
                }
                else
                {
                    started = true;
                }

            }
            catch (Exception e)
            {
                // Failures are logged here and the method returns false, for example when the
                // service does not exist or cannot be started.
                MetaLogging.Instance().LogError("BkuInterfaceMenu", "Exception checking service", e);
            }
            return started;
        }


        private void StopProgram(bool show = true)
        {
            try
            {
                MetaLogging.Instance().LogMessage("BkuInterfaceMenu", "stop BKU interface");


                try
                {
                    // OpenExisting throws if the program never created the event; the empty catch
                    // then falls through to the kill step.
                    using (var evt = EventWaitHandle.OpenExisting(EventName + Convert.ToBase64String(Encoding.ASCII.GetBytes(Environment.UserName))))
                    {
                        evt.Set();
                    }
                }
                catch
                {

                }
                // Gives the program one second to exit on its own after the event is set, before
                // any process is killed.
                Thread.Sleep(1000);

                // Only processes owned by the current user are killed. A copy that already exited
                // or cannot be killed is skipped.
                foreach (int id in getProcessForUser())
                {

                    try
                    {
                        Process p = Process.GetProcessById(id);
                        p.Kill();
                        p.WaitForExit();
                    }
                    catch
                    {

                    }
                }
                if (show)
                {
                    trayIcon.ShowBalloonTip(1, Properties.Resources.StoppedTitle, Properties.Resources.StoppedInterfaceMsg, ToolTipIcon.Info);
                }
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("BkuInterfaceMenu", "exception stopping BKU interface", e);
            }
        }
        private bool IsProcessRunning()
        {
            // True when at least one process with the target name belongs to the current user.
            return getProcessForUser().Count > 0;
        }
        private List<int> getProcessForUser()
        {
            List<int> pids = new List<int>();

            // User and domain are compared case-insensitively against each process owner found
            // through WMI.
            string currentUser = Environment.UserName;
            string currentDomain = Environment.UserDomainName;

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // no WMI here: the owner of a process is the Uid line of /proc/<pid>/status
                string uid = File.ReadLines("/proc/self/status").First(l => l.StartsWith("Uid:"));
                // Compares the whole Uid line, so the real, effective, saved and filesystem ids
                // must all match this process's ids. Processes that exit while being read are
                // skipped by the catch.
                foreach (Process p in Process.GetProcessesByName(targetProcessName))
                {
                    try
                    {
                        if (File.ReadLines("/proc/" + p.Id + "/status").First(l => l.StartsWith("Uid:")) == uid)
                        {
                            pids.Add(p.Id);
                        }
                    }
                    catch
                    {
                    }
                }
                return pids;
            }

            try
            {
                // WMI lists processes under the full image name, so the query adds ".exe".
                using (var searcher = new ManagementObjectSearcher(
                    $"SELECT * FROM Win32_Process WHERE Name = '{targetProcessName}.exe'"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        object[] ownerInfo = new object[2];
                        int returnCode = Convert.ToInt32(mo.InvokeMethod("GetOwner", ownerInfo));

                        if (returnCode == 0) // 0 = success
                        {
                            string user = (string)ownerInfo[0];
                            string domain = (string)ownerInfo[1];

                            // Both the user and the domain must match, so the same user name under
                            // another domain is not counted.
                            if (string.Equals(user, currentUser, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(domain, currentDomain, StringComparison.OrdinalIgnoreCase))
                            {
                                // WMI returns ProcessId as a boxed unsigned 32-bit value, so it is
                                // unboxed as uint before the cast to int.
                                uint pid = (uint)mo["ProcessId"];
                                pids.Add((int)pid);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // If WMI fails at the start, the list is empty and the program is reported as not
            // running. If it fails partway, the ids found so far are returned.
            return pids;
        }

        /// <summary>
        /// Start/stop text, status text and status icon are always switched together from one
        /// process check.
        /// </summary>
        private void UpdateMenuText()
        {
            if (!IsProcessRunning())
            {
                startStopMenuItem.Text = Properties.Resources.StartBkuInterface;
                statusMenuItem.Text = "Status: " + Properties.Resources.InactiveStatus;
                statusMenuItem.Image = SystemIcons.Error.ToBitmap();
            }
            else
            {
                startStopMenuItem.Text = Properties.Resources.StopBkuInterface;
                statusMenuItem.Text = "Status: " + Properties.Resources.ActiveStatus;
                statusMenuItem.Image = SystemIcons.Information.ToBitmap();
            }
        }
    }

}

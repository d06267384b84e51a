/*
 * Adds card-management and card-refresh entries to a tray icon's context menu, but only when an
 * install directory is found under a local-machine registry key. The static addToMenu builds the
 * object and then adds the items. The constructor sets up a half-second timer that cycles the tray
 * icon through eleven frames. The management entry starts an executable from the install
 * directory. Refresh starts the animation and reads the certificate hash list on a worker task,
 * removing unused certificates if a registry flag is set, then stops the timer and restores the
 * normal icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using SolviDor.Logging;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace PelmeVex
{
    class ASignClientMenu
    {
        private NotifyIcon _trayIcon;
        /// <summary>
        /// Index into the animation frames. It starts at 0 and is reset to 0 after each refresh.
        /// </summary>
        private int currentFrame = 0;
        private bool isRotating = false;

        private readonly System.Windows.Forms.Timer rotateTimer = new System.Windows.Forms.Timer();

        private string ASignClientRegKey = @"SOFTWARE\SolviDor GmbH\a.sign Client";


        /// <summary>
        /// Private, so instances come only from addToMenu. The frames array is captured by the Tick
        /// lambda and lives as long as the timer handler.
        /// </summary>
        private ASignClientMenu(NotifyIcon trayIcon)
        {
            _trayIcon = trayIcon;
            isRotating = false;

            // Load frames
            Icon[] iconFrames =
            {
            Properties.Resources.rotate1,
            Properties.Resources.rotate2,
            Properties.Resources.rotate3,
            Properties.Resources.rotate4,
            Properties.Resources.rotate5,
            Properties.Resources.rotate6,
            Properties.Resources.rotate7,
            Properties.Resources.rotate8,
            Properties.Resources.rotate9,
            Properties.Resources.rotate10,
            Properties.Resources.rotate11
            };

            // 500 ms per frame, so one full pass through the 11 frames takes 5.5 seconds.
            rotateTimer.Interval = 500;

            rotateTimer.Tick += (s, e) =>
            {
                // Increments before showing, so the first tick shows rotate2. Wraps around: at
                // frame 10, (10 + 1) % 11 = 0 shows rotate1 again.
                currentFrame = (currentFrame + 1) % iconFrames.Count();
                _trayIcon.Icon = iconFrames[currentFrame];

            };
        }

        public static ASignClientMenu addToMenu(NotifyIcon trayIcon)
        {
            ASignClientMenu menu = new ASignClientMenu(trayIcon);
            menu.addToMenuInternal(trayIcon);
            return menu;
        }

        protected String getInstallPath()
        {
            return RegistryUtils.GetRegistryValueBothViews(RegistryHive.LocalMachine, ASignClientRegKey, "InstallDir");
        }

        protected String getPathToExe(String programName)
        {
            // If no install path is found, Path.Combine receives null and throws. The launch
            // method catches and logs that exception.
            return Path.Combine(getInstallPath(), programName + ".exe");
        }

        public bool isInstalled()
        {
            try
            {
                // Any exception while reading the registry counts as not installed.
                return !String.IsNullOrEmpty(getInstallPath());
            }
            catch
            {
            }
            return false;
        }

        public bool CleanCertsOnRefresh()
        {
            // A missing value becomes the empty string. Only the exact text "1" enables cleanup;
            // "true" or "yes" do not.
            string val = RegistryUtils.GetRegistryValueBothViews(RegistryHive.LocalMachine, ASignClientRegKey, "CleanCertsOnRefresh") ?? "";
            if (val == "1")
            {
                return true;
            }
            return false;
        }


        public void addToMenuInternal(NotifyIcon trayIcon)
        {
            // When the client is not installed, nothing is added and the refresh animation can
            // never start.
            if (!isInstalled())
            {
                MetaLogging.Instance().LogMessage("ASignClientMenu", "ASignClient not installed");
                return;
            }

            trayIcon.ContextMenuStrip.Items.Add(
                new ToolStripMenuItem(Properties.Resources.CardManagement, null, OnLaunchCardAdmin));

            trayIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem refreshItem = new ToolStripMenuItem(Properties.Resources.RefreshCard, null, OnRefreshSmartcard);
            // Derives a bold font from the item's current font so the refresh entry stands out
            // from the others.
            refreshItem.Font = new Font(refreshItem.Font, System.Drawing.FontStyle.Bold);
            trayIcon.ContextMenuStrip.Items.Add(refreshItem);

        }

        private void OnLaunchCardAdmin(object sender, EventArgs e)
        {
            launch("ASignCards");
        }

        public void LaunchFixItTool()
        {
            launch("ASignFixit", true);
        }



        /// <summary>
        /// With asAdmin, shell execute and the runas verb ask Windows for elevation. Any failure,
        /// including a declined prompt or a missing file, is logged and not rethrown.
        /// </summary>
        private void launch(String exe, bool asAdmin = false)
        {
            try
            {
                MetaLogging.Instance().LogMessage("ASignClientMenu", "launching " + exe);
                ProcessStartInfo si = new ProcessStartInfo();
                si.FileName = getPathToExe(exe);
                if (asAdmin)
                {
                    si.UseShellExecute = true;
                    si.Verb = "runas";
                }
                Process.Start(si);
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("ASignClientMenu", "Exception launching " + exe, ex);
            }
        }

        private void OnRefreshSmartcard(object sender, EventArgs e)
        {
            MetaLogging.Instance().LogMessage("ASignClientMenu", "Refresh smartcard");
            isRotating = true;
            rotateTimer.Start();
            // The certificate work runs on a pool thread, while the timer keeps ticking on the UI
            // thread.
            Task.Run(() =>
            {
                try
                {
                    List<String> hashes = CertUtils.GetCertHashList();
                    // Cleanup is given the hash list gathered just before it, and runs only when
                    // the registry flag reads "1".
                    if (CleanCertsOnRefresh())
                    {
                        CertUtils.RemoveUnusedCerts(hashes);
                    }
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("ASignClientMenu", "Exception in refresh smartcard thread", ex);
                }
                // This is reached after the try block either succeeds or has its exception logged,
                // so the animation stops in both cases.
                rotateTimer.Stop();
                _trayIcon.Icon = Properties.Resources.SolviDorIcon;
                // Resetting here makes the next refresh begin again from the same frame.
                currentFrame = 0;
                isRotating = false;
            });
        }



    }
}

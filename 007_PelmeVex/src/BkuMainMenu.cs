/*
 * Controls a desktop program whose install directory and DisableFunctions_ switches are read from
 * a local-machine registry key, trying the 64-bit registry view before the 32-bit one. A single
 * instance is held in a static field; its constructor reads the switches and starts the program
 * unless starting with the launcher is disabled. addToMenu adds a submenu with a checkable
 * start/stop item, per-user autostart and auto-update toggles, and launchers for helper
 * executables in the install directory. The submenu is rebuilt from freshly read switches every
 * time the context menu opens. stop kills all processes with the program's name unless stopping
 * with the launcher is disabled.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using SolviDor.Logging;
using System.Linq;
using System.IO;

namespace PelmeVex
{
    class BkuMainMenu
    {
        /// <summary>
        /// The same subkey path is read under local machine for InstallDir and the switches, and
        /// opened under current user for the autoUpdate value.
        /// </summary>
        private static string BkuRegKey = @"SOFTWARE\SolviDor GmbH\Bürgerkartensoftware";
        /// <summary>
        /// One name serves as the process name to look up, the base of the executable file name and
        /// the value name under the Run key.
        /// </summary>
        private string BkuExeName = "acSecurityLayer";

        /// <summary>
        /// Every flag defaults to false, meaning the feature is allowed. Only GetPermissions sets
        /// them.
        /// </summary>
        private bool disableMenu = false;
        private bool disableAutoStart = false;
        private bool disableAutoUpdate = false;
        private bool disableSettings = false;
        private bool disableAccessProtection = false;
        private bool disableCertStore = false;
        private bool disableStartWithLauncher = false;
        private bool disableStopWithLauncher = false;

        private ToolStripMenuItem submenu;
        private ToolStripMenuItem startStopItem;

        private ToolStripMenuItem autoStartItem;
        private ToolStripMenuItem autoUpdateItem;
        private ToolStripMenuItem settingsMenuItem;
        private ToolStripMenuItem accessProtectionMenuItem;
        private ToolStripMenuItem certStoreMenuItem;

        /// <summary>
        /// The static initializer builds the single instance, so the constructor's start attempt
        /// happens once, no later than the first call to addToMenu or stop.
        /// </summary>
        private static BkuMainMenu menu = new BkuMainMenu();

        /// <summary>
        /// The menu items are created once here and reused by every rebuild. The event handlers
        /// attached in addToMenuInternal therefore survive when reloadSubmenu clears and refills
        /// the submenu.
        /// </summary>
        private BkuMainMenu()
        {
            submenu = new ToolStripMenuItem(Properties.Resources.BkuSoftware);

            startStopItem = new ToolStripMenuItem("Start/Stop");

            autoStartItem = new ToolStripMenuItem("AutoStart");
            autoUpdateItem = new ToolStripMenuItem("AutoUpdate");
            settingsMenuItem = new ToolStripMenuItem(Properties.Resources.Settings, null, OnLaunchSettings);
            accessProtectionMenuItem = new ToolStripMenuItem(Properties.Resources.AccessSettings, null, OnLaunchAccessProtection);
            certStoreMenuItem = new ToolStripMenuItem(Properties.Resources.CertStore, null, OnLaunchCertStore);

            GetPermissions();

            // If nothing is installed, getPathToExe passes null to Path.Combine, which throws;
            // startBku logs this and returns false.
            if (!disableStartWithLauncher && !IsBkuProcessRunning())
            {
                startBku();
            }
        }

        public static void stop()
        {
            menu.stopIntern();
        }
        private void stopIntern()
        {
            MetaLogging.Instance().LogMessage("BkuMainMenu", "stopping");
            // The program is left running when stopping with the launcher is disabled in the
            // registry.
            if (!disableStopWithLauncher && IsBkuProcessRunning())
            {
                stopBku();
            }
        }

        /// <summary>
        /// Rereads all eight switches. A missing value reads as false, which leaves that feature
        /// enabled.
        /// </summary>
        public void GetPermissions()
        {
            disableMenu = GetRegValBool("DisableFunctions_BKUMenu");
            disableAutoStart = GetRegValBool("DisableFunctions_Autostart");
            disableAutoUpdate = GetRegValBool("DisableFunctions_Update");
            disableSettings = GetRegValBool("DisableFunctions_Einstellungen");
            disableAccessProtection = GetRegValBool("DisableFunctions_Zugriffsschutz");
            disableCertStore = GetRegValBool("DisableFunctions_CertStore");
            disableStartWithLauncher = GetRegValBool("DisableFunctions_StartWithLauncher");
            disableStopWithLauncher = GetRegValBool("DisableFunctions_StopWithLauncher");

        }

        public static void addToMenu(NotifyIcon trayIcon)
        {
            menu.addToMenuInternal(trayIcon);
        }

        protected String getInstallPath()
        {
            return GetRegistryValueBothViews(RegistryHive.LocalMachine, BkuRegKey, "InstallDir");
        }

        protected bool IsAutoStartEnabled()
        {
            try
            {
                using (var runKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {

                    if (runKey != null)
                    {
                        string val = runKey?.GetValue(BkuExeName)?.ToString();
                        // A Run value counts as set only when it is longer than four characters.
                        // For example, "a.exe" (5 characters) counts, while "x" does not.
                        if (!String.IsNullOrWhiteSpace(val) && val.Length > 4)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {

            }

            return false;
        }
        /// <summary>
        /// Defaults to enabled. Only a value starting with "no" in any case, such as "NO" or "No",
        /// disables it. A missing key, a missing value or an exception all leave it on.
        /// </summary>
        protected bool IsAutoUpdateEnabled()
        {
            try
            {
                using (var bkuKey = Registry.CurrentUser.OpenSubKey(BkuRegKey, true))
                {
                    if (bkuKey != null)
                    {
                        var val = bkuKey?.GetValue("autoUpdate")?.ToString();
                        if (val != null)
                        {
                            if (val.ToLower().StartsWith("no"))
                            {
                                return false;
                            }
                        }
                    }

                }
            }
            catch
            {

            }
            return true;
        }
        /// <summary>
        /// Opened writable under the current user. The caller disposes the key, and a null result
        /// means the Run key could not be opened.
        /// </summary>
        protected RegistryKey AutoStartRegKey()
        {
            return Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
        }
        protected RegistryKey AutoUpdateRegKey()
        {
            return Registry.CurrentUser.OpenSubKey(BkuRegKey, true);
        }

        /// <summary>
        /// Enabling writes the full executable path. Disabling a value that is not present makes
        /// DeleteValue throw, and the empty catch ignores it.
        /// </summary>
        protected void SetAutoStart(bool activate)
        {
            try
            {
                String fileName = getPathToExe(BkuExeName);
                using (RegistryKey runKey = AutoStartRegKey())
                {
                    if (runKey != null)
                    {
                        if (activate)
                        {
                            runKey.SetValue(BkuExeName, fileName);
                        }
                        else
                        {
                            runKey.DeleteValue(BkuExeName);
                        }
                    }
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Writes "YES" or "NO", which fits the "no" prefix test in IsAutoUpdateEnabled. If the
        /// per-user key does not exist, nothing is written and the toggle keeps reading as enabled.
        /// </summary>
        protected void SetAutoUpdate(bool activate)
        {
            try
            {
                string key = "autoUpdate";
                using (var bkuKey = AutoUpdateRegKey())
                {
                    if (bkuKey != null)
                    {
                        if (activate)
                        {
                            bkuKey.SetValue(key, "YES");
                        }
                        else
                        {
                            bkuKey.SetValue(key, "NO");
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A value present in both views is taken from the 64-bit view. Returns null when neither
        /// view has it.
        /// </summary>
        private static string GetRegistryValueBothViews(RegistryHive hive, string subKey, string valueName)
        {
            string result = ReadRegistryValue(hive, subKey, valueName, RegistryView.Registry64);
            if (result != null)
                return result;
            return ReadRegistryValue(hive, subKey, valueName, RegistryView.Registry32);
        }

        /// <summary>
        /// A missing subkey gives a null key, so the method returns null. Any exception while
        /// opening or reading also returns null.
        /// </summary>
        private static string ReadRegistryValue(RegistryHive hive, string subKey, string valueName, RegistryView view)
        {
            try
            {

                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(subKey))
                {
                    return key?.GetValue(valueName)?.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Path.Combine throws when getInstallPath returns null, so callers reach this only inside
        /// a try block.
        /// </summary>
        protected String getPathToExe(String programName)
        {
            return Path.Combine(getInstallPath(), programName + ".exe");
        }

        public bool isInstalled()
        {
            try
            {
                return !String.IsNullOrEmpty(getInstallPath());
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Accepts "1", or "yes" or "true" in any case. Anything else, including "0" or a missing
        /// value, reads as false.
        /// </summary>
        public bool GetRegValBool(String key)
        {
            string val = GetRegistryValueBothViews(RegistryHive.LocalMachine, BkuRegKey, key);
            if (val == null)
            {
                return false;
            }
            if (val == "1" || val.ToLower() == "yes" || val.ToLower() == "true")
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// With the menu disabled, only the start/stop item is greyed out and no other items are
        /// added. Otherwise each call adds fresh separators and Update/Version items, so it runs
        /// only after startStopItem is placed in an empty submenu.
        /// </summary>
        private void addSubmenuItems()
        {
            if (disableMenu)
            {
                startStopItem.Enabled = false;
                return;
            }

            startStopItem.Enabled = true;

            if (!disableAutoStart)
            {
                autoStartItem.CheckOnClick = true;
                // Setting Checked here also fires the CheckedChanged handlers once they are
                // attached. This writes the current registry state back unchanged.
                autoStartItem.Checked = IsAutoStartEnabled();

                submenu.DropDownItems.Add(autoStartItem);
            }
            if (!disableAutoUpdate)
            {
                autoUpdateItem.CheckOnClick = true;
                autoUpdateItem.Checked = IsAutoUpdateEnabled();

                submenu.DropDownItems.Add(autoUpdateItem);
            }
            submenu.DropDownItems.Add(new ToolStripSeparator());
            if (!disableSettings)
                submenu.DropDownItems.Add(settingsMenuItem);
            if (!disableAccessProtection)
                submenu.DropDownItems.Add(accessProtectionMenuItem);
            if (!disableCertStore)
                submenu.DropDownItems.Add(certStoreMenuItem);

            submenu.DropDownItems.Add(new ToolStripMenuItem("Update", null, OnLaunchUpdate));

            submenu.DropDownItems.Add(new ToolStripSeparator());
            submenu.DropDownItems.Add(new ToolStripMenuItem("Version", null, OnLaunchVersion));

        }
        /// <summary>
        /// The order matters: reread the switches, empty the submenu, put start/stop first, then
        /// add whatever the switches allow.
        /// </summary>
        private void reloadSubmenu()
        {
            GetPermissions();
            submenu.DropDownItems.Clear();
            submenu.DropDownItems.Add(startStopItem);
            addSubmenuItems();
        }

        public void addToMenuInternal(NotifyIcon trayIcon)
        {
            if (!isInstalled())
            {
                MetaLogging.Instance().LogMessage("BkuMainMenu", "BKU not installed");
                return;
            }

            // This uses disableMenu as it was read at construction; later registry changes are
            // picked up only by reloadSubmenu.
            if (disableMenu)
            {
                MetaLogging.Instance().LogMessage("BkuMainMenu", "BKU menu disabled");
                return;
            }

            //create items
            startStopItem.CheckOnClick = true;
            startStopItem.Checked = IsBkuProcessRunning();
            // Programmatic Checked changes also fire this handler. The inner IsBkuProcessRunning
            // checks turn a sync to the actual state into a no-op instead of a second start or
            // stop.
            startStopItem.CheckedChanged += (s, e) =>
            {
                if (startStopItem.Checked)
                {
                    if (!IsBkuProcessRunning())
                        if (startBku())
                        {
                            trayIcon.ShowBalloonTip(1, Properties.Resources.StartedTitle, Properties.Resources.StartedMessage, ToolTipIcon.Info);
                        }
                }
                else
                {
                    if (IsBkuProcessRunning())
                        if (stopBku())
                        {
                            trayIcon.ShowBalloonTip(1, Properties.Resources.StoppedTitle, Properties.Resources.StoppedMessage, ToolTipIcon.Info);
                        }
                }
            };

            submenu.DropDownItems.Add(startStopItem);
            addSubmenuItems();
            // Attached after addSubmenuItems has set the initial Checked values, so the first fill
            // does not write to the registry.
            autoStartItem.CheckedChanged += (s, e) =>
            {
                SetAutoStart(autoStartItem.Checked);
            };
            autoUpdateItem.CheckedChanged += (s, e) =>
            {
                SetAutoUpdate(autoUpdateItem.Checked);
            };

            trayIcon.ContextMenuStrip.Items.Add(submenu);

            trayIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());

            // Runs on every open, so switches, process state and registry toggles always reflect
            // their values at that moment.
            trayIcon.ContextMenuStrip.Opening += (s, e) =>
            {
                reloadSubmenu();
                startStopItem.Checked = IsBkuProcessRunning();
                autoStartItem.Checked = IsAutoStartEnabled();
                autoUpdateItem.Checked = IsAutoUpdateEnabled();
            };
        }


        private void OnLaunchSettings(object sender, EventArgs e)
        {
            launch("Einstellungen");

        }
        private void OnLaunchAccessProtection(object sender, EventArgs e)
        {
            launch("Zugriffsschutz");

        }
        private void OnLaunchCertStore(object sender, EventArgs e)
        {
            launch("CertStore");

        }

        private void OnLaunchUpdate(object sender, EventArgs e)
        {
            launch("Updater");

        }

        private void OnLaunchVersion(object sender, EventArgs e)
        {
            launch("AboutSecurityLayer");

        }
        /// <summary>
        /// With asAdmin, shell execute and the runas verb request elevation. A missing helper
        /// executable is logged rather than thrown.
        /// </summary>
        private void launch(String exe, bool asAdmin = false)
        {
            try
            {
                MetaLogging.Instance().LogMessage("BkuMainMenu", "launching " + exe);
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
                MetaLogging.Instance().LogError("BkuMainMenu", "Exception launching " + exe, ex);
            }
        }

        private bool startBku()
        {
            try
            {
                MetaLogging.Instance().LogMessage("BkuMainMenu", "start BKU");
                // Success means Process.Start returned without an exception; the method does not
                // wait for the program to become ready.
                Process.Start(getPathToExe(BkuExeName));
                return true;
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("BkuMainMenu", "Failed to start BKU", ex);
                return false;
            }
        }
        private bool stopBku()
        {
            try
            {
                MetaLogging.Instance().LogMessage("BkuMainMenu", "stop BKU");
                // Every process with this name is targeted, whatever user owns it. The first kill
                // that throws ends the loop and the method returns false.
                Process[] processes = Process.GetProcessesByName(BkuExeName);
                foreach (var process in processes)
                {
                    process.Kill();
                    process.WaitForExit();
                }
                return true;
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("BkuMainMenu", "Failed to stop BKU", ex);
            }
            return false;
        }
        private bool IsBkuProcessRunning()
        {
            // Matches by process name only, across all users.
            return Process.GetProcessesByName(BkuExeName).Any();
        }



    }

}

/*
 * Finds, starts and stops a helper executable named after targetProcessName, located in a
 * BkuInterface folder under the install path read from the registry. StopProgram first signals a
 * per-user named event so a running instance can shut itself down. It then waits a second and
 * kills whatever processes WindowsHelper still reports for that name and user. isInstalled and
 * StartProgram both rely on the path built by getPathToExe.
 */
using SolviDor.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace ASignClientAvalonia.Classes
{
    class BkuInterfaceChecker
    {
        /// <summary>
        /// Used both as the file name (with .exe appended) and as the name for looking up running
        /// processes.
        /// </summary>
        private string targetProcessName = "RenvoDex";
        private string dir = "";
        private string exe = "";
        /// <summary>
        /// The Global prefix places the event in the machine-wide namespace. StopProgram appends
        /// the Base64 of the ASCII user name (user "ab" gives suffix "YWI="), so each user's
        /// instance has its own event.
        /// </summary>
        private const string EventName = "Global\\RenvoDexShutdownEvent";
        

        /// <summary>
        /// Returns null when the registry holds no install path, and getPathToExe passes that null
        /// on.
        /// </summary>
        protected string getInstallPath() {
            string installPath = RegistryHelper.GetInstallPath();
            if (!string.IsNullOrWhiteSpace(installPath))
            {
                return System.IO.Path.Combine(installPath, "BkuInterface");
            }
            else return null;
        }

        public bool isInstalled()
        {
            try
            {
                exe = getPathToExe();
                // Returns true whenever a path could be composed; whether the file exists is not
                // checked.
                return !string.IsNullOrEmpty(exe);
            }
            catch
            {
                return false;
            }
        }

        protected string getPathToExe()
        {
            try
            {
                string installPath = getInstallPath();
                if (installPath != null)
                {              
                    return System.IO.Path.Combine(installPath, targetProcessName + ".exe");
                }
            }
            catch (Exception )
            {
            }

            return null;
        }

        

        public void StartProgram()
        {
            try
            {
                exe = getPathToExe();
                MetaLogging.Instance().LogMessage("BkuInterfaceMenu", "start BKU interface");
                // When no path is found, exe is null and Process.Start throws; the catch logs
                // that.
                Process.Start(exe);
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("BkuInterfaceMenu", "Failed to start BKU interface", ex);
            }
        }

        public void StopProgram()
        {
            try {
                MetaLogging.Instance().LogMessage("BkuInterfaceMenu", "stop BKU interface");
                try {
                    // OpenExisting throws when no instance has created the event; that is ignored
                    // so the kill pass still runs.
                    using (var handle = EventWaitHandle.OpenExisting(EventName + Convert.ToBase64String(Encoding.ASCII.GetBytes(Environment.UserName))))
                    {
                        handle.Set();
                    }
                } catch { }
                // Gives a signalled instance a second to exit before any remaining processes are
                // killed.
                Thread.Sleep(1000);
                foreach (int procId in WindowsHelper.getProcessForUser(targetProcessName)) {
                    try {
                        Process proc = Process.GetProcessById(procId);
                        proc.Kill();
                        // Blocks until each killed process is gone; errors for processes that
                        // already exited are swallowed.
                        proc.WaitForExit();
                    } catch { }
                }

            } catch (Exception ex)
            {
                MetaLogging.Instance().LogError("BkuInterfaceMenu", "exception stopping BKU interface", ex);
            }

        }

        public bool IsProcessRunning()
        {
            return WindowsHelper.getProcessForUser(targetProcessName).Count > 0;
        }

    }
}

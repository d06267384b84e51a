/*
 * Windows-only helpers built on P/Invoke and ServiceController. They list smart-card readers
 * through winscard, test whether the current user belongs to the built-in Administrators group,
 * read the real OS version from ntdll, check or restart a service, and find processes with a given
 * name that run under the current user's SID. Every method acquires native handles or memory and
 * releases them in finally blocks, so early returns and exceptions do not leak them. Most methods
 * log failures through MetaLogging and return a neutral value such as an empty list or false.
 */
using SolviDor.Logging;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using ExecutingProcess = System.Diagnostics.Process;

namespace ASignClientAvalonia.Classes
{
    public static class WindowsHelper
    {
        /// <summary>
        /// Matches the native OSVERSIONINFOEX layout up to szCSDVersion. RtlGetVersion reads the
        /// size field to decide how much to fill, so GetWindowsVersion must set dwOSVersionInfoSize
        /// first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;

            public int dwMajorVersion;

            public int dwMinorVersion;

            public int dwBuildNumber;

            public int dwPlatformId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }

        private const int TOKEN_QUERY = 8;

        private const int TOKEN_READ = 131080;

        /// <summary>
        /// Token information class whose result is the handle of the token linked to a filtered
        /// token.
        /// </summary>
        private const int TokenLinkedToken = 19;

        private const int TokenElevationType = 18;

        /// <summary>
        /// TokenElevationType value reported for a filtered token, which has the full token linked
        /// to it.
        /// </summary>
        private const int TokenElevationTypeLimited = 3;

        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, out IntPtr TokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr TokenHandle, int TokenInformationClass, out IntPtr TokenInformation, int TokenInformationLength, out int ReturnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CheckTokenMembership(IntPtr TokenHandle, IntPtr SidToCheck, out bool IsMember);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool ConvertStringSidToSid(string StringSid, out IntPtr ptrSid);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// User scope for the winscard context that GetSmartcardReaders opens.
        /// </summary>
        private const uint SCARD_SCOPE_USER = 0u;

        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr notUsed1, IntPtr notUsed2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr phContext);

        [DllImport("winscard.dll")]
        private static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders);

        public static List<string> GetSmartcardReaders()
        {
            List<string> list = new List<string>();
            // Any nonzero status counts as failure and yields an empty list. No context is held on
            // this path, so there is nothing to release.
            int result = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out var phContext);
            if (result != 0)
            {
                MetaLogging.Instance().LogError($"Failed to establish context: 0x{result:X}");
                return list;
            }
            try
            {
                uint pcchReaders = 0u;
                // The first call passes no buffer and only stores the required length in
                // pcchReaders. The second call fills a buffer of that size.
                result = SCardListReaders(phContext, null, null, ref pcchReaders);
                if (result != 0)
                {
                    MetaLogging.Instance().LogError($"Failed to list readers: 0x{result:X}");
                    return list;
                }
                byte[] readersBuffer = new byte[pcchReaders];
                result = SCardListReaders(phContext, null, readersBuffer, ref pcchReaders);
                if (result != 0)
                {
                    MetaLogging.Instance().LogError($"Failed to list readers: 0x{result:X}");
                    return list;
                }
                // The result is a multi-string: names separated by NUL characters and ended by an
                // extra NUL. Splitting with RemoveEmptyEntries drops the trailing empties, so
                // "A\0B\0\0" becomes ["A", "B"].
                list = Encoding.ASCII.GetString(readersBuffer).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
                return list;
            }
            finally
            {
                // Runs on every path after the context was established, including the early
                // returns on listing errors.
                SCardReleaseContext(phContext);
            }
        }

        /// <summary>
        /// Returns true when the current user is a member of the built-in Administrators group,
        /// even when UAC has filtered that membership out of the running token. Native failures are
        /// thrown as Win32Exception, not logged.
        /// </summary>
        public static bool IsUserInAdminGroup()
        {
            IntPtr token = IntPtr.Zero;
            IntPtr LinkedToken = IntPtr.Zero;
            IntPtr ptrSid = IntPtr.Zero;
            try
            {
                // TOKEN_QUERY is enough both for GetTokenInformation and for CheckTokenMembership.
                if (!OpenProcessToken(ExecutingProcess.GetCurrentProcess().Handle, TOKEN_QUERY, out token))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                int ct;
                // only a filtered (limited) token has the full token linked; otherwise check the process's own token,
                // which CheckTokenMembership takes as an impersonation token when given none
                IntPtr ReadToken = GetTokenInformation(token, TokenElevationType, out IntPtr elevationType, IntPtr.Size, out ct)
                    && (int)elevationType == TokenElevationTypeLimited
                    && GetTokenInformation(token, TokenLinkedToken, out LinkedToken, IntPtr.Size, out ct) ? LinkedToken : IntPtr.Zero;
                
                //convert S-1-5-32-544 to pointer
                if (!ConvertStringSidToSid("S-1-5-32-544", out ptrSid))
                {
                    // The converted SID is allocated by the system and is freed with LocalFree in
                    // the finally block.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                if (!CheckTokenMembership(ReadToken, ptrSid, out bool IsAdmin))
                {
                    //call to CheckTokenMembership failed
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // ReadToken is never closed by itself: when it is non-zero it is LinkedToken,
                // which the finally block closes.
                return IsAdmin;
            }
            finally
            {
                if (LinkedToken != IntPtr.Zero)
                {
                    // The linked token is a separate handle returned by GetTokenInformation and
                    // must be closed in addition to the process token.
                    CloseHandle(LinkedToken);
                }

                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }

                if (ptrSid != IntPtr.Zero)
                {
                    LocalFree(ptrSid);
                }
            }
        }

        public static void GetWindowsVersion(out string version, out string build, out string servicePack)
        {
            version = "unknown";
            build = "unknown";
            servicePack = "unknown";
            OSVERSIONINFOEX info = default(OSVERSIONINFOEX);
            // The size must be set before the call. On a nonzero status all three outputs stay
            // "unknown".
            info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            if (RtlGetVersion(ref info) == 0)
            {
                version = $"{info.dwMajorVersion}.{info.dwMinorVersion}";
                build = $"{info.dwBuildNumber}";
                // The version becomes "major.minor", for example 10 and 0 give "10.0", and the
                // build becomes its number as text.
                servicePack = info.szCSDVersion;
            }
        }

        /// <summary>
        /// A service that is starting or resuming gets up to 20 seconds to reach Running. If the
        /// service is missing or the wait times out, ServiceController throws, the exception is
        /// logged, and the method returns false.
        /// </summary>
        public static bool CheckService(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);
            bool serviceRunning = false;
            int TimeoutSeconds = 20;
            try
            {
                // Other states, such as Stopped or Paused, are reported as not running straight
                // away, without waiting.
                if (sc.Status == ServiceControllerStatus.StartPending || sc.Status == ServiceControllerStatus.ContinuePending)
                {
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(TimeoutSeconds));
                }
                
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    serviceRunning = true;
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError(nameof(CheckService), "Exception checking service " + serviceName, ex);
            }
            return serviceRunning;
        }

        /// <summary>
        /// Stops the service unless it is already stopped or stopping, waits for Stopped, then
        /// starts it and waits for Running, each wait up to 20 seconds. A wait that runs out
        /// throws, and the exception is logged in the catch, which returns false.
        /// </summary>
        public static bool RestartService(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);
            bool serviceRunning = false;
            int TimeoutSeconds = 20;
            try
            {
                using (var svc = new ServiceController(serviceName))
                {
                    var timeout = TimeSpan.FromSeconds(TimeoutSeconds);

                    if (svc.Status != ServiceControllerStatus.Stopped &&
                        svc.Status != ServiceControllerStatus.StopPending)
                    {
                        svc.Stop();
                    }

                    // Also runs when the service was already stopping, so a stop started elsewhere
                    // is waited out before the start.
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                    if (svc.Status == ServiceControllerStatus.Stopped)
                    {
                        svc.Start();
                        svc.WaitForStatus(ServiceControllerStatus.Running, timeout);

                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            serviceRunning = true;
                        }
                        else
                        {
                            MetaLogging.Instance().LogError(nameof(RestartService), "Service " + serviceName + " failed to start");
                        }
                    }
                    else
                    {
                        MetaLogging.Instance().LogError(nameof(RestartService), "Service " + serviceName + " failed to stop");
                    }
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError(nameof(RestartService), "Exception restarting service " + serviceName, ex);
            }

            return serviceRunning;
        }

        /// <summary>
        /// processName is the name Process.GetProcessesByName expects, without a path. Processes
        /// that belong to other users, or whose owner cannot be read, are left out. The result is
        /// an empty list when none match.
        /// </summary>
        public static List<int> getProcessForUser(string processName)
        {
            var result = new List<int>();

            using (var identity = WindowsIdentity.GetCurrent())
            {
                var currentSid = identity.User;

                foreach (var process in ExecutingProcess.GetProcessesByName(processName))
                {
                    try
                    {
                        // A false result, for example when access is denied, simply skips the
                        // process. The catch below also skips processes that exit or throw while
                        // being inspected.
                        if (TryGetProcessUserSid(process.Id, out var sid) &&
                            sid!.Equals(currentSid))
                        {
                            result.Add(process.Id);
                        }
                    }
                    catch
                    {
                        // Ignore processes we cannot inspect
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Opens the process with the smallest query right, then its token, and reads the TokenUser
        /// SID. Any failed open or query returns false with sid left null.
        /// </summary>
        private static bool TryGetProcessUserSid(int pid, out SecurityIdentifier sid)
        {
            sid = null;

            IntPtr hProcess = OpenProcess(ProcessAccessFlags.QueryLimitedInformation, false, pid);
            if (hProcess == IntPtr.Zero)
                return false;

            try
            {
                if (!OpenProcessToken(hProcess, TokenAccessLevels.Query, out IntPtr hToken))
                    return false;

                try
                {
                    // First call to get required buffer size
                    GetTokenInformation(
                        hToken,
                        TOKEN_INFORMATION_CLASS.TokenUser,
                        IntPtr.Zero,
                        0,
                        out int tokenInfoLength);

                    IntPtr buffer = Marshal.AllocHGlobal(tokenInfoLength);
                    try
                    {
                        if (!GetTokenInformation(
                                hToken,
                                TOKEN_INFORMATION_CLASS.TokenUser,
                                buffer,
                                tokenInfoLength,
                                out _))
                        {
                            return false;
                        }

                        var tokenUser = Marshal.PtrToStructure<TOKEN_USER>(buffer);
                        // The SecurityIdentifier is built while the buffer is still allocated,
                        // because the SID pointer in TOKEN_USER points into that buffer and is
                        // freed below.
                        sid = new SecurityIdentifier(tokenUser.User.Sid);

                        return true;
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
                finally
                {
                    // Handles are closed in reverse order of opening: buffer first, then the
                    // token, then the process.
                    CloseHandle(hToken);
                }
            }
            finally
            {
                CloseHandle(hProcess);
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [Flags]
        private enum ProcessAccessFlags : int
        {
            QueryLimitedInformation = 0x00001000
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(
            ProcessAccessFlags processAccess,
            bool bInheritHandle,
            int processId);

        /// <summary>
        /// Overload taking TokenAccessLevels, used by TryGetProcessUserSid. The int overload above
        /// is used by IsUserInAdminGroup.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(
            IntPtr ProcessHandle,
            TokenAccessLevels DesiredAccess,
            out IntPtr TokenHandle);

        /// <summary>
        /// Overload that writes into a caller-supplied buffer, for variable-length results like
        /// TokenUser. The out IntPtr overload suits results that fit in one pointer-sized value.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(
            IntPtr TokenHandle,
            TOKEN_INFORMATION_CLASS TokenInformationClass,
            IntPtr TokenInformation,
            int TokenInformationLength,
            out int ReturnLength);

        private enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_USER
        {
            /// <summary>
            /// Native layout: TOKEN_USER holds only a SID_AND_ATTRIBUTES, whose Sid field points
            /// into the same buffer.
            /// </summary>
            public SID_AND_ATTRIBUTES User;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }
    }
}

using System;
using System.Diagnostics;
using System.Net;
using SolviDor.Logging;
using ASSCService;

namespace ASSCService.pinvoke;

public static class SocketToUserId {
    public static string GetUserIdFromPort(int? remotePort, int? localPort) {
        if (!remotePort.HasValue) return null;
        if (!localPort.HasValue) return null;
        foreach (var connection in Iphlpapi.GetAllTCPConnections()) {
            if (remotePort == connection.LocalPort
                && localPort == connection.RemotePort
                && IPAddress.IsLoopback(connection.LocalAddress)
                && IPAddress.IsLoopback(connection.RemoteAddress)) {
                return GetUserIdFromPid(connection.owningPid);
            }
        }
        return null;
    }

    private static string GetUserIdFromPid(uint pid) {
        string uid = null;
        IntPtr hProcess = IntPtr.Zero;
        IntPtr hToken = IntPtr.Zero;
        try {
            hProcess = Kernel32.OpenProcess(ProcessAccessFlags.QueryInformation, false, pid);
            if (IntPtr.Zero == hProcess) {
                int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                MetaLogging.Instance().LogError(null, "GetUserIdFromPid", $"error accessing process with pid {pid} err={lastError}");
                return null;
            }

            if (!Advapi32.OpenProcessToken(hProcess, 0x8u, out hToken)) {
                int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                MetaLogging.Instance().LogError(null, "GetUserIdFromPid", $"error opening process token for pid {pid} err={lastError}");
                return null;
            }

            uint tokenSize = 0;
            bool gotTokenSize = false;
            if (!Advapi32.GetTokenInformation(hToken, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, tokenSize, out tokenSize)) {
                int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (lastError == Iphlpapi.ERROR_INSUFFICIENT_BUFFER && tokenSize > 0) {
                    gotTokenSize = true;
                } else {
                    MetaLogging.Instance().LogError(null, "GetUserIdFromPid", $"error get token information (1), err={lastError}");
                }
            }
            if (gotTokenSize) {
                IntPtr pTokenInfo = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)tokenSize);
                if (Advapi32.GetTokenInformation(hToken, TOKEN_INFORMATION_CLASS.TokenUser, pTokenInfo, tokenSize, out tokenSize)) {
                    TOKEN_USER? tokenUser = System.Runtime.InteropServices.Marshal.PtrToStructure<TOKEN_USER>(pTokenInfo);
                    if (tokenUser.HasValue) {
                        IntPtr pSidString = IntPtr.Zero;
                        if (Advapi32.ConvertSidToStringSid(tokenUser.Value.User.Sid, out pSidString)) {
                            uid = System.Runtime.InteropServices.Marshal.PtrToStringAuto(pSidString);
                            Kernel32.SafeLocalFree(pSidString);
                        } else {
                            int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                            MetaLogging.Instance().LogError(null, "GetUserIdFromPid", $"error ConvertSidToStringSid, err={lastError}");
                        }
                    }
                } else {
                    int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    MetaLogging.Instance().LogError(null, "GetUserIdFromPid", $"error get token information (2), err={lastError}");
                }
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pTokenInfo);
            }
        } catch (Exception e) {
            MetaLogging.Instance().LogError(null, "GetUserIdFromPid", "Exception get uid", e);
        } finally {
            if (IntPtr.Zero != hToken) {
                Kernel32.SafeCloseHandle(hToken);
            }
            if (IntPtr.Zero != hProcess) {
                Kernel32.SafeCloseHandle(hProcess);
            }
        }

        if (uid != null) {
            try {
                Process process = Process.GetProcessById((int)pid);
                int sessionId = process.SessionId;
                uid = $"{uid}#{sessionId}";
            } catch (Exception e) {
                MetaLogging.Instance().LogError(null, "GetUserIdFromPid", "Exception GetProcessById", e);
            }
        }
        return uid;
    }
}

/*
 * Installs the asignp11.dll library from the install directory found in the registry into the
 * Windows system folders. The registry lookup in GetInstallPath feeds
 * GetPKCS11SourceInstallPathForArch, which picks the x86 or x64 subfolder. Install copies that
 * folder's asignp11.dll to two names in a target folder, and installIfDifferent copies each file
 * only when its file version differs. InstallASignClient runs this once for the native system
 * folder and, on 64-bit systems, once more for the 32-bit syswow64 folder.
 */
namespace LibInstallHelper;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using SolviDor.Logging;
using Microsoft.Win32;

public class ASignClientInstaller
{
    /// <summary>
    /// Returns false at the first failed step. If the native folder fails, the 32-bit pass below is
    /// never attempted.
    /// </summary>
    public bool InstallASignClient()
    {
        MetaLogging.Instance().LogMessage("Install ASignClient start");
        Architecture arch = RuntimeInformation.OSArchitecture;

        switch (arch)
        {
            case Architecture.X64:
                MetaLogging.Instance().LogMessage("Running as x64");
                break;
            case Architecture.X86:
                MetaLogging.Instance().LogMessage("Running as x86");
                break;
            case Architecture.Arm64:
                MetaLogging.Instance().LogMessage("Running as ARM64");
                break;
            default:
                MetaLogging.Instance().LogMessage($"Unsupported architecture {arch}");
                return false;
        }

        // there are currently no ARM pkcs11 binaries have to use 64bit and emulation
        if (arch == Architecture.Arm64)
        {
            MetaLogging.Instance().LogMessage("There are no pkcs11 binaries for ARM64 (yet) so we install the 64 bit binaries and use emulation");
            // From here on arch picks both the source subfolder and the log text. An ARM64 machine
            // therefore logs as X64, gets the x64 files and still runs the x86 pass below.
            arch = Architecture.X64;
        }

        if (GetPKCS11SourceInstallPathForArch(arch, out string sourceInstallPath) == false)
        {
                MetaLogging.Instance().LogError($"Install files missing for {arch}");
                return false;
        }

        if (Install(sourceInstallPath, Environment.SystemDirectory) == false)
        {
            MetaLogging.Instance().LogError($"Install failed for {arch}");
            return false;
        }

        // Any non-x86 OS here is 64-bit (X64 or mapped ARM64), so 32-bit binaries also go into the
        // 32-bit system folder.
        if (arch != Architecture.X86)
        {
            // The whole path is lowercased before the replace, so "C:\Windows\System32" becomes
            // "c:\windows\syswow64".
            string x86Folder = Environment.SystemDirectory.ToLower().Replace("system32", "syswow64");

            if (GetPKCS11SourceInstallPathForArch(Architecture.X86, out string x86SourceInstallPath) == false)
            {
                MetaLogging.Instance().LogError($"Install files missing for {Architecture.X86}");
                return false;
            }

            if (!Install(x86SourceInstallPath, x86Folder))
            {
                MetaLogging.Instance().LogError($"Install failed for {Architecture.X86}");
                return false;
            }

        }

        MetaLogging.Instance().LogError($"ASignClient install successful");

        return true;

    }

    /// <summary>
    /// Yields InstallDir plus "x86" or "x64". It returns false with an empty path when the registry
    /// gives no install dir, and false for any other architecture, with installPath then holding
    /// only the base dir.
    /// </summary>
    public static bool GetPKCS11SourceInstallPathForArch(Architecture archType, out string installPath)
    {
        installPath = GetInstallPath();
        if (installPath == "")
        {
            return false;
        }

        switch (archType)
        {
            case Architecture.X86:
                installPath = Path.Combine(installPath, "x86");
                break;
            case Architecture.Arm64: // currently there are no ARM pkcs11 binaries - using 64 bit
            case Architecture.X64:
                installPath = Path.Combine(installPath, "x64");
                break;
            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Reports the path and file version of asignp11.dll in the arch's source folder. Every
    /// failure, including a missing file, yields false with both outputs left empty.
    /// </summary>
    public static bool GetPathAndVersionForArch(Architecture archType, out string version, out string path)
    {
        version = path = "";

        try
        {
            if (GetPKCS11SourceInstallPathForArch(archType, out string sourceFile))
            {
                sourceFile = Path.Combine(sourceFile, "asignp11.dll");
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(sourceFile);
                version = info.FileVersion;
                path = sourceFile;
                return true;
            }
        } catch(Exception ) { } // don't want to crash the installer
        
        return false;
    }

    /// <summary>
    /// Reads InstallDir from the HKLM key. A missing key, a missing value or any exception all give
    /// "", which callers treat as "not installed".
    /// </summary>
    public static string GetInstallPath()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"Software\SolviDor GmbH\a.sign Client");
            if (key != null)
            {
                // this value was added in asignp11 version 1.7 could be null for older versions but this we assumed
                return (string?)key.GetValue("InstallDir") ?? "";
            }
        }
        catch (Exception ) { } // don't want to crash the installer

        return "";
    }


    /// <summary>
    /// The same source file is copied twice, as asignp11.dll and asignp11a.dll, into one
    /// destination folder.
    /// </summary>
    private static bool Install(string sourceFolder, string destinationFolder)
    {
        string asignP11FileSource = Path.Combine(sourceFolder, "asignp11.dll");
        string asignP11FileDestination = Path.Combine(destinationFolder, "asignp11.dll");
        string asignP11AFileDestination = Path.Combine(destinationFolder, "asignp11a.dll");

        MetaLogging.Instance().LogDebug($"Destination: {destinationFolder}");

        // Both copies run before the results are combined, so the second copy is still tried when
        // the first fails.
        bool asignP11Installed = installIfDifferent(asignP11FileSource, asignP11FileDestination);
        bool asignP11AInstalled = installIfDifferent(asignP11FileSource, asignP11AFileDestination);

        bool res = asignP11Installed && asignP11AInstalled;
        if (asignP11Installed && asignP11AInstalled)
        {
            MetaLogging.Instance().LogMessage($"Updated ASignClient to system dir");
        }
        else
        {
            MetaLogging.Instance().LogError($"error copy ASignClient to system dir");
        }

        return res;
    }

    /// <summary>
    /// Compares FileVersion strings for exact equality, so a source that is older than the
    /// destination still replaces it. Any exception, for example a locked destination, is logged
    /// and gives false.
    /// </summary>
    private static bool installIfDifferent(string sourcePath, string destinationPath)
    {
        try
        {
            if (File.Exists(destinationPath))
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(sourcePath);
                string versionSource = info.FileVersion;

                info = FileVersionInfo.GetVersionInfo(destinationPath);
                string versionDest = info.FileVersion;

                string filenameOfDest = Path.GetFileName(destinationPath);

                // Equal versions count as success without touching the file.
                if (versionSource == versionDest)
                {
                    MetaLogging.Instance().LogMessage($"{filenameOfDest} is already at the correct version");
                    return true;
                }

                MetaLogging.Instance().LogMessage($"{filenameOfDest} installed version incorrect ({destinationPath}!={versionSource})");

                File.Copy(sourcePath, destinationPath, true);
                MetaLogging.Instance().LogMessage($"Installed version {versionSource} of {filenameOfDest}");
            }
            else
            {
                // No overwrite flag is needed because the destination was just checked to be
                // absent. If it appears in between, the copy throws and the catch returns false.
                File.Copy(sourcePath, destinationPath);
            }
        }
        catch (Exception )
        {
            MetaLogging.Instance().LogMessage($"Error installing {sourcePath} to {destinationPath}");
            return false;
        }

        return true;
    }
}

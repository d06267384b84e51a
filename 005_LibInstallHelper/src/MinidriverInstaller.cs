/*
 * Registers a smart card minidriver DLL for a fixed list of card registry subkeys, in the native
 * and, on 64-bit systems, the 32-bit (syswow64 and WOW6432Node) views. InstallMinidriver first
 * asks IsCurrentVersionInstalled whether every registered file already matches the source version,
 * and stops if so. Otherwise InstallMiniDriver checks the mandatory registry key and deletes old
 * ASignMiniDriver*.dll files that are not locked. It then picks a free file name with
 * GetNextMinidriverSuffix, copies the source DLL under that name and points each card subkey's
 * "80000001" value at it. UninstallMinidriver only removes files, scheduling locked ones for
 * deletion at reboot.
 */
namespace LibInstallHelper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using SolviDor.Logging;
using Microsoft.Win32;


public class MinidriverInstaller
{
    /// <summary>
    /// Each entry pairs a card subkey name under the SmartCards key with a mandatory flag. Only
    /// "SolviDor ACOSID v4.1" is mandatory: a missing non-mandatory subkey is skipped, while a
    /// missing mandatory one fails the checks and the install.
    /// </summary>
    private List<Tuple<string,bool>> SmartCardSubkeys;
    public MinidriverInstaller()
    {

        SmartCardSubkeys = new List<Tuple<string, bool>>{
                   { Tuple.Create("SolviDor CardOS 5.3", false)},
                   { Tuple.Create("SolviDor ACOSID v2", false)},
                   { Tuple.Create("SolviDor ACOSID v2W", false)},
                   { Tuple.Create("SolviDor ACOSID v3", false)},
                   { Tuple.Create("SolviDor ACOSID v3A", false)},
                   { Tuple.Create("SolviDor ACOSID v4.1", true)} // mandatory atr for minidriver identification
                };
    }


    // unused minidrivers can not be deleted right after being unregistered. they will remain Locked -> delete at next reboot
    private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

    /// <summary>
    /// Highest numeric suffix allowed for a minidriver file name. GetNextMinidriverSuffix returns
    /// MAX_NUMBERS + 1 to signal failure.
    /// </summary>
    const int MAX_NUMBERS = 999;

    /// <summary>
    /// Win32 MoveFileEx. Called with a null new name and MOVEFILE_DELAY_UNTIL_REBOOT, it asks
    /// Windows to delete the file at the next restart.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

    /// <summary>
    /// Deletes every ASignMiniDriver*.dll in the system folder(s) and leaves the registry values
    /// alone. After the architecture check it returns true even if individual files could not be
    /// removed.
    /// </summary>
    public bool UninstallMinidriver()
    {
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

        // forceRemoveOnDelete true: files still locked are scheduled for deletion at reboot
        // instead of being left behind.
        RemoveUnusedMinidriverFiles(Environment.SystemDirectory, true);
     
        if (arch != Architecture.X86)
        {
            RemoveUnusedMinidriverFiles(Environment.SystemDirectory.ToLower().Replace("system32", "syswow64"), true);            
        }

        return true;
    }
    /// <summary>
    /// The native pass uses the OS architecture, so ARM64 copies the ARM64 DLL. The 32-bit pass
    /// always uses the x86 DLL.
    /// </summary>
    public bool InstallMinidriver()
    {
        MetaLogging.Instance().LogMessage("InstallMiniDriver start");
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

        // we only install the minidriver if it's not already installed to take advantage of "last used card" feature of windows smart card login
        if (IsCurrentVersionInstalled())
        {
            // Leaving an up-to-date installation untouched keeps the registered file name
            // unchanged.
            return true;
        }


        string RegSubKeySmartcard = @"SOFTWARE\Microsoft\Cryptography\Calais\SmartCards";

        // Writes to the native registry view with the native DLL into the system directory.
        if (!InstallMiniDriver(Environment.SystemDirectory, RegSubKeySmartcard, arch))
        {
            MetaLogging.Instance().LogError($"Install failed for {arch}");
            return false;
        }

        if (arch != Architecture.X86)
        {
            string x86Folder = Environment.SystemDirectory.ToLower().Replace("system32", "syswow64");

            // on a 64 bit OS we need to use a 32 bit minidriver for some 32 bit applications in combination with a 64 bit ASignClient installation (using 64 bit subkey in registry)
            //using the 32 bit registry as there are also many 32 bit software licences that are run in 64bit OS
            string RegSubKeySmartcardWOW6432 = @"SOFTWARE\WOW6432Node\Microsoft\Cryptography\Calais\SmartCards";
            
            // A failure here returns false even though the native pass has already been applied.
            if (!InstallMiniDriver(x86Folder, RegSubKeySmartcardWOW6432, Architecture.X86))
            {
                MetaLogging.Instance().LogError($"Install failed for {Architecture.X86}");
                return false;
            }
        }

        MetaLogging.Instance().LogError($"Minidriver install successful");

        return true;
    }

    /// <summary>
    /// Compares registered files against the version of the source DLL for the OS architecture. On
    /// 64-bit systems the 32-bit folder's registered file must also carry that same version string.
    /// If the source DLL cannot be read, the version is "" and existing files will normally not
    /// match.
    /// </summary>
    private bool IsCurrentVersionInstalled()
    {
        Architecture arch = RuntimeInformation.OSArchitecture;

        string currentMinidriverVersion = GetSourceMinidriverVersion(arch);
        MetaLogging.Instance().LogMessage($"Installer minidriver version: {currentMinidriverVersion}");

        string system32 = Environment.SystemDirectory;
        string RegSubKeySmartcard = @"SOFTWARE\Microsoft\Cryptography\Calais\SmartCards";

        string x86Folder = Environment.SystemDirectory.ToLower().Replace("system32", "syswow64");
        string RegSubKeySmartcardWOW6432 = @"SOFTWARE\WOW6432Node\Microsoft\Cryptography\Calais\SmartCards";


        bool bAreVersionsInstalled = IsVersionInstalled(currentMinidriverVersion, system32, RegSubKeySmartcard);
        if (bAreVersionsInstalled)
        {
            if (arch != Architecture.X86)
            {
                MetaLogging.Instance().LogDebug("Current version already installed for 64bit architectures");
                // Reached only when the native check passed, so both views must match for true.
                bAreVersionsInstalled = bAreVersionsInstalled && IsVersionInstalled(currentMinidriverVersion, x86Folder, RegSubKeySmartcardWOW6432);
            }
        }

        if (bAreVersionsInstalled)
        {
            MetaLogging.Instance().LogMessage($"Current version already installed");
        }


        return bAreVersionsInstalled;
    }

    /// <summary>
    /// Returns false only when the parent key exists and the mandatory subkey is missing, or when
    /// reading throws. If the SmartCards key itself is absent, every iteration is skipped and the
    /// result is true.
    /// </summary>
    private bool AreMandatoryRegKeysPresent(string regSubKey)
    {
        try
        {
            foreach(Tuple<string, bool> kvp in SmartCardSubkeys)
            {
                string subkeyName = kvp.Item1;
                bool mandatory = kvp.Item2;

                using (RegistryKey? regKeySmartcard = Registry.LocalMachine.OpenSubKey(regSubKey))
                {
                    if (regKeySmartcard != null)
                    {
                        using RegistryKey? regKeySubKey = regKeySmartcard.OpenSubKey(subkeyName);
                        if (regKeySubKey == null && mandatory)
                        {
                            MetaLogging.Instance().LogError($"Missing mandatory regkey: {regSubKey}\\{subkeyName}");
                            return false;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MetaLogging.Instance().LogError(@$"Exception reading regkey {regSubKey}", ex);
            return false;
        }
        return true;
    }

    /// <summary>
    /// For each card subkey that exists, reads the registered file name and requires that file in
    /// folder with exactly the given FileVersion. Missing non-mandatory subkeys are ignored, and an
    /// absent parent key yields true.
    /// </summary>
    private bool IsVersionInstalled(string version, string folder, string regSubKey)
    {
        // unwind the registry update steps and check versions

        try
        {
            foreach (Tuple<string, bool> kvp in SmartCardSubkeys)
            {
                string subkeyName = kvp.Item1;
                bool mandatory = kvp.Item2;

                RegistryKey? regKeySmartcard = Registry.LocalMachine.OpenSubKey(regSubKey);
                if (regKeySmartcard != null)
                {
                    RegistryKey? regKeySubKey = regKeySmartcard.OpenSubKey(subkeyName);
                    if (regKeySubKey != null)
                    {
                        // The value holds only a file name, as written by UpdateMiniDriverRegKey,
                        // so it is resolved against the folder passed in.
                        string? minidriverFile = (string?)regKeySubKey.GetValue("80000001");
                        string minidriverFileWithPath = Path.Combine(folder, minidriverFile!);

                        if (File.Exists(minidriverFileWithPath))
                        {
                            // use version information in the file - if it doesn't match this is the wrong file - too keep it easy do a direct match not >=
                            try
                            {
                                FileVersionInfo info = FileVersionInfo.GetVersionInfo(minidriverFileWithPath);
                                // An exact string match is required, so both newer and older files
                                // count as "not installed" and trigger a reinstall.
                                if (info.FileVersion != version)
                                {
                                    // wrong version installed
                                    MetaLogging.Instance().LogMessage($"Found different existing version: {info.FileVersion}");
                                    return false;
                                }
                            }
                            catch (Exception )
                            {
                                MetaLogging.Instance().LogMessage($"Error reading file version info for: {minidriverFileWithPath}");
                                return false;
                            }
                        }
                        else
                        {
                            MetaLogging.Instance().LogMessage($"Registered minidriver file not found: {minidriverFileWithPath}");
                            return false;
                        }
                    }
                    else
                    {
                        // A missing optional card subkey is not an error. Only the mandatory one
                        // ends the check.
                        if (mandatory)
                        {
                            MetaLogging.Instance().LogError($"Missing mandatory regkey: {regSubKey}\\{subkeyName}");
                            return false;
                        }
                    }
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            MetaLogging.Instance().LogError("Error looking for current installed version", ex);
        }

        return false;
    }

    // minidriver installation sources are located in a sub folder of the ASignClient installation (Minidriver)
    private string GetSourceMinidriverVersion(Architecture arch)
    {
        // Any error, including an unknown architecture that gives an empty path, yields "" instead
        // of throwing.
        try
        {
            return FileVersionInfo.GetVersionInfo(GetMinidriverInstallSourcePath(arch)).FileVersion;
        }
        catch { }

        return "";
    }



    /// <summary>
    /// The file is chosen per architecture from the Minidriver subfolder of the install dir.
    /// Architectures other than the three listed give "".
    /// </summary>
    private string GetMinidriverInstallSourcePath(Architecture arch)
    {
        string asignClientInstallPath = ASignClientInstaller.GetInstallPath();
        string sourceMinidiverDir = Path.Combine(asignClientInstallPath, "Minidriver");
        
        string sourceFilePath = "";
        switch (arch)
        {
            case Architecture.X86:
                sourceFilePath = Path.Combine(sourceMinidiverDir, "ASignMinidriver.dll");
                break;
            case Architecture.X64:
                sourceFilePath = Path.Combine(sourceMinidiverDir, "ASignMinidriver64.dll");
                break;
            case Architecture.Arm64:
                sourceFilePath = Path.Combine(sourceMinidiverDir, "ASignMinidriverARM64.dll");
                break;
        }

        return sourceFilePath;
    }
    /// <summary>
    /// Order matters. Deleting old files first frees names so GetNextMinidriverSuffix can reuse low
    /// suffixes, and the registry is only repointed after the new file has been copied
    /// successfully.
    /// </summary>
    private bool InstallMiniDriver(String Sys32Path, String RegKeyPath, Architecture arch)
    {
        if(!AreMandatoryRegKeysPresent(RegKeyPath)) {
            MetaLogging.Instance().LogError("Mandatory registry keys are missing - reinstall required");
            return false;
        }

        // remove unused minidriver files
        RemoveUnusedMinidriverFiles(Sys32Path);

        // Files that could not be deleted are still in the folder, so the suffix avoids
        // overwriting a locked DLL.
        int nextSuffix = GetNextMinidriverSuffix(Sys32Path);

        if (nextSuffix > MAX_NUMBERS)
        {
            MetaLogging.Instance().LogError($"Next mindriver suffix for folder {Sys32Path} too high ({nextSuffix}>{MAX_NUMBERS})");
            return false;
        }

        // Suffix 0 gives "ASignMiniDriver.dll" and suffix 2 gives "ASignMiniDriver2.dll".
        string uniqueSuffix = (nextSuffix == 0 ? "" : nextSuffix.ToString());

        string newMinidriverFilename = $"ASignMiniDriver{uniqueSuffix}.dll";
        string newMinidriverFileWithPath = Path.Combine(Sys32Path, newMinidriverFilename);
        MetaLogging.Instance().LogMessage("Creating mindriver file: " + newMinidriverFileWithPath);

        string sourceFilePath = GetMinidriverInstallSourcePath(arch);

        MetaLogging.Instance().LogDebug($"Source: {sourceFilePath}");
        MetaLogging.Instance().LogDebug($"Destination: {newMinidriverFileWithPath}");

        // copy new minidriver file
        try
        {
            // The overwrite flag matters when the chosen name still exists, e.g. an unlocked file
            // that was left behind.
            File.Copy(sourceFilePath, newMinidriverFileWithPath, true);
        }
        catch (Exception e)
        {
            MetaLogging.Instance().LogError("error copy ASignMiniDriver to system dir", e);
            return false;
        }
        MetaLogging.Instance().LogMessage("CopyFile success");

        // A failure here leaves the new file copied but possibly not registered.
        if (!UpdateMiniDriverRegKeys(RegKeyPath, newMinidriverFilename))
        {
            MetaLogging.Instance().LogError("error update registry entries");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Attempts every subkey. Failures on non-mandatory subkeys, such as ones that do not exist,
    /// are ignored, and only a mandatory failure gives false.
    /// </summary>
    private bool UpdateMiniDriverRegKeys(String regSubKey, String MiniDriverFile)
    {
        MetaLogging.Instance().LogMessage("start UpdateMiniDriverRegKeys");

        bool res = true;

        foreach (Tuple<string, bool> kvp in SmartCardSubkeys)
        {
            string subkeyName = kvp.Item1;
            bool mandatory = kvp.Item2;
            if (!UpdateMiniDriverRegKey(regSubKey, subkeyName, MiniDriverFile) && mandatory)
            {
                res = false;
            }
        }

        return res;
    }

    /// <summary>
    /// Opens the subkey writable and returns false if it is absent or any exception occurs, for
    /// example missing write access.
    /// </summary>
    private bool UpdateMiniDriverRegKey(string regpath, string subkey, string MiniDriverFile)
    {
        string path = regpath + "\\" + subkey;

        MetaLogging.Instance().LogMessage("Update " + path);

        bool res = false;

        try
        {
            using (RegistryKey? regkey = Registry.LocalMachine.OpenSubKey(path, true))
            {
                if (regkey != null)
                {
                    // Stores just the file name, without a folder. IsVersionInstalled later
                    // combines it with the folder.
                    regkey.SetValue("80000001", MiniDriverFile);
                    res = true;
                }
            }
        }
        catch
        {

        }

        return res;
    }

    /// <summary>
    /// Chooses the smallest free name. Example: ASignMiniDriver.dll and ASignMiniDriver1.dll are
    /// still present (count 2), i=1 exists and i=2 is free, so the result is 2.
    /// </summary>
    private static int GetNextMinidriverSuffix(string folderPath)
    {
        // we created ASignMiniDriver.dll, ASignMiniDriver1.dll, ASignMiniDriver2.dll, ...
        try { 

            string searchPattern = "ASignMiniDriver*.dll";

            List<string> allFiles = new List<string>(Directory.GetFiles(folderPath, searchPattern));

            // if there are no file we start in an empty folder with the regkey entries

            if (allFiles.Count == 0)
            {
                // An empty folder starts with the unsuffixed name.
                return 0;
            }

            // assume the 1. minidriver installation to the folder is prefix less -> if it doesn't exist check if one of the others could deletetd - if so reuse it.
            if (File.Exists(Path.Combine(folderPath, "ASignMiniDriver.dll")) == false)
            {
                // Other numbered files exist but the base name is free, so it is reused.
                return 0;
            }

            // some previous files might still be locked - try naming them ASignMiniDriver1.dll, ... for reuse
            for(int i=1;i<= allFiles.Count;i++)
            {
                // At most Count candidates are checked. If all of them exist, the loop ends and
                // falls through to the failure value.
                string filename = $"ASignMiniDriver{i}.dll";
                if (File.Exists(Path.Combine(folderPath, filename)) == false) {
                    return i;
                }
            }

        } catch (Exception ex) {
            MetaLogging.Instance().LogError("Exception getting new Minidriver suffix", ex);
        }

        // Reached after an exception or when no free name was found. It exceeds MAX_NUMBERS, so
        // InstallMiniDriver aborts.
        return MAX_NUMBERS + 1;
    }

    // delete unused files - could be locked from a previous login session.
    // If not do not worry they will be updated the next time we install the minidriver as long as there are not more than 1000 files which is unlikely anyway
    private static void RemoveUnusedMinidriverFiles(string folderPath, bool forceRemoveOnDelete = false)
    {
        // Errors per file are only logged, and folder errors are caught, so the method never fails
        // its caller. Without forceRemoveOnDelete, locked files are simply left in place.
        try
        {

            string searchPattern = "ASignMiniDriver*.dll";
            string[] allFiles = Directory.GetFiles(folderPath, searchPattern);

            foreach (string file in allFiles)
            {
                bool bRes = false;
                if (deleteFile(file))
                {
                    bRes = true;
                    MetaLogging.Instance().LogMessage("Deleted: " + file);
                }
                else if (forceRemoveOnDelete && MoveFileEx(file, null, MOVEFILE_DELAY_UNTIL_REBOOT))
                {
                    // Reached only when the direct delete failed and forcing is enabled.
                    bRes = true;
                    MetaLogging.Instance().LogMessage("Scheduled for delete on reboot: " + file);
                } 
                
                if(bRes == false)
                {
                    MetaLogging.Instance().LogMessage("Failed to delete: " + file);
                }
                
            }
        }
        catch (Exception e)
        {
            MetaLogging.Instance().LogError("Error accessing folder: " + e.Message);
        }

    }

    /// <summary>
    /// Turns any deletion exception, typically a file still loaded and locked, into false.
    /// </summary>
    private static bool deleteFile(string file)
    {
        try
        {
            File.Delete(file);
            return true;
        } catch (Exception) { }
        return false;
    }
}

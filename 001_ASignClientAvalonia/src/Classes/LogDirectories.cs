/*
 * Gathers the log folders of several related components into a map from folder path to a short
 * label. Two folders come from registry trace settings under HKLM and HKCU, and the rest are fixed
 * paths under the common or per-user application data folder. getLogDirectories keeps only folders
 * that exist, adding them in a fixed order.
 */
using System.Collections.Generic;
using System.IO;

namespace ASignClientAvalonia.Classes;

internal class LogDirectories
{
    /// <summary>
    /// Registry branch holding the trace Filename value; the same branch is read under both HKLM
    /// and HKCU.
    /// </summary>
    private static string asignClientLogRegBranch = "Software\\SolviDor GmbH\\a.sign Client\\Trace";

    /// <summary>
    /// Insertion order matters: when two sources resolve to the same folder, the later label wins.
    /// </summary>
    public static Dictionary<string, string> getLogDirectories()
    {
        var dic = new Dictionary<string, string>();

        AddToDic(dic, getASignClientLocalMachineLogDir(), "ASignClientLM");
        AddToDic(dic, getASignClientCurrentUserLogDir(), "ASignClient");
        AddToDic(dic, getMinidriverLogDir(), "ASignMinidriver");
        AddToDic(dic, getCRSLogDir(), "CRS");
        AddToDic(dic, getBKULogDir(), "BKU");
        AddToDic(dic, getBkuInterfaceDir(), "BkuInterface");
        AddToDic(dic, getBkuServiceDir(), "BkuService");
        return dic;
    }

    /// <summary>
    /// Skips empty or missing paths; a path already present gets its label overwritten, e.g. if the
    /// HKLM and HKCU trace files share a folder, it ends up labelled "ASignClient".
    /// </summary>
    private static void AddToDic(Dictionary<string, string> dic, string sourceFolder, string folderName)
    {
        if (!String.IsNullOrEmpty(sourceFolder) && Path.Exists(sourceFolder))
        {
            if (!dic.ContainsKey(sourceFolder))
                dic.Add(sourceFolder, folderName);
            else
                dic[sourceFolder] = folderName;
        }
    }

    /// <summary>
    /// Returns the directory part of the configured trace file, e.g. "C:\logs\trace.txt" gives
    /// "C:\logs"; a missing, blank or unreadable value gives "".
    /// </summary>
    public static string getASignClientLocalMachineLogDir()
    {
        try
        {
            string s;
            var ret = RegistryHelper.GetRegStringValue("HKLM", asignClientLogRegBranch, "Filename", out s);
            if (ret && !string.IsNullOrWhiteSpace(s)) return Path.GetDirectoryName(s);
        }
        catch
        {
            //ignored
        }

        return "";
    }
    
     /// <summary>
     /// Same lookup as the HKLM variant, read from the current user's hive.
     /// </summary>
     public static string getASignClientCurrentUserLogDir()
     {
         try
         {
             string s;
             var ret = RegistryHelper.GetRegStringValue("HKCU", asignClientLogRegBranch, "Filename", out s);
             if (ret && !string.IsNullOrWhiteSpace(s)) return Path.GetDirectoryName(s);
         }
         catch
         {
             //ignored
         }

         return "";
     }

    public static string getMinidriverLogDir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"SolviDor GmbH\ASignMiniDriver\Log");
    }

    public static string getCRSLogDir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"SolviDor GmbH\CRS\trace");
    }

    public static string getBKULogDir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"SolviDor GmbH\Bürgerkartensoftware\logs");
    }

    public static string getBkuInterfaceDir()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SolviDor GmbH",
            "BKU Interface",
            "log");
    }

    public static string getBkuServiceDir()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SolviDor GmbH",
            "SydeRaService",
            "log");
    }
}

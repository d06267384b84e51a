/*
 * Builds a plain-text diagnostic report of the local Windows machine. It covers OS data, admin
 * rights, browser and proxy settings, running processes, environment, smart card readers, module
 * initialisation, certificate stores, driver files, services and many registry subtrees. run is
 * the only public entry point and calls each section method in a fixed order. Every section writes
 * through the small output helpers into one shared StringBuilder, and each starts with
 * outputSeparator, so the report is a chain of titled blocks. Some sections catch their own
 * failures so the report can still reach its closing line.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using SolviDor.Logging;
using Microsoft.Win32;

namespace ASignClientAvalonia.Classes;

/// <summary>
/// Collects one report per run call; the instance holds no other state.
/// </summary>
internal class Diagnosis
{
    /// <summary>
    /// Report buffer shared by all section methods; nothing clears it, so a second run on the same
    /// instance appends a new report after the first.
    /// </summary>
    private StringBuilder Value { get; }

    public Diagnosis()
    {
        Value = new StringBuilder();
    }

    /// <summary>
    /// Writes the header, runs every section in order and returns the whole buffer, ending with the
    /// German completion line.
    /// </summary>
    public string run()
    {
        // An empty version leaves the header without the parenthesised suffix, e.g. a version of
        // 2.1 gives the title followed by " (2.1)".
        string prodVersion = getProdVersion();
        string text = "a.sign Client Diagnose";
        if (!string.IsNullOrEmpty(prodVersion))
        {
            text = text + " (" + prodVersion + ")";
        }

        outputLine(text);
        DoWindows();
        DoAdmin();
        DoIEJava();
        DoProcesses();
        DoEnvironmentVariables();
        DoReaders();
        DoASignClient();
        DoSolviDorSoftware();
        DoCertificates();
        CheckFiles();
        CheckServices();
        WinlogonNotify();
        SmartCardPolicyAndRegistry();
        WindowsCalais();
        ReinerCardReader();
        DoBKUCerts();
        outputLine("");
        outputLine("Diagnose abgeschlossen");
        return Value.ToString();
    }

    /// <summary>
    /// Reads the informational version of the entry assembly; if there is no entry assembly or no
    /// such attribute, the chained access throws, the error is logged and an empty string is
    /// returned.
    /// </summary>
    private string getProdVersion()
    {
        var prodVersion = "";

        try
        {
            prodVersion = Assembly.GetEntryAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                .InformationalVersion;
        }
        catch (Exception ex)
        {
            MetaLogging.Instance().LogError("Exception loading version info", ex);
        }

        return prodVersion;
    }

    /// <summary>
    /// Appends raw text with no line break, unlike the other helpers.
    /// </summary>
    private void output(string s)
    {
        Value.Append(s);
    }

    private void outputLine(string s = "")
    {
        Value.AppendLine(s);
    }

    /// <summary>
    /// Writes one "name:value" line, e.g. ("Administrator", "Yes") gives "Administrator:\t\tYes".
    /// </summary>
    private void output(string name, string value, string separator = "\t\t")
    {
        Value.AppendLine($"{name}:{separator}{value}");
    }

    /// <summary>
    /// Two blank lines, the title, then a dash rule, so sections stay visually apart in the text.
    /// </summary>
    private void outputSeparator(string s)
    {
        Value.AppendLine();
        Value.AppendLine();
        Value.AppendLine(s);
        Value.AppendLine("---------------------------------------------------------------------");
    }

    private void DoWindows()
    {
        outputSeparator("Windows");
        string versionNumber;
        string buildNumber;
        string productName;
        // The three values come back through out parameters from the helper and are printed as
        // reported.
        WindowsHelper.GetWindowsVersion(out versionNumber, out buildNumber, out productName);
        output("Windows Version", versionNumber);
        output("Build", buildNumber);
        // Reports the OS architecture, not that of the running process.
        output("Architecture", $"{RuntimeInformation.OSArchitecture}");
        output("Windows Directory", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        output("System Directory", Environment.GetFolderPath(Environment.SpecialFolder.System));
        output("Username", Environment.UserName);
        output("Current PATH", Environment.GetEnvironmentVariable("PATH"));
        // The Machine and User targets read the stored PATH values, while the plain call shows the
        // PATH of the current process, which may differ from both.
        output("System PATH", Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine));
        output("User PATH", Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User));
    }

    private void DoAdmin()
    {
        outputSeparator("Rights");
        // Stays "unknown" when the group check throws, so a failed check is not mistaken for "No".
        var isAdmin = "unknown";
        try
        {
            isAdmin = WindowsHelper.IsUserInAdminGroup() ? "Yes" : "No";
        }
        catch
        {
            // ignored
        }
        output("Administrator", isAdmin);
    }

    /// <summary>
    /// Reads three registry locations in turn; a missing key yields an error line and the block
    /// moves on, and each missing value is skipped silently.
    /// </summary>
    private void DoIEJava()
    {
        outputSeparator("IE,Java");
        using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Internet Explorer"))
        {
            if (registryKey == null)
            {
                output("Error opening 'HKLM\\SOFTWARE\\Microsoft\\Internet Explorer'");
            }
            else
            {
                var value = registryKey.GetValue("Version");
                if (value != null)
                {
                    output("Version", (string)value);
                }
            }
        }

        using (RegistryKey internetSettingsKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings"))
        {
            if (internetSettingsKey == null)
            {
                output("Error opening 'HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings'");
            }
            else
            {
                var proxyEnable = internetSettingsKey.GetValue("ProxyEnable");
                if (proxyEnable != null)
                {
                    // ProxyEnable is cast to int for printing.
                    output("ProxyEnable", $"{(int)proxyEnable}");
                }

                var proxyServer = internetSettingsKey.GetValue("ProxyServer");
                if (proxyServer != null)
                {
                    output("ProxyServer", (string)proxyServer);
                }

                var proxyOverride = internetSettingsKey.GetValue("ProxyOverride");
                if (proxyOverride != null)
                {
                    output("ProxyOverride", (string)proxyOverride);
                }
            }
        }

        using (RegistryKey javaKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\JavaSoft\\Java Runtime Environment"))
        {
            if (javaKey == null)
            {
                output("Error opening 'HKLM\\SOFTWARE\\JavaSoft\\Java Runtime Environment'");
                // Leaving here skips only the Java values, since this is the method's last block.
                return;
            }

            var currentVersion = javaKey.GetValue("CurrentVersion");
            if (currentVersion != null)
            {
                output("CurrentVersion", (string)currentVersion);
            }

            var browserJavaVersion = javaKey.GetValue("BrowserJavaVersion");
            if (browserJavaVersion != null)
            {
                output("BrowserJavaVersion", (string)browserJavaVersion);
            }
        }
    }

    private void DoProcesses()
    {
        outputSeparator("Processes");
        Process[] processes = Process.GetProcesses();
        // Groups processes by name and sorts the groups by name, so each name appears once.
        foreach (var grouping in from p in processes

                group p by p.ProcessName
                into g
                orderby g.Key
                select g)
        {
            // Names with several instances carry a count, e.g. three processes named "svchost"
            // print as "svchost (3)".
            if (grouping.Count() > 1)
            {
                outputLine($"{grouping.Key} ({grouping.Count()})");
            }
            else
            {
                outputLine(grouping.Key);
            }
        }
    }

    private void DoEnvironmentVariables()
    {
        outputSeparator("Environment Variables");
        // Sorted case-insensitively by name so the list is stable and easy to scan.
        var enumerable = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
            .OrderBy(entry => entry.Key.ToString(), StringComparer.OrdinalIgnoreCase);
        foreach (var entry in enumerable)
        {
            output($"{entry.Key}", $"{entry.Value}");
        }
    }

    private void DoReaders()
    {
        outputSeparator("Smartcard Readers");
        // Lists the reader names returned by the helper, one per line; an empty list leaves the
        // section with just its title.
        List<string> smartcardReaders = WindowsHelper.GetSmartcardReaders();
        foreach (var item in smartcardReaders)
        {
            outputLine(item);
        }
    }

    private void DoASignClient()
    {
        outputSeparator("a.sign Client");
        var pkcs11Class = new P11Helper();

        // Reports only whether the PKCS#11 helper came up initialised, not why it failed.
        if (pkcs11Class.IsInitialized())
        {
            outputLine("asignp11.dll initialized successfully");
        }
        else
        {
            outputLine("asignp11.dll failed to initialize");
        }
    }

    /// <summary>
    /// Dumps the same vendor key from HKLM and HKCU, each in the native view and under Wow6432Node,
    /// where 32-bit software on 64-bit Windows stores its settings.
    /// </summary>
    private void DoSolviDorSoftware()
    {
        outputSeparator("SolviDor Software");
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SOFTWARE\\SolviDor GmbH"));
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SOFTWARE\\Wow6432Node\\SolviDor GmbH"));
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKCU\\SOFTWARE\\SolviDor GmbH"));
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKCU\\SOFTWARE\\Wow6432Node\\SolviDor GmbH"));
    }

    /// <summary>
    /// Dumps the current user's personal, intermediate CA and root stores, each as its own table.
    /// </summary>
    private void DoCertificates()
    {
        outputSeparator("Certificates");
        DumpStore(new X509Store(StoreName.My, StoreLocation.CurrentUser));
        DumpStore(new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser));
        DumpStore(new X509Store(StoreName.Root, StoreLocation.CurrentUser));
    }

    /// <summary>
    /// Opens the store read-only and prints one row per certificate with subject, issuer and
    /// whether a chain could be built.
    /// </summary>
    private void DumpStore(X509Store store)
    {
        store.Open(OpenFlags.ReadOnly);
        outputLine();
        output("Certificate Store", store.Name);
        outputLine("-------------------------------------");
        outputLine("Subject\t\tIssuer\t\tValid");
        foreach (var certificate in store.Certificates)
        {
            var text = certificate.Subject + "\t\t" + certificate.Issuer + "\t\t";
            // A new chain per certificate keeps the status of one certificate out of the next row.
            var x509Chain = new X509Chain();
            // Revocation is checked online for every element except the root, and each URL
            // retrieval may wait up to 30 seconds, so large stores or slow networks can stall this
            // section.
            x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            x509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            x509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            x509Chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
            using (x509Chain)
            {
                if (x509Chain.Build(certificate))
                {
                    text += "yes";
                }
                else
                {
                    // On failure the chain status flags are appended one after another after "no:
                    // ".
                    text += "no: ";
                    foreach (var x509ChainStatus in x509Chain.ChainStatus)
                    {
                        text += $"{x509ChainStatus.Status}";
                    }
                }

                outputLine(text);
            }
        }

        store.Close();
    }

    /// <summary>
    /// Lists version info for driver files in the system directory and, on 64-bit Windows, also in
    /// SysWOW64, which holds the 32-bit system files.
    /// </summary>
    private void CheckFiles()
    {
        outputSeparator("SolviDor Drivers");
        var systemPath = Environment.SystemDirectory;
        GetFileInfo("asignp11", systemPath);
        GetFileInfo("ASignMiniDriver", systemPath);
        if (Environment.Is64BitOperatingSystem)
        {
            systemPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64");
            GetFileInfo("asignp11", systemPath);
            GetFileInfo("ASignMiniDriver", systemPath);
        }
    }

    /// <summary>
    /// The pattern matches every file whose name starts with the given prefix, so several builds or
    /// backups of one module all appear.
    /// </summary>
    private void GetFileInfo(string startsWith, string directory)
    {
        foreach (var fileInfo in Directory.GetFiles(directory, startsWith + "*"))
        {
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(fileInfo);
                outputLine($"{fileInfo} - {versionInfo.ProductName}, Version: {versionInfo.FileVersion}");
            }
            catch
            {
                // A file whose version data cannot be read still gets a line, with a placeholder
                // instead of the version.
                outputLine($"{fileInfo} - [Could not retrieve version info]");
            }
        }
    }

    private void CheckServices()
    {
        outputSeparator("Services");
        isServiceRunning("CertPropSvc");
        isServiceRunning("SCardSvr");
    }

    /// <summary>
    /// Prints display name and status of one service; the controller throws
    /// InvalidOperationException when the service is missing, which gives the not-found message
    /// instead.
    /// </summary>
    private void isServiceRunning(string service)
    {
        try
        {
            ServiceController serviceController = new ServiceController(service);
            outputLine($"{serviceController.DisplayName} ({service}),  status: {serviceController.Status}");
        }
        catch (InvalidOperationException)
        {
            output("Service '" + service + "' not found on this system.");
        }
    }

    /// <summary>
    /// Dumps the Winlogon notification subtree in both the native and Wow6432Node registry views.
    /// </summary>
    private void WinlogonNotify()
    {
        outputSeparator("Winlogon Notify");
        outputLine("see http://msdn.microsoft.com/en-us/library/windows/desktop/aa379402(v=vs.85).aspx");
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\Notify"));
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\Notify"));
    }

    /// <summary>
    /// Dumps smart card policy, provider, revocation and credential delegation keys in four titled
    /// subsections, using both registry views where they exist.
    /// </summary>
    private void SmartCardPolicyAndRegistry()
    {
        outputSeparator("Primary Group Policy settings for smart cards");
        outputLine("see http://technet.microsoft.com/de-de/library/ff404287(v=ws.10).aspx");
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\SmartCardCredentialProvider"));
        outputLine(
            RegistryHelper.GetRegistryTreeAsString(
                "HKLM\\SOFTWARE\\Wow6432Node\\Policies\\Microsoft\\Windows\\SmartCardCredentialProvider"));
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\CertProp"));
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SOFTWARE\\Wow6432Node\\Policies\\Microsoft\\Windows\\CertProp"));
        outputSeparator("Base CSP and Smart Card KSP registry keys");
        outputLine(
            RegistryHelper.GetRegistryTreeAsString(
                "HKLM\\SOFTWARE\\Microsoft\\Cryptography\\Defaults\\Provider\\Microsoft Base Smart Card Crypto Provider"));
        outputLine(RegistryHelper.GetRegistryTreeAsString(
            "HKLM\\SOFTWARE\\Wow6432Node\\Microsoft\\Cryptography\\Defaults\\Provider\\Microsoft Base Smart Card Crypto Provider"));
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SYSTEM\\ControlSet001\\Control\\Cryptography\\Providers\\Microsoft Smart Card Key Storage Provider"));
        outputSeparator("CRL checking registry keys");
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SYSTEM\\CurrentControlSet\\Services\\Kdc\\CertProp"));
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SYSTEM\\CurrentControlSet\\Control\\LSA\\Kerberos\\Parameters"));
        outputSeparator("Additional smart card Group Policy settings and registry keys");
        outputLine(
            RegistryHelper.GetRegistryTreeAsString("HKLM\\SYSTEM\\ControlSet001\\Control\\Lsa\\Credssp\\PolicyDefaults"));
    }

    /// <summary>
    /// Dumps the smart card subsystem configuration key in both registry views.
    /// </summary>
    private void WindowsCalais()
    {
        outputSeparator("Windows Calais");
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SOFTWARE\\Microsoft\\Cryptography\\Calais"));
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SOFTWARE\\Wow6432Node\\Microsoft\\Cryptography\\Calais"));
    }
    
    /// <summary>
    /// Dumps the settings of one card reader vendor in both registry views.
    /// </summary>
    private void ReinerCardReader()
    {
        outputSeparator("Reiner SCT Card Reader Settings");
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SOFTWARE\\REINER SCT"));
        outputLine(RegistryHelper.GetRegistryTreeAsString("HKLM\\SOFTWARE\\Wow6432Node\\REINER SCT"));
    }

    /// <summary>
    /// Lists certificate file names from a fixed program-files folder and a per-user
    /// application-data folder; the section appears only when both folders exist.
    /// </summary>
    private void DoBKUCerts()
    {
        try
        {
            const string cpath = @"C:\Program Files (x86)\A-Trust GmbH\Bürgerkartensoftware\certstore";
            var apath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"SolviDor GmbH\Bürgerkartensoftware\certstore");
            if (!Path.Exists(cpath) || !Path.Exists(apath)) return;
            outputSeparator("BKU Certificate Store");
            var programFilesList = Directory.GetFiles(cpath);
            var appdataList = Directory.GetFiles(apath);
            var bothList = new List<string>();
            // Program-files names come first, then application-data names not already in the list,
            // so a name found in both is printed once.
            foreach (var path in programFilesList) bothList.Add(Path.GetFileName(path));
            foreach (var path in appdataList)
            {
                var fileName = Path.GetFileName(path);
                if (!bothList.Contains(fileName)) bothList.Add(fileName);
            }
            
            // Any exception ends the section quietly, so the report may hold a partial or no
            // certificate list.
            if (bothList.Count == 0) outputLine("No certificates found");
            else foreach(var path in bothList) outputLine(Path.GetFileName(path));

        }
        catch (Exception)
        {
        }
    }
}

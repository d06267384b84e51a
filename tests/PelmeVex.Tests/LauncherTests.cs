/*
 * Tests the launcher's registry flag reading, tray menu handlers, log cleanup and certificate
 * cleanup under Mono. The static constructor deletes Root left from an earlier run, so each run
 * starts with an empty registry and store. The menu test needs an X server, which UseDisplay
 * starts only when DISPLAY is unset. AddToUserStore builds certificates through openssl and
 * certmgr via Run, which fails the test on a nonzero exit.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Windows.Forms;
using PelmeVex;
using Xunit;

namespace PelmeVex.Tests;

// Runs under mono: Mono's registry (MONO_REGISTRY_PATH) and the user's certificate store (XDG_CONFIG_HOME) are
// pointed at a folder of this run before they are first used.
public class LauncherTests
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "PelmeVex.Tests");
    /// <summary>
    /// Kept in a static field so the process and its stdin pipe live as long as the test process;
    /// the shell stops Xvfb once that pipe closes.
    /// </summary>
    static Process? xvfb;

    static LauncherTests()
    {
        if (Directory.Exists(Root))
            Directory.Delete(Root, true);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    /// <summary>
    /// Strings "1", "yes" and "True" and the DWORD 1 read as true; "0", "no" and a missing value
    /// read as false.
    /// </summary>
    [Theory]
    [InlineData("1", true)]
    [InlineData("yes", true)]
    [InlineData("True", true)]
    [InlineData(1, true)]
    [InlineData("0", false)]
    [InlineData("no", false)]
    [InlineData(null, false)]
    public void DisableFunctionsValueTakesTheItemAway(object? value, bool disabled)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SolviDor GmbH\Bürgerkartensoftware"))
        {
            // DeleteValue with false does not throw when the value is already gone, so the null
            // row works on a fresh registry.
            if (value == null)
                key.DeleteValue("DisableFunctions_CertStore", false);
            else
                key.SetValue("DisableFunctions_CertStore", value);
        }
        // BkuMainMenu's constructor is non-public, so Activator is called with nonPublic: true.
        var menu = (BkuMainMenu)Activator.CreateInstance(typeof(BkuMainMenu), nonPublic: true);

        Assert.Equal(disabled, menu.GetRegValBool("DisableFunctions_CertStore"));
    }

    // Each opening of the tray menu rebuilds the BKU submenu; AutoStart and AutoUpdate keep one handler each, so that
    // a click writes the registry once.
    [Fact]
    public void AutoStartAndAutoUpdateKeepOneHandlerAfterTheMenuOpenedAgain()
    {
        UseDisplay();
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SolviDor GmbH\Bürgerkartensoftware"))
            key.SetValue("InstallDir", Path.Combine(Root, "bku"));
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            run.SetValue("acSecurityLayer", Path.Combine(Root, "bku", "acSecurityLayer.exe"));
        var menu = (BkuMainMenu)Activator.CreateInstance(typeof(BkuMainMenu), nonPublic: true);
        var trayIcon = new NotifyIcon { ContextMenuStrip = new ContextMenuStrip() };
        menu.addToMenuInternal(trayIcon);
        // OnOpening is protected, so it is invoked through reflection three times, as three
        // openings of the tray menu would.
        MethodInfo onOpening = typeof(ContextMenuStrip).GetMethod("OnOpening", BindingFlags.Instance | BindingFlags.NonPublic);
        for (int i = 0; i < 3; i++)
            onOpening.Invoke(trayIcon.ContextMenuStrip, new object[] { new CancelEventArgs() });
        // The BKU submenu is the first item of the tray menu.
        var items = ((ToolStripMenuItem)trayIcon.ContextMenuStrip.Items[0]).DropDownItems.OfType<ToolStripMenuItem>();
        ToolStripMenuItem autoStart = items.Single(item => item.Text == "AutoStart"), autoUpdate = items.Single(item => item.Text == "AutoUpdate");

        // the handlers of CheckedChanged: Mono keeps them under CheckedChangedEvent, .NET Framework under EventCheckedChanged
        var events = typeof(Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic);
        object checkedChanged = (typeof(ToolStripMenuItem).GetField("CheckedChangedEvent", BindingFlags.Static | BindingFlags.NonPublic)
            ?? typeof(ToolStripMenuItem).GetField("EventCheckedChanged", BindingFlags.Static | BindingFlags.NonPublic)).GetValue(null);
        // A handler added on each rebuild would show up as several invocations; Single demands
        // exactly one after three openings.
        Assert.Single(((EventHandlerList)events.GetValue(autoStart))[checkedChanged].GetInvocationList());
        Assert.Single(((EventHandlerList)events.GetValue(autoUpdate))[checkedChanged].GetInvocationList());

        autoStart.PerformClick();
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Null(run.GetValue("acSecurityLayer"));
    }

    [Theory]
    [InlineData(30, false)]
    [InlineData(-1, true)]
    public void OldLogFilesAreDeleted(int days, bool oldLogKept)
    {
        // Each row gets its own folder. With 30 days the 40-day-old log goes and the 3-day-old one
        // stays; with -1 all three files stay; old.txt of the same age as the old log survives
        // either way.
        string dir = Path.Combine(Root, "logs" + days);
        Directory.CreateDirectory(dir);
        string oldLog = Path.Combine(dir, "ASignLauncher_old.log"), newLog = Path.Combine(dir, "ASignLauncher_new.log"), oldOther = Path.Combine(dir, "old.txt");
        foreach (string f in new[] { oldLog, newLog, oldOther })
            File.WriteAllText(f, "");
        File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-40));
        File.SetLastWriteTime(oldOther, DateTime.Now.AddDays(-40));
        File.SetLastWriteTime(newLog, DateTime.Now.AddDays(-3));

        Program.DeleteOldFiles(dir, days);

        Assert.Equal(oldLogKept, File.Exists(oldLog));
        Assert.True(File.Exists(newLog) && File.Exists(oldOther));
    }

    // Only smart-card certificates of the listed issuers that are on no card go; whether the key sits on a smart
    // card is asked of Windows' crypt32, which Mono does not have: reaching that question is the removal branch here.
    [Theory]
    [InlineData("a-sign-Premium-Enc", true, true, false)]
    [InlineData("Other CA", true, false, false)]
    [InlineData("a-sign-Inhouse", false, false, false)]
    [InlineData("SolviDor Registrierkasse.ENC", true, false, true)]
    public void RefreshRemovesOnlyListedSmartCardCertificatesOnNoCard(string issuer, bool withKey, bool onCard, bool asksCrypt32)
    {
        // Mono keeps the user's store under XDG_CONFIG_HOME/.mono/certs; deleting it gives each
        // row a store holding only its own certificate.
        string certs = Path.Combine(Root, "config", ".mono", "certs");
        if (Directory.Exists(certs))
            Directory.Delete(certs, true);
        string hash = AddToUserStore(issuer, withKey);

        // Every row ends with the certificate still in the store: a listed issuer on a card, an
        // unlisted issuer or a certificate without key are kept, and a listed one with a key on no
        // card reaches crypt32, which throws DllNotFoundException.
        var onCards = onCard ? new List<string> { hash } : new List<string>();
        if (asksCrypt32)
            Assert.Throws<DllNotFoundException>(() => CertUtils.RemoveUnusedCerts(onCards));
        else
            CertUtils.RemoveUnusedCerts(onCards);

        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadOnly);
            Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, hash, false));
        }
    }

    // a self-signed certificate into the user's store; with its key as certmgr imports a PKCS#12 file
    static string AddToUserStore(string issuer, bool withKey)
    {
        string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The issuer text goes into O, with CN fixed to Test, and the certificate is valid for two
        // days.
        Run("openssl", $"req -x509 -newkey rsa:1024 -nodes -days 2 -subj \"/CN=Test/O={issuer}\" -keyout {dir}/key.pem -out {dir}/cert.pem");
        var cert = new X509Certificate2(Path.Combine(dir, "cert.pem"));
        if (withKey)
        {
            // The PKCS#12 is exported with an empty password, matching the -p "" given to certmgr.
            Run("openssl", $"pkcs12 -export -inkey {dir}/key.pem -in {dir}/cert.pem -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out {dir}/cert.pfx");
            Run("certmgr", $"-add -c -p \"\" My {dir}/cert.pfx");
        }
        else
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
        }
        // The thumbprint comes from the PEM certificate, the same one the pfx holds, so it also
        // finds the imported copy.
        return cert.Thumbprint;
    }

    // WinForms under mono needs an X server: without DISPLAY an Xvfb of its own, ended when this process ends
    static void UseDisplay()
    {
        // An existing DISPLAY is used as it is.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            return;
        // Xvfb -displayfd 1 prints the display number it picked, read below; the shell then blocks
        // on read from stdin and kills Xvfb when stdin closes.
        var si = new ProcessStartInfo("sh", "-c \"Xvfb -displayfd 1 -nolisten tcp 2>/dev/null & read _; kill $!; wait\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        xvfb = Process.Start(si);
        Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
    }

    static void Run(string program, string args)
    {
        // Output and errors are read and discarded; any nonzero exit code fails the calling test.
        var si = new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process p = Process.Start(si))
        {
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
    }
}

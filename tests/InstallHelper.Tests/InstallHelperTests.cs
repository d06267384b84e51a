/*
 * Tests the install helper library, and its executable's Main run in-process, against a registry
 * and certificate store of this run. The static constructor points Mono at them, copies a
 * versioned assembly in as the minidriver sources and records InstallDir; each test then seeds
 * only what it needs. Call reaches private members by name. Run drives Main by swapping
 * Console.Out and collecting the InstallHelper_*.log files left in InstallDir. Certificates added
 * by one test stay in the store for later ones, while SetUpCards rebuilds the card keys each time.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using LibInstallHelper;
using Microsoft.Win32;
using Xunit;

namespace InstallHelper.Tests;

// Runs under mono: HKLM (MONO_REGISTRY_PATH) and the user's certificate store (XDG_CONFIG_HOME) live in a temp folder,
// set up here as the a.sign Client installer would: InstallDir, Minidriver sources, the card keys.
public class InstallHelperTests
{
    /// <summary>
    /// Card keys are written under both the native and the WOW6432Node path.
    /// </summary>
    const string SmartCards = @"SOFTWARE\Microsoft\Cryptography\Calais\SmartCards";
    const string SmartCardsWow = @"SOFTWARE\WOW6432Node\Microsoft\Cryptography\Calais\SmartCards";
    /// <summary>
    /// SetUpCards creates a key for each of these names; tests pass some of them as missing to
    /// leave those keys out.
    /// </summary>
    static readonly string[] Cards = ["SolviDor CardOS 5.3", "SolviDor ACOSID v2", "SolviDor ACOSID v2W", "SolviDor ACOSID v3", "SolviDor ACOSID v3A", "SolviDor ACOSID v4.1"];
    /// <summary>
    /// The Guid makes Root unique per test run.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "InstallHelper.Tests-" + Guid.NewGuid().ToString("N"));
    static readonly string InstallDir = Path.Combine(Root, "a.sign Client");
    static readonly string Version1 = typeof(MinidriverInstaller).Assembly.Location;   // file version 1.0.0.0
    /// <summary>
    /// Copied as minidriver files, Version1 gives a file that matches the installed version and
    /// OtherVersion one that does not.
    /// </summary>
    static readonly string OtherVersion = typeof(Assert).Assembly.Location;           // xunit's file version

    // self-signed, issuer = subject "O=Test, CN=<name>"
    static readonly Dictionary<string, string> Certs = new()
    {
        ["A-SIGN-Premium-Mobile-05"] = "MIIBvDCCAWGgAwIBAgIUNhV+EGKJGLq+gYV1Exk5x6u2O2UwCgYIKoZIzj0EAwIwMjENMAsGA1UECgwEVGVzdDEhMB8GA1UEAwwYQS1TSUdOLVByZW1pdW0tTW9iaWxlLTA1MCAXDTI2MTIxMTAxNTExNFoYDzIxMjYxMTE3MDE1MTE0WjAyMQ0wCwYDVQQKDARUZXN0MSEwHwYDVQQDDBhBLVNJR04tUHJlbWl1bS1Nb2JpbGUtMDUwWTATBgcqhkjOPQIBBggqhkjOPQMBBwNCAASzDrQa0iUMg1m1w/MH2j+6JSijSeNQCoa2DWcUZokkIakAO4qgm5tQ6EpVb71iHJbF0W8vzAsX0YT2/hIpRij8o1MwUTAdBgNVHQ4EFgQUPMbBM/A/KmZjdTswRlhdR5jbxxMwHwYDVR0jBBgwFoAUPMbBM/A/KmZjdTswRlhdR5jbxxMwDwYDVR0TAQH/BAUwAwEB/zAKBggqhkjOPQQDAgNJADBGAiEA+doskQCMIfbmEq+IR37wuGh+TdeiLdFZH/tOoKpH4XMCIQCPRZOUkmYCFjUbz5h5PuBIoN7HwhzFkdUv4U7KogIJjQ==",
        ["trustsign-Sig-01"] = "MIIBrDCCAVGgAwIBAgIUBHOq1ctqBbaGigIofLqVrkWCicAwCgYIKoZIzj0EAwIwKjENMAsGA1UECgwEVGVzdDEZMBcGA1UEAwwQdHJ1c3RzaWduLVNpZy0wMTAgFw0yNjEyMTEwMTUxMTRaGA8yMTI2MTExNzAxNTExNFowKjENMAsGA1UECgwEVGVzdDEZMBcGA1UEAwwQdHJ1c3RzaWduLVNpZy0wMTBZMBMGByqGSM49AgEGCCqGSM49AwEHA0IABCBWsNVmZdbtGpzogatRXjlYS075ejnak7zvnKfDu/RCGQOpC+f6/dfmlfKW+cHyAkUTarqun8dDYoRrp1iVo9GjUzBRMB0GA1UdDgQWBBRMx6RKOgOzXZiyZavP4XInGTWw9jAfBgNVHSMEGDAWgBRMx6RKOgOzXZiyZavP4XInGTWw9jAPBgNVHRMBAf8EBTADAQH/MAoGCCqGSM49BAMCA0kAMEYCIQC/QNSwtjXZDt+XT7HacQ+dW3RzWCtb7aDYQifxdnChKAIhAIuWCBJSk5TZ0w3yFTYDn0md2/NBqgMU/N4XfpWd2bSG",
        ["Other CA 01"] = "MIIBoTCCAUegAwIBAgIUT6zpMkDtBMFl3r0I+0lksL/xKlgwCgYIKoZIzj0EAwIwJTENMAsGA1UECgwEVGVzdDEUMBIGA1UEAwwLT3RoZXIgQ0EgMDEwIBcNMjYxMjExMDE1MTE0WhgPMjEyNjExMTcwMTUxMTRaMCUxDTALBgNVBAoMBFRlc3QxFDASBgNVBAMMC090aGVyIENBIDAxMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPYhqHbdqkJEZ/SwhTeOYAkAVSe25wW+Pi2OFnIf+PSN2awc9rYJ+WRsOWrGr9iSRzjfz4zbvjcuy6SirGVBQJaNTMFEwHQYDVR0OBBYEFFKbFP0pnLk2pL6GMpsWIwmrA5qGMB8GA1UdIwQYMBaAFFKbFP0pnLk2pL6GMpsWIwmrA5qGMA8GA1UdEwEB/wQFMAMBAf8wCgYIKoZIzj0EAwIDSAAwRQIgIFbn7E0RhRLCL3aU9rogu26S7iIGzOAqzH6UdhW7+s8CIQCTltYvx+LE1ED63QkUEi3L1/hRWyaKjCDJT6Oeh6FVkA==",
        ["My a-sign-premium-ca"] = "MIIBsjCCAVmgAwIBAgIUT8adY1Be+UebkKTEYABfz2R6+TMwCgYIKoZIzj0EAwIwLjENMAsGA1UECgwEVGVzdDEdMBsGA1UEAwwUTXkgYS1zaWduLXByZW1pdW0tY2EwIBcNMjYxMjExMDE1MTE0WhgPMjEyNjExMTcwMTUxMTRaMC4xDTALBgNVBAoMBFRlc3QxHTAbBgNVBAMMFE15IGEtc2lnbi1wcmVtaXVtLWNhMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEASpwtlxJMZJToR1S1V3CN+hE+f/qJtPAHtJgA4cfx72iB3ZhZatQP2QDStsnvYcf8BrWO0H5S73Q+RzjaXgnCqNTMFEwHQYDVR0OBBYEFB1BZr86AaPFxgWGI3I7ZTmdzb14MB8GA1UdIwQYMBaAFB1BZr86AaPFxgWGI3I7ZTmdzb14MA8GA1UdEwEB/wQFMAMBAf8wCgYIKoZIzj0EAwIDRwAwRAIgH8+h6adPUr1Uf7tH1IfTm/aE6p9lhpfDbkD/ltngOUECIDYnEeD/B0AaiDZx7VUZW9hcVNWfpP38V37GzAV61YVw",
    };

    /// <summary>
    /// The environment variables are set here because the static constructor runs before any test
    /// touches the registry or the store. The three minidriver files are all copies of Version1.
    /// </summary>
    static InstallHelperTests()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(InstallDir, "Minidriver"));
        foreach (var name in new[] { "ASignMinidriver.dll", "ASignMinidriver64.dll", "ASignMinidriverARM64.dll" })
            File.Copy(Version1, Path.Combine(InstallDir, "Minidriver", name), true);
        // The tests place sources under, and expect logs in, the folder this value names.
        using var key = Registry.LocalMachine.CreateSubKey(@"Software\SolviDor GmbH\a.sign Client");
        key.SetValue("InstallDir", InstallDir);
    }

    /// <summary>
    /// A name overloaded among these flags makes GetMethod throw AmbiguousMatchException; a name
    /// not found ends in a NullReferenceException.
    /// </summary>
    static object? Call(Type type, string method, object? target, params object?[] args) =>
        type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!.Invoke(target, args);

    // runs InstallHelper.exe's Main; returns what it printed and logged
    static (string output, string log) Run(params string[] args)
    {
        // Earlier logs are deleted so the returned log holds only this run; an empty string means
        // nothing was logged.
        foreach (var file in Directory.GetFiles(InstallDir, "InstallHelper_*.log"))
            File.Delete(file);
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // Main takes a string[]: [args] makes it the single argument, where passing args alone
        // would spread its strings as separate arguments through params. Console.Out is restored
        // even if Main throws.
        try { Call(Type.GetType("InstallHelper.Program, InstallHelper")!, "Main", null, [args]); }
        finally { Console.SetOut(console); }
        return (output.ToString(), string.Concat(Directory.GetFiles(InstallDir, "InstallHelper_*.log").Select(File.ReadAllText)));
    }

    /// <summary>
    /// Deletes both card trees, without error when absent, and recreates each card key not listed
    /// as missing, with value 80000001 set to the registered file name. For example missing =
    /// "SolviDor ACOSID v2" leaves five keys in each tree.
    /// </summary>
    static void SetUpCards(string registered, params string[] missing)
    {
        foreach (var path in new[] { SmartCards, SmartCardsWow })
        {
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
            foreach (var card in Cards.Except(missing))
            {
                using var key = Registry.LocalMachine.CreateSubKey(path + "\\" + card);
                key.SetValue("80000001", registered);
            }
        }
    }

    /// <summary>
    /// GetNameInfo with forIssuer true gives the issuer's simple name, which for these certificates
    /// is the dictionary key.
    /// </summary>
    static string[] StoreIssuers()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        return store.Certificates.Cast<X509Certificate2>().Select(c => c.GetNameInfo(X509NameType.SimpleName, true)).ToArray();
    }

    static void AddCerts(params string[] issuers)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        foreach (var issuer in issuers)
            store.Add(new X509Certificate2(Convert.FromBase64String(Certs[issuer])));
    }

    /// <summary>
    /// No option, a help option or an unknown option prints usage and nothing else: the log stays
    /// empty and the certificate added beforehand survives even when -r follows.
    /// </summary>
    [Theory]
    [InlineData()]
    [InlineData("-h")]
    [InlineData("--help", "-r")]
    [InlineData("-x", "-r")]
    public void UsageOnlyForNoOptionHelpOrUnknownOption(params string[] args)
    {
        AddCerts("A-SIGN-Premium-Mobile-05");
        var (output, log) = Run(args);
        Assert.Contains("Usage: InstallHelper [-h] [-r] [-i] [-u]", output);
        // The unknown-option line appears exactly when -x was passed.
        Assert.Equal(args.Contains("-x"), output.Contains("Unknown option: -x"));
        Assert.Equal("", log);
        Assert.Contains("A-SIGN-Premium-Mobile-05", StoreIssuers());
    }

    [Fact]
    public void RemoveEntriesRemovesCertsWhoseIssuerCnStartsWithAPrefixInAnyCase()
    {
        // All four certificates go in; after -r only the two whose issuer CN does not begin with a
        // listed prefix remain, one of them holding the text later in its name.
        AddCerts([.. Certs.Keys]);
        var (_, log) = Run("-r");
        // An ordinal sort makes the compared order fixed.
        Assert.Equal(["My a-sign-premium-ca", "Other CA 01"], StoreIssuers().OrderBy(s => s, StringComparer.Ordinal));
        Assert.Contains("Removed cert: CN=trustsign-Sig-01, O=Test", log);
    }

    // Mono's SystemDirectory is "": the registered file name is looked up relative to the working directory, and an
    // install stops at the code's own error path (no folder to list).
    [Theory]
    [InlineData(true, new string[0], "Current version already installed")]
    [InlineData(true, new[] { "SolviDor ACOSID v2" }, "Current version already installed")]
    [InlineData(false, new string[0], "Next mindriver suffix for folder  too high (1000>999)")]
    [InlineData(true, new[] { "SolviDor ACOSID v4.1" }, "Mandatory registry keys are missing - reinstall required")]
    public void InstallMiniDriverComparesVersionsAndNeedsTheMandatoryKey(bool sameVersion, string[] missing, string expected)
    {
        // Each row gets a fresh folder holding ASignMiniDriver.dll in one of two versions and
        // makes it the working directory. The same version with all keys, or without the v2 key,
        // ends in "already installed"; another version ends in the suffix search over an empty
        // folder name (1000>999); a missing v4.1 key asks for a reinstall.
        var folder = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        File.Copy(sameVersion ? Version1 : OtherVersion, Path.Combine(folder, "ASignMiniDriver.dll"));
        SetUpCards("ASignMiniDriver.dll", missing);
        var cwd = Environment.CurrentDirectory;
        // The working directory is process-wide, so it is restored in finally for the tests that
        // follow.
        Environment.CurrentDirectory = folder;
        try
        {
            var (_, log) = Run("-i");
            Assert.Contains(expected, log);
            // Only the already-installed rows have no "Install failed for" entry.
            Assert.Equal(expected.StartsWith("Current"), !log.Contains("Install failed for"));
        }
        finally { Environment.CurrentDirectory = cwd; }
    }

    [Theory]
    [InlineData()]
    [InlineData("SolviDor ACOSID v2")]   // an optional card key
    public void InstallIntoAFolderWritesEachCardKeyAndUninstallRemovesTheFile(params string[] missing)
    {
        // InstallMiniDriver, called directly with a real folder, copies the driver there as
        // ASignMiniDriver.dll and rewrites value 80000001 of each present card key from old.dll to
        // that name; leaving out an optional key still returns true.
        var folder = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        SetUpCards("old.dll", missing);
        var installer = new MinidriverInstaller();
        // Call returns object, so the boxed result is compared with true.
        Assert.Equal(true, Call(typeof(MinidriverInstaller), "InstallMiniDriver", installer, folder, SmartCards, Architecture.X64));
        Assert.True(File.Exists(Path.Combine(folder, "ASignMiniDriver.dll")));
        foreach (var card in Cards.Except(missing))
            Assert.Equal("ASignMiniDriver.dll", Registry.LocalMachine.OpenSubKey(SmartCards + "\\" + card)!.GetValue("80000001"));
        // Called with the same folder and true, RemoveUnusedMinidriverFiles leaves it empty.
        Call(typeof(MinidriverInstaller), "RemoveUnusedMinidriverFiles", null, folder, true);
        Assert.Empty(Directory.GetFiles(folder));
    }

    // Mono's SystemDirectory is "": the PKCS#11 library is installed relative to the working directory.
    [Fact]
    public void InstallASignClientCopiesTheLibraryOnAFreshInstall()
    {
        foreach (var arch in new[] { "x64", "x86" })
            File.Copy(Version1, Path.Combine(Directory.CreateDirectory(Path.Combine(InstallDir, arch)).FullName, "asignp11.dll"), true);
        var folder = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try { Assert.True(new ASignClientInstaller().InstallASignClient()); }
        finally { Environment.CurrentDirectory = cwd; }
        Assert.Equal(["asignp11.dll", "asignp11a.dll"], Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal));
    }

    [Fact]
    public void GetPathAndVersionForArchReadsTheLibrarysVersion()
    {
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(InstallDir, "x64")).FullName, "asignp11.dll");
        File.Copy(Version1, file, true);
        // For X64 the path is InstallDir/x64/asignp11.dll and the version is the copied assembly's
        // file version.
        Assert.True(ASignClientInstaller.GetPathAndVersionForArch(Architecture.X64, out string version, out string path));
        Assert.Equal(("1.0.0.0", file), (version, path));
    }

    /// <summary>
    /// The unsuffixed name gives 0 when free, even if a numbered file exists; otherwise the lowest
    /// free number from 1 comes back, so the base plus 2 gives 1 and the base plus 1 gives 2.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(0, "ASignMiniDriver1.dll")]
    [InlineData(1, "ASignMiniDriver.dll")]
    [InlineData(1, "ASignMiniDriver.dll", "ASignMiniDriver2.dll")]
    [InlineData(2, "ASignMiniDriver.dll", "ASignMiniDriver1.dll")]
    public void NextFreeMinidriverName(int expected, params string[] files)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        foreach (var file in files)
            File.WriteAllText(Path.Combine(folder, file), "");
        Assert.Equal(expected, Call(typeof(MinidriverInstaller), "GetNextMinidriverSuffix", null, folder));
    }

    [Fact]
    public void UninstallMiniDriverReachesMonosEmptySystemDirectory()
    {
        // Uninstall writes exactly two "Error accessing folder" lines.
        var (_, log) = Run("-u");
        Assert.Equal(2, log.Split('\n').Count(l => l.Contains("Error accessing folder")));
    }

    [Fact]
    public void SeveralOptionsRunInTheOrderRemoveInstallUninstall()
    {
        SetUpCards("ASignMiniDriver.dll");
        // Given as -u -i -r, the log still shows remove ending first, then install with its
        // failure, then the last folder error of uninstall; the log is the assert message so a
        // failure shows it whole.
        var (_, log) = Run("-u", "-i", "-r");
        int removeEnd = log.IndexOf("RemoveCerts: End"), install = log.IndexOf("InstallMiniDriver start"), failed = log.IndexOf("Install failed for");
        Assert.True(removeEnd >= 0 && removeEnd < install && install < failed && failed < log.LastIndexOf("Error accessing folder"), log);
    }
}

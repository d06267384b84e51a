/*
 * Tests the settings dialog and the config reader against the fixed config path. Each test goes
 * through WithConfig, which puts its own XML at that path, runs the body and puts back the earlier
 * file, or its absence, in a finally block. Config wraps an inner fragment in the config and
 * client elements, so the inline data carries only the Trace and retention elements. The dialog
 * tests build SettingsDialog with a version string, show it, and press buttons by raising their
 * routed Click event directly.
 */
using ASignClientAvalonia.Classes;
using ASignClientAvalonia.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;

namespace ASignCards.Tests;

// The settings dialog and ConfigFile read the fixed /etc/solvidor/asignclient/config: each test writes it and puts the old one back.
public class SettingsTests
{
    private const string ConfigPath = "/etc/solvidor/asignclient/config";

    private static void WithConfig(string? xml, Action test)
    {
        string? old = File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : null;
        // The directory must exist before File.Delete, which throws on a missing directory but
        // does nothing for a missing file in an existing one.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.Delete(ConfigPath);
        // A null xml leaves no file at the path, which is how the missing-file case is run.
        if (xml != null)
        {
            File.WriteAllText(ConfigPath, xml);
        }
        try
        {
            test();
        }
        finally
        {
            // The test's file is removed first, so when there was no earlier file the path ends up
            // absent again.
            File.Delete(ConfigPath);
            if (old != null)
            {
                File.WriteAllText(ConfigPath, old);
            }
        }
    }

    /// <summary>
    /// For example Config("&lt;x/&gt;") gives
    /// "&lt;config&gt;&lt;a_sign_Client&gt;&lt;x/&gt;&lt;/a_sign_Client&gt;&lt;/config&gt;".
    /// </summary>
    private static string Config(string inner) => $"<config><a_sign_Client>{inner}</a_sign_Client></config>";

    [AvaloniaFact]
    public void Settings_InformationAndLoggingAsTheConfigGivesThem_Close()
    {
        WithConfig(Config("<Trace><LogLevel>3</LogLevel><Filename>/tmp/asign-log</Filename></Trace><DeleteLogfilesAfterXDays>14</DeleteLogfilesAfterXDays>"), () =>
        {
            var dialog = new SettingsDialog("2.9.1");
            dialog.Show();
            // Hidden tabs stay in Items, so the check filters on IsVisible and compares the
            // headers in order.
            var visible = dialog.tabControl.Items.Cast<TabItem>().Where(t => t.IsVisible).Select(t => t.Header);
            Assert.Equal(new object[] { "Information", "Logging" }, visible);
            var info = dialog.tabControl.Items.Cast<TabItem>().First().Content as TextBox;
            Assert.Contains("a.sign Client Card Management:", info!.Text);
            Assert.Contains("SolviDor PKCS#11:\t2.9.1", info.Text);
            Assert.True(dialog.lblLogDir.IsEffectivelyEnabled);
            Assert.Equal("/tmp/asign-log", dialog.lblLogDir.Text);
            Assert.True(dialog.btnOpenLogDir.IsEnabled);
            // With logging enabled, the folder can be opened but the select button and the
            // minidriver logging part stay hidden.
            Assert.False(dialog.btnSelectLogDir.IsVisible);
            Assert.False(dialog.MinidriverLogging.IsVisible);
            // Raising Click runs the close handler without pointer input, after which the dialog
            // is no longer visible.
            dialog.btnClose.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.False(dialog.IsVisible);
        });
    }

    /// <summary>
    /// When the file parses but logging is off or absent, logpath reads "." and deleteDays -1.
    /// </summary>
    [Theory]
    [InlineData("<Trace><LogLevel>4</LogLevel><Filename>/var/log/a</Filename></Trace><DeleteLogfilesAfterXDays>7</DeleteLogfilesAfterXDays>", true, "/var/log/a", 7)]
    [InlineData("<Trace><LogLevel>0</LogLevel></Trace>", false, ".", -1)]
    [InlineData("", false, ".", -1)]
    public void ConfigFile_ReadsLoggingAndRetention(string inner, bool enabled, string logpath, int deleteDays)
    {
        WithConfig(Config(inner), () =>
        {
            var cnf = new ConfigFile();
            Assert.Equal(enabled, cnf.isLoggingEnabled);
            Assert.Equal(logpath, cnf.logpath);
            Assert.Equal(deleteDays, cnf.deleteDays);
        });
    }

    /// <summary>
    /// With no file, an empty config element or text that is not XML, the fields keep null and 0
    /// instead of the "." and -1 of a parsed file.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("<config />")]
    [InlineData("not xml")]
    public void ConfigFile_WithoutUsableFile_LoggingIsOff(string? xml)
    {
        WithConfig(xml, () =>
        {
            var cnf = new ConfigFile();
            Assert.False(cnf.isLoggingEnabled);
            Assert.Null(cnf.logpath);
            Assert.Equal(0, cnf.deleteDays);
        });
    }

    [AvaloniaFact]
    public void Settings_Apply_WritesTheTypedLogFolderAndDisablesApply()
    {
        WithConfig(Config("<Trace><LogLevel>3</LogLevel><Filename>/tmp/asign-log</Filename></Trace>"), () =>
        {
            var dialog = new SettingsDialog("2.9.1");
            dialog.Show();
            // Typing a new folder enables Apply. After the click Apply is disabled again, and a
            // fresh dialog reading the file shows the new path, so the path reached the config.
            dialog.lblLogDir.Text = "/tmp/asign-new-log";
            Assert.True(dialog.btnApplyChanges.IsEnabled);
            dialog.btnApplyChanges.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.False(dialog.btnApplyChanges.IsEnabled);
            Assert.Equal("/tmp/asign-new-log", new SettingsDialog("2.9.1").lblLogDir.Text);
            dialog.Close();
        });
    }
}

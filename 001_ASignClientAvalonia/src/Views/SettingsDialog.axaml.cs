/*
 * Provides a settings and tools window whose controls bind to a `SettingsViewModel` created from
 * the `p11Version` text. It checks two Windows services, a third service and a running program,
 * and shows an ok or fail image for each. It also lets the user choose and open log folders, run a
 * diagnosis and save it as a zip, and restart the checked services or program. Every check method
 * does nothing and returns false off Windows. On Linux the Windows-only tabs and buttons are
 * hidden. Minimizing the window closes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolviDor.Logging;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using ASignClientAvalonia.ViewModels;
using Avalonia.Input;
using Avalonia.Media;
using ASignClientAvalonia.Classes;

namespace ASignClientAvalonia.Views;

public partial class SettingsDialog : Window
{
    /// <summary>
    /// Created once in the constructor and set as the DataContext, so changes to LogDir,
    /// MinidriverLogDir and DiagnosisData reach the bound controls.
    /// </summary>
    private SettingsViewModel model;

    /// <summary>
    /// Lets the window be created without arguments, passing "unknown" as the version text.
    /// </summary>
    public SettingsDialog() : this("unknown") { }

    public SettingsDialog(string p11Version)
    {
        InitializeComponent();
        // A minimized dialog is closed instead of staying in the taskbar; only changes to the
        // WindowState property are examined.
        this.PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty)
            {
                if ((WindowState)e.NewValue! == WindowState.Minimized)
                {
                    this.Close();
                }
            }
        };
        this.model = new SettingsViewModel(p11Version);
        this.DataContext = model;
        this.Title = Localization.Assets.Resources.ToolsAndSettings;
        // The open-log-folder button is enabled only if the model already holds a non-empty log
        // directory.
        this.btnOpenLogDir.IsEnabled = false;
        if (!string.IsNullOrEmpty(model.LogDir))
        {
            this.btnOpenLogDir.IsEnabled = true;
        }
        // The status images are filled at construction, so they are already set when the user
        // first opens a tab.
        CheckCryptoServices();
        CheckBkuService();
        CheckBkuInterface();
        // These checks have already run and done nothing on Linux; here the controls that only
        // apply on Windows are hidden.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            MinidriverLogging.IsVisible = false;
            btnSelectLogDir.IsVisible = false;
            tabBkuInterface.IsVisible = false;
            tabWindows.IsVisible = false;
            tabProxy.IsVisible = false;
            tabDiagnosis.IsVisible = false;
            tabReaders.IsVisible = false;
            btnRestartAsAdmin.IsVisible = false;
        }
    }

    public async void CloseHandler(object sender, RoutedEventArgs args)
    {
        this.Close();
    }

    private bool CheckCryptoServices()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // A wait cursor is shown around the service queries and reset before returning.
            this.Cursor = new Cursor(StandardCursorType.Wait);
            bool certPropService = WindowsHelper.CheckService("CertPropSvc");
            bool scardSvrService = WindowsHelper.CheckService("SCardSvr");

            // Both services must report true. For example, CertPropSvc true and SCardSvr false
            // gives the fail image and a return value of false.
            bool windowsService = certPropService && scardSvrService;

            string serviceImage = "";
            if (windowsService)
            {
                serviceImage = "avares://ASignClientAvalonia/Assets/ok.png";
            }
            else
            {
                serviceImage = "avares://ASignClientAvalonia/Assets/fail.png";
            }

            // The avares URI loads the image from the application's embedded assets, not from
            // disk.
            this.serviceStatusImage.Source = new Bitmap(AssetLoader.Open(new Uri(serviceImage)));
            this.Cursor = Cursor.Default;
            return windowsService;
        }
        return false;
    }

    /// <summary>
    /// The checks run again when a tab is selected, so each image shows the current state. The null
    /// check covers the event firing before the named control field is assigned. Any exception from
    /// a query or from loading an image is ignored.
    /// </summary>
    private void TabControl_SelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        try
        {
            if (tabControl == null)
            {
                return;
            }
            else if (this.tabControl.SelectedItem == this.tabBkuInterface)
            {
                CheckBkuService();
                CheckBkuInterface();
            }
            else if (this.tabControl.SelectedItem == this.tabWindows)
            {
                CheckCryptoServices();
            }
        }
        catch { }
    }

    private bool CheckBkuService()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            this.Cursor = new Cursor(StandardCursorType.Wait);
            bool bkuService = WindowsHelper.CheckService("SydeRaService");
            string serviceImage = "";
            if (bkuService)
            {
                serviceImage = "avares://ASignClientAvalonia/Assets/ok.png";
            }
            else
            {
                serviceImage = "avares://ASignClientAvalonia/Assets/fail.png";
            }
            this.bkuServiceStatusImage.Source = new Bitmap(AssetLoader.Open(new Uri(serviceImage)));
            this.Cursor = Cursor.Default;
            return bkuService;
        }
        return false;
    }

    private bool CheckBkuInterface()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            this.Cursor = new Cursor(StandardCursorType.Wait);
            // A new checker is made on each call, and the result is whether its process is
            // running.
            BkuInterfaceChecker bkuInterface = new BkuInterfaceChecker();
            bool bkuRunning = bkuInterface.IsProcessRunning();
            string screenImage = "";
            if (bkuRunning)
            {
                screenImage = "avares://ASignClientAvalonia/Assets/ok.png";
            }
            else
            {
                screenImage = "avares://ASignClientAvalonia/Assets/fail.png";
            }
            this.bkuInterfaceStatusImage.Source = new Bitmap(AssetLoader.Open(new Uri(screenImage)));
            this.Cursor = Cursor.Default;
            return bkuRunning;
        }
        return false;
    }

    /**
    *   Handles the selection of log file.
    */
    public async void SelectLogFileHandler(object sender, RoutedEventArgs args)
    {
        // The button stays disabled while the picker is open and is enabled again afterwards only
        // if LogDir is non-empty.
        this.btnOpenLogDir.IsEnabled = false;
        var topLevel = TopLevel.GetTopLevel(this);
        var storageProvider = topLevel?.StorageProvider;
        IStorageFolder suggestedStartFolder = null;
        if (!string.IsNullOrEmpty(model.LogDir))
        {
            // The current LogDir is offered as the picker's start location.
            suggestedStartFolder = await storageProvider.TryGetFolderFromPathAsync(model.LogDir);
        }

        if (storageProvider != null && storageProvider.CanOpen)
        {
            var folders = await storageProvider.OpenFolderPickerAsync(
                           new FolderPickerOpenOptions
                           {
                           Title = "Select Folder",
                           AllowMultiple = false,
                           SuggestedStartLocation = suggestedStartFolder
                           }
                        );
            // A cancelled picker returns an empty list, so LogDir is left unchanged.
            // `TryGetLocalPath` can return null for a folder with no local path; LogDir then
            // becomes null and the button stays disabled.
            if (folders.Count > 0)
            {
                model.LogDir = folders[0].TryGetLocalPath();
            }
        }
        if (!string.IsNullOrEmpty(model.LogDir))
        {
            this.btnOpenLogDir.IsEnabled = true;
        }
    }

    public async void OpenLogDirHandler(object sender, RoutedEventArgs args)
    {
        try
        {
            // Exceptions are ignored, so a failed open gives no feedback.
            OpenExplorer(model.LogDir);
        }
        catch { }
    }

    public async void OpenMinidriverLogDirHandler(object sender, RoutedEventArgs args)
    {
        try
        {
            OpenExplorer(model.MinidriverLogDir);
        }
        catch { }
    }

    /// <summary>
    /// On Windows the folder is wrapped in quotes so that paths with spaces reach explorer as one
    /// argument. On macOS and Linux the argument-list overload passes the folder as one argument.
    /// On any other platform nothing happens, and a failed start, such as a missing tool, is
    /// ignored.
    /// </summary>
    public async void OpenExplorer(string folder)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + folder + "\"",
                    UseShellExecute = true
                });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", new[] { folder });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", new[] { folder });
            }
        }
        catch { }
    }

    public async void ApplyChangesHandler(object sender, RoutedEventArgs args)
    {
        try
        {
            model.applyChanges();
        }
        catch (Exception e)
        {
            // A failure is only logged; the user is not told.
            MetaLogging.Instance().LogError("Unable to update changed settings", e);
        }
    }

    public async void RunDiagnosisHandler(object sender, RoutedEventArgs args)
    {
        RunDiagnosis();
    }

    public async void RunDiagnosisAndZipHandler(object sender, RoutedEventArgs args)
    {
        try
        {
            // `RunDiagnosis` has no await before it assigns DiagnosisData, so that work runs
            // synchronously. The report is therefore in the model when the next lines read it, or
            // empty if the diagnosis threw.
            RunDiagnosis();
            this.Cursor = new Cursor(StandardCursorType.Wait);
            string data = model.DiagnosisData;
            // The log directories are added to the zip next to the report text.
            var folderDic = LogDirectories.getLogDirectories();

            var filename = await SelectZipFolder(this, "SolviDorDiagnose.zip");
            // An empty filename means the save picker was cancelled, so nothing is written and no
            // message is shown.
            if (!string.IsNullOrWhiteSpace(filename))
            {
                ZipHelper.CreateZip(filename, folderDic, "Diagnose.txt", data);
                await new MessageDialog(Localization.Assets.Resources.Diagnostics, Localization.Assets.Resources.SendDiagnosisMsg).ShowDialog(this);
            }
        }
        catch (Exception e)
        {
            MetaLogging.Instance().LogError("Exception running diagnosis", e);
            await new MessageDialog(Localization.Assets.Resources.Diagnostics, Localization.Assets.Resources.SendDiagnosisErrMsg).ShowDialog(this);
        }
        // Reached after both the success and error paths, so the wait cursor is always cleared.
        this.Cursor = Cursor.Default;
    }


    private async void RunDiagnosis()
    {
        try
        {
            // Cleared first, so a failed run does not leave an earlier report on display.
            model.DiagnosisData = "";
            this.Cursor = new Cursor(StandardCursorType.Wait);
            Diagnosis diag = new Diagnosis();
            string data = diag.run();
            model.DiagnosisData = data;
        }
        catch (Exception e)
        {
            MetaLogging.Instance().LogError("Exception running diagnosis", e);
            await new MessageDialog(Localization.Assets.Resources.Diagnostics, Localization.Assets.Resources.SendDiagnosisErrMsg).ShowDialog(this);
        }
        this.Cursor = Cursor.Default;
    }

    /// <summary>
    /// Static, taking the owning window, so any window can call it. It returns "" on cancel and
    /// otherwise the local file path, for example "SolviDorDiagnose.zip" in the folder the user
    /// chose.
    /// </summary>
    public static async Task<string> SelectZipFolder(Window window, string defaultFileName)
    {
        var storageProvider = window.StorageProvider;

        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = defaultFileName,
            Title = Localization.Assets.Resources.SelectDiagnosticsZipFile,
            FileTypeChoices = new[] { new FilePickerFileType("ZIP archive") { Patterns = new[] { "*.zip" } } }
        });

        if (file is null) return "";
        return file.Path.LocalPath;
    }

    public async void RestartAsAdminHandler(object sender, RoutedEventArgs args)
    {
        // The restart logic lives entirely in the view model.
        model.RestartAsAdmin();
    }


    public async void RestartServicesHandler(object sender, RoutedEventArgs args)
    {
        this.Cursor = new Cursor(StandardCursorType.Wait);
        // Both services are restarted in order before one combined re-check, so the status image
        // shows the result of both restarts.
        WindowsHelper.RestartService("CertPropSvc");
        WindowsHelper.RestartService("SCardSvr");
        this.Cursor = Cursor.Default;
        CheckCryptoServices();
    }

    public async void RestartBkuServiceHandler(object sender, RoutedEventArgs args)
    {
        this.Cursor = new Cursor(StandardCursorType.Wait);
        WindowsHelper.RestartService("SydeRaService");
        this.Cursor = Cursor.Default;
        // The re-check runs after the cursor is reset and sets its own wait cursor while it
        // queries the service.
        CheckBkuService();
    }

    public async void RestartBkuInterfaceHandler(object sender, RoutedEventArgs args)
    {
        this.Cursor = new Cursor(StandardCursorType.Wait);
        BkuInterfaceChecker bkuInterface = new BkuInterfaceChecker();
        // The program is stopped only if it is running, then started in either case, so this also
        // launches a program that was not running.
        if (bkuInterface.IsProcessRunning())
        {
            bkuInterface.StopProgram();
        }
        bkuInterface.StartProgram();
        this.Cursor = Cursor.Default;
        CheckBkuInterface();
    }

    public async void RefreshReadersHandler(object sender, RoutedEventArgs args)
    {
        this.Cursor = new Cursor(StandardCursorType.Wait);
        // The view model rebuilds its reader list, which reaches the view through its bindings.
        model.GetReaders();
        this.Cursor = Cursor.Default;
    }
}

/*
 * Backs the settings screen. On construction it reads logging, display, log-retention and proxy
 * settings, from the registry on Windows or from a config file on Linux. It then lists the
 * attached PC/SC readers, checking those the stored reader configuration names. Every setting
 * property except DiagnosisData raises its own change event plus ValChanged, and toggling a reader
 * does the same through a subscribed handler, so the view can tell when there is something to
 * apply. applyChanges writes the values back, with most registry writes limited to elevated runs,
 * and clears ValChanged on success. Restart and RestartAsAdmin launch the executable again and
 * exit the current process.
 */
using ASignClientAvalonia.Classes;
using ASignClientAvalonia.Localization.Assets;
using SolviDor.Logging;
using PCSC;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ASignClientAvalonia.ViewModels
{
    public class SettingsViewModel : INotifyPropertyChanged
    {
        private string _logDir = "";
        private bool _valChanged;
        private bool _isRunningAsAdmin;
        private bool _removeOnRefresh;
        private bool _showInForeground;
        /// <summary>
        /// Before the view binds, exactly one of the two reader-mode flags is set: on Windows
        /// GetConfiguredReaders overwrites both from the registry, and elsewhere these initial
        /// values stay.
        /// </summary>
        private bool _useAllReaders = true;
        private bool _useSelectedReaders;
        private bool _noProxy;
        /// <summary>
        /// -1 is the fallback when no retention period is stored; applyChanges writes only values
        /// above zero.
        /// </summary>
        private int _deleteLogsAfterXDays = -1;
        private string _minidriverLogDir = "";
        private string _prodVersion = "";
        private string _diagnosisData = "";
        /// <summary>
        /// Always replaced by the constructor argument and shown in InformationText.
        /// </summary>
        private string _p11Version = "unknown";
        private bool _useWindowsProxy = true;
        private bool _useDefaultCredentials = true;
        private string _proxyServer = "";
        private string _proxyPort = "";
        private string _proxyUsername = "";
        private string _proxyPassword = "";

        /// <summary>
        /// Filled by SetReaders, which also wires each item's change event so toggling a reader
        /// marks the settings as changed.
        /// </summary>
        public ObservableCollection<SmartCardReaderViewModel> Readers { get; }

        /// <summary>
        /// Evaluated anew on every read, so it reflects the current check boxes; applyChanges
        /// stores it when specific readers are chosen.
        /// </summary>
        public IEnumerable<string> SelectedReaderNames => Readers
            .Where(r => r.IsChecked)
            .Select(r => r.ReaderName);

        public SettingsViewModel(string p11Version)
        {
            MetaLogging.Instance().LogDebug("SettingsView");
            _p11Version = p11Version;
            getLogDir();
            // getLogDir assigns through the public setters, which set the dirty flag and raise
            // events; resetting it here keeps the freshly loaded form from appearing changed.
            _valChanged = false;
            _isRunningAsAdmin = RunningAsAdmin();
            _prodVersion = getProdVersion();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _removeOnRefresh = RegistryHelper.GetBoolRegVal("CleanCertsOnRefresh");
                _showInForeground = RegistryHelper.GetBoolRegVal("MakeDialogsStayOnTop");
                _deleteLogsAfterXDays = RegistryHelper.GetIntRegVal("DeleteLogfilesAfterXDays", -1);
                _noProxy = RegistryHelper.NoProxy();
                _useWindowsProxy = RegistryHelper.UseWindowsProxy();
                _useDefaultCredentials = RegistryHelper.UseDefaultCredentials();
                RegistryHelper.GetManualProxy(out _proxyServer, out int port, out _proxyUsername, out _proxyPassword);
                // The port is stored as a number but edited as text; zero or less shows as an
                // empty box, e.g. 8080 becomes "8080" and 0 becomes "".
                _proxyPort = port > 0 ? port.ToString() : "";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // On Linux only the log-retention days come from the config file; the other
                // options keep their initial values.
                var cnf = new ConfigFile();
                _deleteLogsAfterXDays = cnf.deleteDays;
            }

            // The collection must exist before GetReaders runs, because SetReaders iterates and
            // clears it.
            Readers = new ObservableCollection<SmartCardReaderViewModel>();
            GetReaders();
        }

        /// <summary>
        /// Returns the reader names stored in the registry and also sets the two reader-mode flags:
        /// an empty list or a first entry of "*" means all readers. Off Windows it returns an empty
        /// list and leaves the flags untouched.
        /// </summary>
        private List<string> GetConfiguredReaders()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var configuredReaders = RegistryHelper.GetConfiguredReaders();

                if (configuredReaders == null || configuredReaders.Count == 0 || configuredReaders[0] == "*")
                {
                    _useAllReaders = true;
                    _useSelectedReaders = false;
                }
                else
                {
                    _useAllReaders = false;
                    _useSelectedReaders = true;
                }

                return configuredReaders;
            }

            return new List<string>();
        }

        /// <summary>
        /// Builds one item per attached reader, pre-checked when the configured list holds "*" or
        /// that reader's exact name. Example: configured ["R1"] with R1 and R2 attached gives R1
        /// checked and R2 unchecked. On Linux the configured list is empty, so every reader starts
        /// unchecked.
        /// </summary>
        public void GetReaders()
        {
            try
            {
                var configuredReaders = GetConfiguredReaders();

                List<string> allReaders = new();

                // The system-scope context is disposed right after the names are read; the items
                // keep only the names.
                using (var context = ContextFactory.Instance.Establish(SCardScope.System))
                {
                    allReaders = new List<string>(context.GetReaders());

                    var readerModels = new List<SmartCardReaderViewModel>();
                    foreach (var reader in allReaders)
                    {
                        bool use = configuredReaders.Contains("*") || configuredReaders.Contains(reader);
                        readerModels.Add(new SmartCardReaderViewModel(reader, use));
                    }
                    SetReaders(readerModels);
                }
            }
            catch (Exception e)
            {
                // Any failure is only logged; Readers then keeps its previous content because
                // SetReaders was not reached.
                MetaLogging.Instance().LogError("Error getting reader list", e);
            }
        }

        /// <summary>
        /// Detaches the handler from the old items before clearing, so a discarded item can no
        /// longer mark the settings as changed and a reused item is not subscribed twice. Adding
        /// the new items raises no ValChanged, so replacing the list itself does not count as a
        /// change.
        /// </summary>
        public void SetReaders(IEnumerable<SmartCardReaderViewModel> newReaders)
        {
            foreach (var reader in Readers)
            {
                reader.PropertyChanged -= Reader_PropertyChanged;
            }

            Readers.Clear();
            foreach (var reader in newReaders)
            {
                reader.PropertyChanged += Reader_PropertyChanged;
                Readers.Add(reader);
            }
        }

        private void Reader_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only check-box toggles count; other property changes on a reader are ignored.
            if (e.PropertyName == nameof(SmartCardReaderViewModel.IsChecked))
            {
                _valChanged = true;
                OnPropertyChanged(nameof(ValChanged));
            }
        }

        public string ProductVersion => _prodVersion;

        public bool IsRunningAsAdmin => _isRunningAsAdmin;

        public bool ValChanged => _valChanged;

        private bool _isLoggingEnabled;
        /// <summary>
        /// Pattern shared by the setting setters below: assigning the same value does nothing, and
        /// a real change sets the dirty flag and raises both the property's own event and
        /// ValChanged, so bindings on either refresh.
        /// </summary>
        public bool IsLoggingEnabled
        {
            get => _isLoggingEnabled;
            set
            {
                if (_isLoggingEnabled != value)
                {
                    _isLoggingEnabled = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(IsLoggingEnabled));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        /// <summary>
        /// Exposed as text for an input box. Input that is not an integer is dropped without
        /// notice, and the getter keeps returning the last valid number: typing "1a" after 30
        /// leaves "30". Zero and negative numbers are accepted here and filtered only in
        /// applyChanges.
        /// </summary>
        public string DeleteLogsAfterXDays
        { 
            get => _deleteLogsAfterXDays.ToString();
            set
            {
                if (int.TryParse(value, out int res) && _deleteLogsAfterXDays != res)
                {
                    _deleteLogsAfterXDays = res;
                    _valChanged = true;
                    OnPropertyChanged(nameof(DeleteLogsAfterXDays));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        public bool UseAllReaders
        {
            get => _useAllReaders;
            set
            {
                if (_useAllReaders != value)
                {
                    _useAllReaders = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(UseAllReaders));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        /// <summary>
        /// Neither reader-mode setter changes the other flag; applyChanges decides by UseAllReaders
        /// alone.
        /// </summary>
        public bool UseSelectedReaders
        {
            get => _useSelectedReaders;
            set
            {
                if (_useSelectedReaders != value)
                {
                    _useSelectedReaders = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(UseSelectedReaders));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        public bool ShowInForeground
        {
            get => _showInForeground;
            set
            {
                if (_showInForeground != value)
                {
                    _showInForeground = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(ShowInForeground));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        public bool RemoveOnRefresh
        {
            get => _removeOnRefresh;
            set
            {
                if (_removeOnRefresh != value)
                {
                    _removeOnRefresh = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(RemoveOnRefresh));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        public bool NoProxy
        {
            get => _noProxy;
            set
            {
                if (_noProxy != value)
                {
                    _noProxy = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(NoProxy));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        public bool UseWindowsProxy
        {
            get => _useWindowsProxy;
            set
            {
                if (_useWindowsProxy != value)
                {
                    _useWindowsProxy = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(UseWindowsProxy));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        public bool UseDefaultCredentials
        {
            get => _useDefaultCredentials;
            set
            {
                if (_useDefaultCredentials != value)
                {
                    _useDefaultCredentials = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(UseDefaultCredentials));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        public string ProxyServer
        {
            get => _proxyServer;
            set
            {
                if (_proxyServer != value)
                {
                    _proxyServer = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(ProxyServer));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        /// <summary>
        /// Kept as text; applyChanges converts it, turning anything that is not an integer into -1.
        /// </summary>
        public string ProxyPort
        {
            get => _proxyPort;
            set
            {
                if (_proxyPort != value)
                {
                    _proxyPort = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(ProxyPort));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        public string ProxyUsername
        {
            get => _proxyUsername;
            set
            {
                if (_proxyUsername != value)
                {
                    _proxyUsername = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(ProxyUsername));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        public string ProxyPassword
        {
            get => _proxyPassword;
            set
            {
                if (_proxyPassword != value)
                {
                    _proxyPassword = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(ProxyPassword));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        /// <summary>
        /// Unlike the settings, changing this does not set ValChanged, so it has no effect on
        /// whether there is something to apply.
        /// </summary>
        public string DiagnosisData
        {
            get => _diagnosisData;
            set
            {
                if (_diagnosisData != value)
                {
                    _diagnosisData = value;
                    OnPropertyChanged(nameof(DiagnosisData));
                }
            }
        }

        /// <summary>
        /// Effective user id from the C library; RunningAsAdmin calls it only on Linux, where 0
        /// means root.
        /// </summary>
        [DllImport("libc", EntryPoint = "geteuid")]
        private static extern uint geteuid();

        private bool _isMinidriverLoggingEnabled;
        public bool IsMinidriverLoggingEnabled
        {
            get => _isMinidriverLoggingEnabled;
            set
            {
                if (_isMinidriverLoggingEnabled != value)
                {
                    _isMinidriverLoggingEnabled = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(IsMinidriverLoggingEnabled));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        public string LogDir
        {
            get => _logDir;
            set
            {
                if (_logDir != value)
                {
                    _logDir = value;
                    _valChanged = true;
                    OnPropertyChanged(nameof(LogDir));
                    OnPropertyChanged(nameof(ValChanged));
                }
            }
        }

        /// <summary>
        /// Filled only on Windows in getLogDir and empty elsewhere; InformationText is rebuilt on
        /// every read.
        /// </summary>
        public string MinidriverLogDir => _minidriverLogDir;
        public string InformationText => getInfoText();
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// On Windows, any exception ends the block silently, so values not yet read keep their
        /// defaults. On Linux both the flag and the path come from the config file. Both branches
        /// assign through the public setters.
        /// </summary>
        private void getLogDir()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // on Windows: collect info from registry
                try
                {
                    IsLoggingEnabled = RegistryHelper.IsLoggingEnabled(out var logdir);
                    LogDir = logdir;
                    _minidriverLogDir = LogDirectories.getMinidriverLogDir();
                    IsMinidriverLoggingEnabled = RegistryHelper.IsMinidriverLoggingEnabled();
                }
                catch
                {
                    // ignore
                }
            }
            else
            {
                // on Linux: collect info from config file
                var configFile = new ConfigFile();
                IsLoggingEnabled = configFile.isLoggingEnabled;
                LogDir = configFile.logpath;
            }
        }

        private string getProdVersion()
        {
            string prodVersion = "";

            try
            {
                // The null-forgiving operators turn a missing entry assembly or attribute into an
                // exception; it is logged and the version stays empty.
                prodVersion = Assembly.GetEntryAssembly()!.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("Exception loading version info", e);
            }

            return prodVersion;
        }

        private string getInfoText()
        {
            StringBuilder sb = new();
            sb.AppendLine($"{Resources.MainTitle}:\t{ProductVersion}");
            sb.AppendLine($"SolviDor PKCS#11:\t{_p11Version}");
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    // not possible on Linux - dont know the minidriver version
                    RegistryHelper.GetRegStringValue(
                        "HKLM",
                        "SOFTWARE\\Microsoft\\Cryptography\\Calais\\SmartCards\\SolviDor ACOSID v4.1",
                        "80000001",
                        out var minidriverDllName);
                    var versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, minidriverDllName));
                    sb.AppendLine($"SolviDor {Resources.Minidriver}:\t{versionInfo.FileVersion}");
                }
                catch (Exception e)
                {
                    MetaLogging.Instance().LogError("Exception loading minidriver version info", e);
                }
            }
            sb.AppendLine();
            var year = DateTime.Now.Year;

            sb.AppendLine($@"Copyright © SolviDor GmbH, 2003-{year}");
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine(Resources.ContainsOpenSSL);
            sb.AppendLine();
            sb.AppendLine(
            $"Copyright OpenSSL {year}\r\n" +
            "   Contents licensed under the terms of the OpenSSL license\r\n" +
            "   See https://www.openssl.org/source/license.html for details");

            return sb.ToString();
        }

        private bool RunningAsAdmin()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using var identity = WindowsIdentity.GetCurrent();
                    var principal = new WindowsPrincipal(identity);
                    // Checks the current process token; under UAC an administrator account that is
                    // not elevated does not hold the Administrator role.
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch
                {
                    // ignore
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                try
                {
                    uint uid = geteuid();
                    return uid == 0;
                }
                catch
                {
                    // ignore
                }
            }

            // Other platforms and any failure count as not elevated.
            return false;
        }

        /// <summary>
        /// On Windows the logging flag and directory are written first, which needs no admin
        /// rights; everything else is written only when elevated. A run that is not elevated still
        /// clears ValChanged after the logging write. An exception anywhere leaves ValChanged set,
        /// so the changes stay pending. On Linux only the log path is written.
        /// </summary>
        public void applyChanges()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    // first heap functions that do not need admin rights 
                    RegistryHelper.SetLoggingEnabled(IsLoggingEnabled, LogDir);

                    // now heap functions that require admin rights
                    if (IsRunningAsAdmin)
                    {
                        RegistryHelper.SetMinidriverLoggingEnabled(IsMinidriverLoggingEnabled);
                        RegistryHelper.SetASignClientBoolRegVal("CleanCertsOnRefresh", RemoveOnRefresh);
                        RegistryHelper.SetASignClientBoolRegVal("MakeDialogsStayOnTop", ShowInForeground);
                        // A retention of zero or less is not stored; the box is reset to the
                        // registry value, or to the -1 fallback when none exists.
                        if (_deleteLogsAfterXDays > 0)
                        {
                            RegistryHelper.SetASignClientIntRegVal("DeleteLogfilesAfterXDays", _deleteLogsAfterXDays);
                        }
                        else
                        {
                            // do not write invalid values
                            DeleteLogsAfterXDays = RegistryHelper.GetIntRegVal("DeleteLogfilesAfterXDays", -1).ToString();
                            OnPropertyChanged(nameof(DeleteLogsAfterXDays));
                        }
                        // With all readers chosen the check boxes are ignored; otherwise the
                        // checked names are stored in list order.
                        if (UseAllReaders)
                        {
                            RegistryHelper.SetUseAllReaders();
                        }
                        else
                        {
                            RegistryHelper.SetUseSelectedReaders(SelectedReaderNames.ToList());
                        }
                        RegistryHelper.SetNoProxy(NoProxy);
                        RegistryHelper.SetUseWindowsProxy(UseWindowsProxy);
                        if (UseWindowsProxy)
                        {
                            RegistryHelper.SetUseDefaultCredentials(UseDefaultCredentials);
                        }
                        else // manual proxy config
                        {
                            // avoid using both manual and default proxy - win client doesn't do it either
                            RegistryHelper.SetUseWindowsProxy(false);
                            // A port that is not an integer, including an empty box, is passed as
                            // -1.
                            if (!int.TryParse(ProxyPort, out int portInt))
                            {
                                portInt = -1;
                            }
                            RegistryHelper.SetManualProxy(ProxyServer, portInt, ProxyUsername, ProxyPassword);
                        }                        
                        // After the registry writes, the program tracked by BkuInterfaceChecker is
                        // stopped if it is running and then started, whether or not it was running
                        // before.
                        var proc = new BkuInterfaceChecker();
                        if (proc.IsProcessRunning())
                        {
                            proc.StopProgram();
                        }
                        proc.StartProgram();
                    }
                    _valChanged = false;
                    OnPropertyChanged(nameof(ValChanged));
                }
                catch (Exception e)
                {
                    MetaLogging.Instance().LogError("Unable to update logging settings", e);
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                new ConfigFile().updateLogpath(LogDir);
                _valChanged = false;
                OnPropertyChanged(nameof(ValChanged));
            }
        }

        // File-independent restart
        public void Restart(bool restartAsAdmin = false)
        {
            // First: try entry assembly (works for dotnet app.dll)
            var entry = Assembly.GetEntryAssembly();
            // The entry assembly location is tried first; it is empty in single-file bundles, so
            // the registry install path plus a fixed executable name is the fallback. If both
            // fail, the method logs and returns without exiting.
            string path = "";

            if (entry != null)
            {
                path = entry.Location;
                MetaLogging.Instance().LogDebug("GetEntryAssembly.Location: " + path);
            }

            if (string.IsNullOrEmpty(path))
            {
                // Avalonia case → use registry
                string? installPath = RegistryHelper.GetInstallPath();
                MetaLogging.Instance().LogDebug("RegistryHelper.GetInstallPath(): " + installPath);

                if (!string.IsNullOrWhiteSpace(installPath))
                {
                    path = Path.Combine(installPath, "ASignCards.exe");
                }
            }

            if (string.IsNullOrEmpty(path))
            {
                MetaLogging.Instance().LogError("Cannot restart: path to executable not found");
                return;
            }

            // Replace .dll → .exe if needed
            string exeToStart;

            // When the app was started through the dotnet host, the location is the .dll; the .exe
            // with the same base name beside it is launched instead and must exist.
            if (Path.GetExtension(path).Equals(".dll", StringComparison.OrdinalIgnoreCase))
            {
                exeToStart = Path.ChangeExtension(path, ".exe");

                if (!File.Exists(exeToStart))
                {
                    MetaLogging.Instance().LogError("Executable not found: " + exeToStart);
                    return;
                }
            }
            else
            {
                exeToStart = path;
            }

            // UseShellExecute must be true for the "runas" verb to request elevation.
            var start = new ProcessStartInfo
            {
                FileName = exeToStart,
                UseShellExecute = true
            };

            if (restartAsAdmin)
            {
                start.Verb = "runas";
            }

            try
            {
                // The current process exits right after a successful start, so settings not yet
                // applied are lost. If the elevation prompt is declined or the file cannot start,
                // the Win32Exception is logged and the app keeps running.
                Process.Start(start);
                Environment.Exit(0);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                MetaLogging.Instance().LogError("Restart as admin failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing outside Windows.
        /// </summary>
        public void RestartAsAdmin()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Restart(restartAsAdmin: true);
            }
        }
    }
}

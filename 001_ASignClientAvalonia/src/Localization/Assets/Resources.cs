/*
 * Holds the user interface texts as fixed English strings. Each property returns the same literal
 * on every read, so neither the culture nor a resource file changes what the XAML shows.
 */
namespace ASignClientAvalonia.Localization.Assets
{
    /// <summary>
    /// The program's texts (read by the XAML with x:Static).
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// The getters are expression-bodied with constant values, so nothing here can change a
        /// text at run time; a new text needs only a new property read from the XAML.
        /// </summary>
        public static string Apply => "Apply";
        public static string BkuInterface => "BKU interface";
        public static string BkuInterfaceStarted => "BKU interface started";
        public static string BkuServiceStarted => "BKU service started";
        public static string CardReaders => "Card readers";
        public static string Close => "Close";
        /// <summary>
        /// An attribution notice shown word for word, a full sentence rather than a short label.
        /// </summary>
        public static string ContainsOpenSSL => "This product includes software developed by the OpenSSL Project for use in the OpenSSL Toolkit.";
        public static string DateOfBirth => "Date of birth";
        /// <summary>
        /// The x is part of the label text; no number is filled in here.
        /// </summary>
        public static string DeleteLogsAfterXDays => "Delete log files after x days";
        public static string Diagnostics => "Diagnostics";
        public static string EnableLogging => "Enable logging";
        public static string GivenName => "Given name";
        public static string LogDir => "Log directory";
        public static string LogRetention => "Log retention";
        public static string MainTitle => "a.sign Client Card Management";
        public static string ManualProxySettings => "Manual proxy settings";
        public static string MicrosoftCryptoServicesStarted => "Microsoft crypto services started";
        public static string Minidriver => "Minidriver";
        public static string NoProxy => "No proxy";
        public static string Open => "Open";
        public static string RefreshReaders => "Refresh readers";
        public static string RemoveOnRefresh => "Remove certificates on refresh";
        public static string Restart => "Restart";
        public static string RestartAsAdmin => "Restart as administrator";
        public static string RestartServices => "Restart services";
        public static string Select => "Select";
        public static string SelectDiagnosticsZipFile => "Select the diagnostics ZIP file";
        /// <summary>
        /// Paired outcome messages for the diagnosis: this one for failure and the next one for a
        /// ZIP that was created.
        /// </summary>
        public static string SendDiagnosisErrMsg => "The diagnosis could not be run.";
        public static string SendDiagnosisMsg => "The diagnostics ZIP file was created. Please send it to the support.";
        public static string ShowInForeground => "Show dialogs in the foreground";
        public static string StartDiagnosis => "Start diagnosis";
        public static string Surname => "Surname";
        public static string ToolsAndSettings => "Tools and settings";
        public static string UseAllReaders => "Use all card readers";
        public static string UseBkuInterface => "Use BKU interface";
        public static string UseSelectedReaders => "Use selected card readers";
        public static string UseWindowsProxySettings => "Use Windows proxy settings";
        public static string Username => "Username";
        public static string ZipDiagnostics => "Save diagnostics as ZIP";
    }
}

/*
 * Command-line entry point that turns flags into booleans and then runs the chosen actions. Any
 * unknown flag, -h, or an empty argument list prints usage and exits before logging is set up.
 * Otherwise file logging starts, then certificate removal, minidriver install and minidriver
 * uninstall run in that fixed order, whatever order the flags were given in.
 */
using LibInstallHelper;
using System;

namespace InstallHelper
{
    class Program
    {
        static void Main(string[] args)
        {
            bool help = false;
            bool doInstallMinidriver = false;
            bool doUninstallMinidriver = false;
            bool doRemoveCerts = false;

            foreach (string arg in args)
            {
                // Lowercasing makes matching case-insensitive, so the mixed-case spellings in the
                // usage text, such as --InstallMiniDriver, hit the lowercase cases; a repeated
                // flag just sets the same boolean again.
                switch (arg.ToLower())
                {
                    case "-h":
                    case "--help":
                        help = true;
                        break;

                    case "-r":
                    case "--removeentries":
                        doRemoveCerts = true;
                        break;

                    case "-i":
                    case "--installminidriver":
                        doInstallMinidriver = true;
                        break;

                    case "-u":
                    case "--uninstallminidriver":
                        doUninstallMinidriver = true;
                        break;

                    // The loop still finishes, so every bad argument is reported, but setting help
                    // means no action runs at all, even when valid flags were also given.
                    default:
                        Console.WriteLine("Unknown option: " + arg);
                        help = true;
                        break;
                }
            }

            if (help || args.Length == 0)
            {
                ShowUsage();
                return;
            }

            InitLogging();

            if (doRemoveCerts)
            {
                RemoveCerts.DoRemoveCerts();
            }

            if (doInstallMinidriver)
            {
                var minidriverInstaller = new MinidriverInstaller();
                minidriverInstaller.InstallMinidriver();
            }

            // With both -i and -u, install runs first and uninstall second, each through its own
            // installer instance.
            if (doUninstallMinidriver)
            {
                var minidriverInstaller = new MinidriverInstaller();
                minidriverInstaller.UninstallMinidriver();
            }
        }

        static void ShowUsage()
        {
            Console.WriteLine("Usage: InstallHelper [-h] [-r] [-i] [-u]");
            Console.WriteLine("  -h,--help                    Show help menu");
            Console.WriteLine("  -i,--InstallMiniDriver       Installs MiniDriver to avoid delete-on-restart");
            Console.WriteLine("  -u,--UninstallMiniDriver     Uninstalls MiniDriver with delete-on-restart");
            Console.WriteLine("  -r,--RemoveEntries           Remove all smartcard-certificate entries from MS Certstore");
        }

        static void InitLogging()
        {
            // Logs at DEBUG level under the path returned by GetInstallPath; this runs before any
            // action, so messages the actions log go to that file.
            SolviDor.Logging.MetaLogging.Instance().InitFileLogging("DEBUG", "InstallHelper", LibInstallHelper.ASignClientInstaller.GetInstallPath(), false);
        }
    }
}

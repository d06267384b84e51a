using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;
// Theme

namespace RenvoDex
{
    public class ThemeUtil
    {
        // Function to check if Windows is set to dark mode
        public static bool IsWindowsInDarkMode()
        {
            // GetValue returns null when the key or value is missing. That case, and any non-DWORD
            // value, is treated as light mode.
            object appsUseLightTheme = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme",
                null);

            if (appsUseLightTheme is int value)
            {
                // 0 = dark mode, 1 = light mode
                return value == 0;
            }

            return false; // default: light mode
        }

        // Apply theme to all controls on the form
        public static void ApplyTheme(Form form, bool darkMode)
        {
            // Dark mode uses a fixed RGB(32, 32, 32), while light mode follows the system colors.
            Color backColor = darkMode ? Color.FromArgb(32, 32, 32) : SystemColors.Control;
            Color foreColor = darkMode ? Color.White : SystemColors.ControlText;

            form.BackColor = backColor;
            form.ForeColor = foreColor;

            // Only controls present at call time are themed, recursively. Controls added later
            // keep their own colors.
            foreach (Control ctrl in form.Controls)
            {
                ApplyControlTheme(ctrl, backColor, foreColor);
            }
        }

        // Recursive theme application
        private static void ApplyControlTheme(Control ctrl, Color back, Color fore)
        {
            ctrl.BackColor = back;
            ctrl.ForeColor = fore;

            foreach (Control child in ctrl.Controls)
            {
                ApplyControlTheme(child, back, fore);
            }
        }
    }
}

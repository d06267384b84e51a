using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace RenvoDex;

/// <summary>
/// The UI thread of RenvoDex: no main window, the dialogs of the BKU commands open on it
/// </summary>
public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Shows a dialog, modal to owner if there is one, and completes when it is closed
    /// </summary>
    public static Task ShowDialog(Window dlg, Window? owner)
    {
        if (owner != null && owner.IsVisible)
        {
            return dlg.ShowDialog(owner);
        }
        var closed = new TaskCompletionSource();
        dlg.Closed += (s, e) => closed.TrySetResult();
        dlg.Show();
        return closed.Task;
    }
}

/*
 * Starts the Avalonia application. It loads the XAML, and on a classic desktop lifetime it opens a
 * MainWindow bound to a new MainViewModel before the base finishes framework setup.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ASignClientAvalonia.ViewModels;
using ASignClientAvalonia.Views;

namespace ASignClientAvalonia;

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
            desktop.MainWindow = new MainWindow(new MainViewModel());
        }

        base.OnFrameworkInitializationCompleted();
    }
}

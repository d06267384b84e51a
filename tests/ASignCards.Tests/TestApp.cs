/*
 * Sets up the headless Avalonia app with ReactiveUI for AvaloniaFact tests and runs tests one at a
 * time, since they share the fixed config file.
 */
using ASignClientAvalonia;
using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;

[assembly: AvaloniaTestApplication(typeof(ASignCards.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASignCards.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI();
}

using Avalonia;
using Avalonia.Headless;
using PelvaVio.V3.Desktop;

[assembly: AvaloniaTestApplication(typeof(PelvaVio.V3.Tests.Desktop.TestApp))]

namespace PelvaVio.V3.Tests.Desktop;

/// <summary>Runs [AvaloniaFact] tests on a headless Avalonia with the app's own resources and templates.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/*
 * Loads the app's XAML, then, under a classic desktop lifetime, builds the main window around one
 * view model.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace PelvaVio.V3.Desktop;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime, no window or view model is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new ViewModels.MainWindowViewModel();
            desktop.MainWindow = new Views.MainWindow { DataContext = vm };
            // Disposes the view model when shutdown is requested.
            desktop.ShutdownRequested += (_, _) => vm.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }
}

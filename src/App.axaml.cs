/*
 * Starts the Avalonia app: it loads the application's XAML and, under a classic desktop lifetime,
 * removes the data-annotation validator, builds the main window around a new MainWindowViewModel
 * and, on Windows only, attaches a PlatformThemeWatcher to that window.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Markup.Xaml;
using FontExtractor.ViewModels;

namespace FontExtractor;

public partial class App : Application
{
    /// <summary>
    /// Kept in a field so the watcher attached to the main window stays referenced for the app's
    /// lifetime; it stays null on other platforms.
    /// </summary>
    private PlatformThemeWatcher? _watcher;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DisableAvaloniaDataAnnotationValidation();
            var main = new MainWindow { DataContext = new MainWindowViewModel() };
            desktop.MainWindow = main;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _watcher = new PlatformThemeWatcher();
                _watcher.Attach(main);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
        var plugins = BindingPlugins.DataValidators;
        // Walks backwards so RemoveAt never shifts an entry that has not been checked yet.
        for (int i = plugins.Count - 1; i >= 0; i--)
        {
            if (plugins[i] is DataAnnotationsValidationPlugin)
                plugins.RemoveAt(i);
        }
    }
}

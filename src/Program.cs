/*
 * Starts the Avalonia desktop app from the App class, with the platform backend chosen at startup
 * and trace logging of warnings and above.
 */
using Avalonia;
using Avalonia.Logging;
using System;

namespace FontExtractor;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
        => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace(LogEventLevel.Warning);
}

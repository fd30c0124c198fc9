using Avalonia;
using Avalonia.Logging;
using System;

namespace FontExtractor;

/// <summary>
/// Entry point for the desktop app.
/// </summary>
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

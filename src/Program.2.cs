using Avalonia;

namespace FontExtractor;

internal static class Program
{
    /// <summary>
    /// Avalonia desktop apps on Windows expect a single-threaded apartment UI thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    private static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}

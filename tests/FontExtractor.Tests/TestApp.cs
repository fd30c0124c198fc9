using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Reflection;
using FontExtractor.Localization;
using FontExtractor.ViewModels;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(FontExtractor.Tests.TestApp))]
// Loc and the application's theme are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FontExtractor.Tests;

/// <summary>The real App on the headless platform, drawing with Skia on the system's fonts.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .With<IStorageProviderFactory>(new SaveDialogFactory())
            .AfterPlatformServicesSetup(_ => BindPlatformSettings());

    private static PlatformThemeVariant _platformVariant;
    private static EventHandler<PlatformColorValues>? _colorValuesChanged;

    /// <summary>Changes the platform's light/dark setting, as the system would.</summary>
    public static void SetPlatformVariant(PlatformThemeVariant variant)
    {
        _platformVariant = variant;
        _colorValuesChanged?.Invoke(null, new PlatformColorValues { ThemeVariant = variant });
    }

    /// <summary>
    /// Replaces the headless platform's settings with its own answering GetColorValues and
    /// ColorValuesChanged as the tests say. Avalonia keeps its service registry internal, so the
    /// binding goes through reflection.
    /// </summary>
    private static void BindPlatformSettings()
    {
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
        var binding = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IPlatformSettings)).Invoke(locator, null)!;
        binding.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(IPlatformSettings)).Invoke(binding, new object[] { PlatformSettings() });
    }

    private static IPlatformSettings PlatformSettings() => Answering.Create(new()
    {
        ["GetColorValues"] = _ => new PlatformColorValues { ThemeVariant = _platformVariant },
        ["add_ColorValuesChanged"] = args => _colorValuesChanged += (EventHandler<PlatformColorValues>)args[0]!,
        ["remove_ColorValuesChanged"] = args => _colorValuesChanged -= (EventHandler<PlatformColorValues>)args[0]!,
    }, (IPlatformSettings)Activator.CreateInstance(typeof(DefaultPlatformSettings))!);

    /// <summary>A shown main window made as App makes it, in Persian with the system theme.</summary>
    public static MainWindow NewWindow()
    {
        Loc.Current = Loc.Lang.Fa;
        Application.Current!.RequestedThemeVariant = null;
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Lets timers, background work and the jobs they post run until done() holds, for at most
    /// five seconds, and then runs the jobs still queued.
    /// </summary>
    public static async Task WaitUntil(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>How many save dialogs the test factory has opened.</summary>
    public static int DialogsOpened { get; private set; }

    /// <summary>What the next save dialog answers: a file at this path, or null for Cancel.</summary>
    public static string? SavePath { get; set; }

    private sealed class SaveDialogFactory : IStorageProviderFactory
    {
        public IStorageProvider CreateProvider(TopLevel topLevel) => Answering.Create<IStorageProvider>(new()
        {
            ["get_CanSave"] = _ => true,
            ["SaveFilePickerAsync"] = _ =>
            {
                DialogsOpened++;
                var path = SavePath;
                return Task.FromResult(path is null ? null : Answering.Create<IStorageFile>(new()
                {
                    ["get_Path"] = _ => new Uri(path),
                    ["OpenWriteAsync"] = _ => Task.FromResult<Stream>(File.Open(path, FileMode.OpenOrCreate)),
                }));
            },
        });
    }
}

/// <summary>
/// Answers an interface's calls by member name, handing the rest to a fallback if one is given.
/// Avalonia's storage and settings interfaces refuse implementation at compile time, so the
/// test's own are made at run time.
/// </summary>
public class Answering : DispatchProxy
{
    private Dictionary<string, Func<object?[], object?>> _answers = new();
    private object? _fallback;

    public static T Create<T>(Dictionary<string, Func<object?[], object?>> answers, T? fallback = null) where T : class
    {
        var proxy = Create<T, Answering>();
        ((Answering)(object)proxy)._answers = answers;
        ((Answering)(object)proxy)._fallback = fallback;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        _answers.TryGetValue(method!.Name, out var answer) ? answer(args ?? [])
        : _fallback != null ? method.Invoke(_fallback, args)
        : throw new NotSupportedException(method.Name);
}

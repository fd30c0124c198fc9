using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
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
            .With<IStorageProviderFactory>(new SaveDialogFactory());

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

    /// <summary>How many save dialogs the test factory has opened.</summary>
    public static int DialogsOpened { get; private set; }

    /// <summary>What the next save dialog answers: a file at this path, or null for Cancel.</summary>
    public static string? SavePath { get; set; }

    private sealed class SaveDialogFactory : IStorageProviderFactory
    {
        public IStorageProvider CreateProvider(TopLevel topLevel) => Answering.Create<IStorageProvider>(new()
        {
            ["get_CanSave"] = () => true,
            ["SaveFilePickerAsync"] = () =>
            {
                DialogsOpened++;
                var path = SavePath;
                return Task.FromResult(path is null ? null : Answering.Create<IStorageFile>(new()
                {
                    ["get_Path"] = () => new Uri(path),
                    ["OpenWriteAsync"] = () => Task.FromResult<Stream>(File.Open(path, FileMode.OpenOrCreate)),
                }));
            },
        });
    }
}

/// <summary>
/// Answers an interface's calls by member name. Avalonia's storage interfaces refuse
/// implementation at compile time, so the test dialog is made at run time.
/// </summary>
public class Answering : DispatchProxy
{
    private Dictionary<string, Func<object?>> _answers = new();

    public static T Create<T>(Dictionary<string, Func<object?>> answers) where T : class
    {
        var proxy = Create<T, Answering>();
        ((Answering)(object)proxy)._answers = answers;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        _answers.TryGetValue(method!.Name, out var answer) ? answer() : throw new NotSupportedException(method.Name);
}

/*
 * Drives the main window's Extract button on the headless platform and checks what the export
 * writes and reports. Each test builds a fresh window, picks a character range, and sets through
 * TestApp.SavePath what the fake save dialog answers. It then awaits Extract, which queues the
 * click and polls until the view model is no longer Busy. Checks cover the file header and one
 * glyph record, the status after success, a cancelled dialog, a missing selection or font, and an
 * unwritable path.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using FontExtractor.Localization;
using Xunit;

namespace FontExtractor.Tests;

public class ExtractTests
{
    /// <summary>
    /// Presses Extract from a dispatcher job, as input arrives, and waits until the export and
    /// every job it queued have run.
    /// </summary>
    private static async Task Extract(MainWindow window)
    {
        var button = window.FindControl<Button>("ExtractButton")!;
        Dispatcher.UIThread.Post(() => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
        // Running the posted click now starts the export before polling. Otherwise WaitUntil could
        // see Busy still false, return at once, and leave the export unfinished.
        Dispatcher.UIThread.RunJobs();
        await TestApp.WaitUntil(() => !window.ViewModelForTest.Busy);
    }

    [AvaloniaFact]
    public async Task Extract_writes_the_font_file_and_ends_on_the_saved_summary()
    {
        var window = TestApp.NewWindow();
        var vm = window.ViewModelForTest;
        window.ApplyRangeForTest('A', 'Z');
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out.font");
        TestApp.SavePath = path;

        await Extract(window);

        byte[] bytes = File.ReadAllBytes(path);
        Assert.Equal("\u0008FONTV0_2", Encoding.ASCII.GetString(bytes, 0, 9));
        // Magic (9 bytes), a bool, source width and height come before the glyph count.
        Assert.Equal(26, BitConverter.ToInt32(bytes, 18));
        // The ninth record, for 'I', starts after the 24-byte header and eight 50-byte records;
        // its X1 and X2 lie 18 and 34 bytes in, and span the glyph's ink.
        vm.CurrentTypeface!.TryGetGlyph('I', out ushort glyph);
        var run = new GlyphRun(vm.CurrentTypeface, vm.Size, "I".AsMemory(), new[] { glyph }, default(Point));
        // 'I' has index 8 in A–Z, so its record starts at 24 + 8 × 50 = 424.
        int record = 24 + 8 * 50;
        // The width X2 − X1 is compared to the ink width to six decimal places.
        Assert.Equal(run.InkBounds.Width, BitConverter.ToDouble(bytes, record + 34) - BitConverter.ToDouble(bytes, record + 18), 6);
        Assert.Equal("Success", vm.StatusKind);
        Assert.StartsWith(Loc.F("Saved", path) + " · ", vm.StatusText);
        Assert.Equal(0, window.FindControl<ProgressBar>("ExportProgress")!.Value);
    }

    [AvaloniaFact]
    public async Task Extract_with_a_cancelled_dialog_says_so()
    {
        var window = TestApp.NewWindow();
        window.ApplyRangeForTest('A', 'Z');
        TestApp.SavePath = null;

        await Extract(window);

        Assert.Equal(Loc.L("Cancelled"), window.ViewModelForTest.StatusText);
    }

    [AvaloniaFact]
    public async Task Extract_without_a_selection_or_a_font_says_so_and_opens_no_dialog()
    {
        var window = TestApp.NewWindow();
        var vm = window.ViewModelForTest;
        // DialogsOpened is static and counts across tests, so the current value serves as the
        // baseline.
        int dialogs = TestApp.DialogsOpened;

        await Extract(window);
        Assert.Equal(Loc.L("NoChars"), vm.StatusText);

        vm.SelectedFamily = null;
        // The selection is still empty here, yet NoFont is expected, so the missing font is
        // reported before the missing characters.
        await Extract(window);
        Assert.Equal(Loc.L("NoFont"), vm.StatusText);
        Assert.Equal(dialogs, TestApp.DialogsOpened);
    }

    [AvaloniaFact]
    public async Task Extract_that_cannot_write_the_file_reports_the_error()
    {
        var window = TestApp.NewWindow();
        window.ApplyRangeForTest('A', 'Z');
        // The folder name is unique and never created, so File.Open in the fake file's
        // OpenWriteAsync throws.
        TestApp.SavePath = Path.Combine(Path.GetTempPath(), "no-such-folder-" + Guid.NewGuid(), "out.font");

        await Extract(window);

        Assert.Equal("Error", window.ViewModelForTest.StatusKind);
        // The Error message formatted with empty detail serves as the prefix, whatever exception
        // text follows it.
        Assert.StartsWith(Loc.F("Error", ""), window.ViewModelForTest.StatusText);
    }
}

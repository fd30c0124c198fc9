/*
 * Checks that the text preview's font size follows the view model's Size but never goes below 10,
 * so a Size of 6 still renders at 10.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace FontExtractor.Tests;

public class PreviewTests
{
    [AvaloniaFact]
    public void Text_preview_follows_the_size_never_below_10()
    {
        var window = TestApp.NewWindow();
        var preview = window.FindControl<TextBlock>("PreviewText")!;

        window.ViewModelForTest.Size = 60;
        Assert.Equal(60, preview.FontSize);
        window.ViewModelForTest.Size = 6;
        Assert.Equal(10, preview.FontSize);
    }
}

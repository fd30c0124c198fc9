/*
 * Exercises the language and theme toggles of the main window and the watcher that copies the
 * platform's light or dark setting onto the window. The language test starts from the Persian
 * default and checks that text already on screen, including a status set by an earlier action, is
 * redrawn in the new language. The theme tests step through a three-state cycle and check both the
 * requested variant and the button label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using FontExtractor.Localization;
using Xunit;

namespace FontExtractor.Tests;

public class LanguageThemeTests
{
    [AvaloniaFact]
    public void The_language_button_switches_labels_direction_digits_and_status_and_back()
    {
        var window = TestApp.NewWindow();
        var vm = window.ViewModelForTest;
        var fontLabel = window.FindControl<TextBlock>("FontLabel")!;
        var pageLabel = window.FindControl<TextBlock>("PageLabelText")!;
        // A backwards range (0x5A before 0x41) sets the invalid-range status, so the status line
        // has text to translate.
        window.ApplyRangeForTest(0x5A, 0x41);

        window.ToggleLanguageForTest();
        Assert.Equal(FlowDirection.LeftToRight, window.FlowDirection);
        Assert.Equal("Font", fontLabel.Text);
        // English page labels use ASCII digits, whereas the Persian label below converts the count
        // with ToPersianDigits.
        Assert.Equal($"Page 1 of {vm.PageCount}", pageLabel.Text);
        Assert.Equal("Invalid code range", vm.StatusText);
        Assert.StartsWith("Aa Bb", window.FindControl<TextBlock>("PreviewText")!.Text);

        window.ToggleLanguageForTest();
        Assert.Equal(FlowDirection.RightToLeft, window.FlowDirection);
        Assert.Equal("قلم", fontLabel.Text);
        Assert.Equal("صفحهٔ ۱ از " + Loc.ToPersianDigits(vm.PageCount.ToString()), pageLabel.Text);
        Assert.Equal("بازهٔ کد نامعتبر است", vm.StatusText);
    }

    [AvaloniaFact]
    public void The_theme_button_cycles_system_light_dark_and_its_label_follows()
    {
        var window = TestApp.NewWindow();
        var app = Application.Current!;
        var button = window.FindControl<Button>("ThemeButton")!;
        // Starting from the system theme, each press moves to the next entry: Light, Dark, then
        // null, which means following the system again.
        var expected = new (ThemeVariant?, string)[]
            { (ThemeVariant.Light, "LightTheme"), (ThemeVariant.Dark, "DarkTheme"), (null, "SystemTheme") };

        foreach (var (variant, key) in expected)
        {
            window.ToggleThemeForTest();
            Assert.Equal(variant, app.RequestedThemeVariant);
            Assert.Equal(Loc.F("ThemeLabel", Loc.L(key)), button.Content);
        }
    }

    [AvaloniaFact]
    public void The_watcher_follows_the_platform_only_while_the_theme_is_system()
    {
        var window = TestApp.NewWindow();
        // Attach hooks the watcher to this window; the finally block sets the platform back to
        // Light so later tests start from the same platform state.
        new PlatformThemeWatcher().Attach(window);
        try
        {
            TestApp.SetPlatformVariant(PlatformThemeVariant.Dark);
            // While the theme is system, the watcher writes the platform variant into the window's
            // RequestedThemeVariant.
            Assert.Equal(ThemeVariant.Dark, window.RequestedThemeVariant);

            // One toggle selects Light at application level; the platform changes after it must
            // leave the window's requested variant null, and the actual variant comes from the
            // app.
            window.ToggleThemeForTest();
            TestApp.SetPlatformVariant(PlatformThemeVariant.Light);
            TestApp.SetPlatformVariant(PlatformThemeVariant.Dark);
            Assert.Null(window.RequestedThemeVariant);
            Assert.Equal(ThemeVariant.Light, window.ActualThemeVariant);

            window.ToggleThemeForTest();
            // The toggles go to Dark and then back to system, and the window shows Dark, which is
            // both the app's last choice and the platform's current value.
            window.ToggleThemeForTest();
            Assert.Equal(ThemeVariant.Dark, window.ActualThemeVariant);
        }
        finally
        {
            TestApp.SetPlatformVariant(PlatformThemeVariant.Light);
        }
    }
}

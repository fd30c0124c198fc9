using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Styling;

namespace FontExtractor;

/// <summary>
/// Keeps a window in step with the system's light/dark setting while the theme button is on
/// System. A Light or Dark choice on the button sets the application's variant, and then wins.
/// </summary>
public sealed class PlatformThemeWatcher
{
    private Window? _window;
    private IPlatformSettings? _settings;

    public void Attach(Window window)
    {
        _window = window;
        _settings = window.PlatformSettings;
        if (_settings != null)
            _settings.ColorValuesChanged += (_, values) => Apply(values);
        // Re-applied whenever the application's variant moves, so a press of the theme button is
        // never overridden by a variant set here earlier.
        if (Application.Current is { } app)
            app.ActualThemeVariantChanged += (_, _) => Apply(_settings?.GetColorValues());
        Apply(_settings?.GetColorValues());
    }

    private void Apply(PlatformColorValues? values)
    {
        if (_window is null) return;
        // A null application variant means "follow the system"; anything else is the button's
        // choice, which the window then inherits.
        if (Application.Current?.RequestedThemeVariant is null && values != null)
            _window.RequestedThemeVariant = values.ThemeVariant == PlatformThemeVariant.Dark
                ? ThemeVariant.Dark
                : ThemeVariant.Light;
        else
            _window.RequestedThemeVariant = null;
    }
}

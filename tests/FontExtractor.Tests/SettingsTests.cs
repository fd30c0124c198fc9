/*
 * Checks that out-of-range export settings are clamped on assignment: Size to at most 255, Spread
 * to at least 4, and Ratio to at least 1.
 */
using Avalonia.Headless.XUnit;
using Xunit;

namespace FontExtractor.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public void Out_of_range_export_settings_are_clamped()
    {
        var vm = TestApp.NewWindow().ViewModelForTest;

        vm.Size = 1000;
        vm.Spread = 1;
        vm.Ratio = 0;

        Assert.Equal((255, 4, 1), (vm.Size, vm.Spread, vm.Ratio));
    }
}

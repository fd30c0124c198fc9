/*
 * Checks a fresh window: fonts listed, one chosen, the grid filled, right-to-left layout, and a
 * ready status that matches both the Loc lookup and the literal Persian text, which shows Persian
 * is the starting language.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using FontExtractor.Localization;
using Xunit;

namespace FontExtractor.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Start_opens_in_persian_with_a_font_selected_and_the_grid_filled()
    {
        var window = TestApp.NewWindow();
        var vm = window.ViewModelForTest;

        Assert.NotEmpty(vm.FontFamilies);
        Assert.NotNull(vm.SelectedFamily);
        Assert.NotEmpty(vm.Cells);
        Assert.Equal(FlowDirection.RightToLeft, window.FlowDirection);
        Assert.Equal(Loc.L("Ready"), vm.StatusText);
        Assert.Equal("آماده", vm.StatusText);
    }
}

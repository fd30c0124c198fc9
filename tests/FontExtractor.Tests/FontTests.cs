/*
 * Checks how the view model reacts when the face changes, either through another family in the
 * font combo box or through the bold and italic toggles. A new family means a full reload with the
 * selection cleared, while a style change reloads the face but keeps the selection. The tests rely
 * on DejaVu Serif being installed where they run.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using FontExtractor.Localization;
using FontExtractor.ViewModels;
using Xunit;

namespace FontExtractor.Tests;

public class FontTests
{
    [AvaloniaFact]
    public void Choosing_another_font_fills_the_grid_with_its_codes_and_drops_the_selection()
    {
        var window = TestApp.NewWindow();
        var vm = window.ViewModelForTest;
        window.ClickAllForTest();
        var before = vm.AllCodes.Count;

        // Setting SelectedItem on the combo box takes the same path as a user's choice.
        window.FindControl<ComboBox>("FontsCombo")!.SelectedItem = "DejaVu Serif";

        Assert.Empty(vm.SelectedCodes);
        Assert.NotEqual(before, vm.AllCodes.Count);
        // Only Basic Multilingual Plane codes are kept; codes above 0xFFFF are counted in
        // SkippedNonBmp, which the info line reports after the glyph count.
        Assert.All(vm.AllCodes, code => Assert.InRange(code, 0, 0xFFFF));
        Assert.Equal(vm.AllCodes.Take(MainWindowViewModel.PageSize), vm.Cells.Select(c => c.Code));
        Assert.All(vm.Cells, c => Assert.Equal("DejaVu Serif", c.FamilyName));
        Assert.True(vm.SkippedNonBmp > 0);
        Assert.Equal(Loc.F("GlyphsInFont", Loc.Num(vm.AllCodes.Count)) + " · " +
                     Loc.F("SkippedNonBmp", Loc.Num(vm.SkippedNonBmp)),
            window.FindControl<TextBlock>("FontInfoText")!.Text);
    }

    [AvaloniaFact]
    public void Bold_and_italic_reload_the_face_keep_the_selection_and_restyle_the_preview()
    {
        var window = TestApp.NewWindow();
        var vm = window.ViewModelForTest;
        // 'A' to 'Z' converts to 65 to 90, so 26 codes are selected and must survive each restyle.
        window.ApplyRangeForTest('A', 'Z');

        window.SetBoldForTest(true);
        Assert.Equal(FontWeight.Bold, vm.CurrentTypeface!.Weight);
        Assert.Equal(FontWeight.Bold, window.PreviewFontWeightForTest);
        Assert.Equal(26, vm.GetExportCodes().Count);

        window.FindControl<CheckBox>("ItalicCheck")!.IsChecked = true;
        // The typeface only has to leave Normal, but the preview TextBlock must be exactly Italic.
        Assert.NotEqual(FontStyle.Normal, vm.CurrentTypeface!.Style);
        Assert.Equal(FontStyle.Italic, window.FindControl<TextBlock>("PreviewText")!.FontStyle);
        Assert.Equal(26, vm.GetExportCodes().Count);
    }
}

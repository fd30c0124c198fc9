/*
 * Drives the character grid of a headless main window through its named controls and checks the
 * view model behind it: paging, bulk selection, and range entry. Each test builds a fresh window
 * with TestApp.NewWindow and reads state through ViewModelForTest, so no state carries between
 * tests. Buttons are pressed by raising their Click routed event directly, which runs the handlers
 * without pointer input. Expected label texts are built with the same Loc calls the app uses, so
 * the assertions don't depend on one particular translation.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using FontExtractor.Localization;
using FontExtractor.ViewModels;
using Xunit;

namespace FontExtractor.Tests;

public class CharMapTests
{
    /// <summary>
    /// Raises the click event on the named button itself; with the null-forgiving operator, a
    /// renamed control fails as a NullReferenceException rather than an assertion.
    /// </summary>
    private static void Click(MainWindow window, string button) =>
        window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Only fills both range boxes; nothing is applied until Enter is pressed or the apply button
    /// is clicked.
    /// </summary>
    private static void EnterRange(MainWindow window, string from, string to)
    {
        window.FindControl<TextBox>("FromInput")!.Text = from;
        window.FindControl<TextBox>("ToInput")!.Text = to;
    }

    [AvaloniaFact]
    public void Page_buttons_move_through_pages_and_stop_at_both_ends()
    {
        var window = TestApp.NewWindow();
        var vm = window.ViewModelForTest;
        // Index of the last page; requiring it above 1 means at least three pages, so next, last
        // and first each land on a different page.
        int last = vm.PageCount - 1;
        Assert.True(last > 1);

        // Previous on page 0 must keep the page at 0 rather than go negative.
        Click(window, "PrevPageButton");
        Assert.Equal(0, vm.CurrentPage);
        Click(window, "NextPageButton");
        // After one step the first cell holds the code at index PageSize of AllCodes, the start of
        // the second page.
        Assert.Equal(vm.AllCodes[MainWindowViewModel.PageSize], vm.Cells[0].Code);
        // The label is 1-based, so page index 1 reads as page 2.
        Assert.Equal(Loc.F("PageLabel", Loc.Num(2), Loc.Num(vm.PageCount)),
            window.FindControl<TextBlock>("PageLabelText")!.Text);
        Click(window, "LastPageButton");
        // Next on the last page stays put, and the last page holds only the remainder; for
        // example, if PageSize were 256 with 1000 codes, last is 3 and the page shows 1000 − 768 =
        // 232 cells.
        Click(window, "NextPageButton");
        Assert.Equal(last, vm.CurrentPage);
        Assert.Equal(vm.AllCodes.Count - last * MainWindowViewModel.PageSize, vm.Cells.Count);
        Click(window, "FirstPageButton");
        Assert.Equal(vm.AllCodes[0], vm.Cells[0].Code);

        // A font that maps nothing reads page 0 of 0.
        vm.SelectedFamily = null;
        Assert.Equal(Loc.F("PageLabel", Loc.Num(0), Loc.Num(0)), vm.PageLabel);
    }

    [AvaloniaFact]
    public void All_none_and_invert_act_on_every_code_of_the_face()
    {
        var window = TestApp.NewWindow();
        var vm = window.ViewModelForTest;

        // All selects every code of the face, not just the visible page, so the label shows the
        // full count as both selected and total.
        window.ClickAllForTest();
        Assert.Equal(vm.AllCodes.Count, vm.SelectedCodes.Count);
        Assert.Equal(Loc.F("SelectedCount", Loc.Num(vm.AllCodes.Count), Loc.Num(vm.AllCodes.Count)),
            window.FindControl<TextBlock>("SelectedCountText")!.Text);

        window.ClickNoneForTest();
        Assert.Empty(vm.SelectedCodes);
        Assert.All(vm.Cells, c => Assert.False(c.IsSelected));

        // Setting IsSelected on a cell must reach the view model's selection, so invert then
        // yields every code but the first, in AllCodes order.
        vm.Cells[0].IsSelected = true;
        window.ClickInvertForTest();
        Assert.Equal(vm.AllCodes.Skip(1), vm.GetExportCodes());
        Assert.False(vm.Cells[0].IsSelected);
    }

    /// <summary>
    /// The rows cover U+ and 0x prefixes (lowercase hex too), bare text with a hex letter read as
    /// hex, bare digits read as decimal, and decimal written in Persian and Arabic-Indic digits.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("U+0621", "U+064A", 0x621, 0x64A)]
    [InlineData("0x41", "0x5a", 0x41, 0x5A)]
    [InlineData("4A", "4F", 0x4A, 0x4F)]
    [InlineData("65", "90", 65, 90)]
    [InlineData("۶۵", "۹۰", 65, 90)]
    [InlineData("٦٥", "٩٠", 65, 90)]
    public void Enter_in_the_range_boxes_selects_the_range_and_shows_its_page(string from, string to, int first, int last)
    {
        var window = TestApp.NewWindow();
        var vm = window.ViewModelForTest;
        EnterRange(window, from, to);

        // Enter goes through the keyboard to the focused ToInput box, so this exercises the key
        // handling rather than calling the apply method.
        window.FindControl<TextBox>("ToInput")!.Focus();
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        // Only codes the face maps inside the range are expected, so unmapped codes in the range
        // are left out; expected[0] appearing among the cells means the grid moved to the range's
        // page.
        var expected = vm.AllCodes.Where(c => c >= first && c <= last).ToList();
        Assert.Equal(expected, vm.GetExportCodes());
        Assert.Contains(vm.Cells, c => c.Code == expected[0] && c.IsSelected);
        Assert.Equal(Loc.F("RangeApplied", expected.Count), window.FindControl<TextBlock>("RangeInfoText")!.Text);
    }

    /// <summary>
    /// The second row runs backwards, from 0x5A down to 0x41.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("U+XYZ", "U+0041")]
    [InlineData("U+005A", "U+0041")]
    public void A_range_that_does_not_parse_or_runs_backwards_is_invalid(string from, string to)
    {
        var window = TestApp.NewWindow();
        EnterRange(window, from, to);

        window.ClickApplyForTest();

        Assert.Empty(window.ViewModelForTest.SelectedCodes);
        Assert.Equal(Loc.L("InvalidRange"), window.ViewModelForTest.StatusText);
    }

    [AvaloniaFact]
    public void A_range_the_face_does_not_map_says_so()
    {
        var window = TestApp.NewWindow();
        var codes = window.ViewModelForTest.AllCodes;
        // Finds the first neighbouring pair of mapped codes more than two apart, so the range
        // strictly between them holds at least two unmapped codes; for example, mapped codes 126
        // and 160 give the range 127 to 159.
        int gap = Enumerable.Range(1, codes.Count - 1).First(i => codes[i] - codes[i - 1] > 2);
        window.ApplyRangeForTest(codes[gap - 1] + 1, codes[gap] - 1);

        Assert.Empty(window.ViewModelForTest.SelectedCodes);
        Assert.Equal(Loc.L("RangeEmpty"), window.ViewModelForTest.StatusText);
    }
}

/*
 * Simulates mouse input on the character grid to check drag painting and single-click toggling.
 * Points come from the real cell containers after layout, so the tests need the grid realised in
 * the headless window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Xunit;

namespace FontExtractor.Tests;

public class SelectionTests
{
    private static Point CellCentre(MainWindow window, int index)
    {
        // Takes the container generated for the cell index and maps its centre into window
        // coordinates, which the headless mouse methods expect.
        var cell = window.FindControl<ItemsControl>("CharMap")!.ContainerFromIndex(index)!;
        return cell.TranslatePoint(new Point(cell.Bounds.Width / 2, cell.Bounds.Height / 2), window)!.Value;
    }

    [AvaloniaFact]
    public void Dragging_over_cells_paints_the_inverse_of_the_first_and_a_click_toggles_one()
    {
        var window = TestApp.NewWindow();
        var vm = window.ViewModelForTest;

        window.MouseDown(CellCentre(window, 1), MouseButton.Left);
        for (int i = 2; i <= 4; i++)
            window.MouseMove(CellCentre(window, i));
        window.MouseUp(CellCentre(window, 4), MouseButton.Left);
        // The drag starts on unselected cell 1 and ends on cell 4, so cells 1 to 4 are selected:
        // the four codes after the first.
        Assert.Equal(vm.Cells.Skip(1).Take(4).Select(c => c.Code), vm.SelectedCodes.Order());

        // Starting on a selected cell deselects along the drag; released, moves paint nothing.
        window.MouseDown(CellCentre(window, 3), MouseButton.Left);
        window.MouseMove(CellCentre(window, 4));
        window.MouseUp(CellCentre(window, 4), MouseButton.Left);
        window.MouseMove(CellCentre(window, 5));
        // Cells 3 and 4 were cleared and the move after release left cell 5 alone, so only cells 1
        // and 2 remain.
        Assert.Equal(vm.Cells.Skip(1).Take(2).Select(c => c.Code), vm.SelectedCodes.Order());

        window.MouseDown(CellCentre(window, 8), MouseButton.Left);
        window.MouseUp(CellCentre(window, 8), MouseButton.Left);
        // A press and release on the same cell adds cell 8, so the count is 2 + 1 = 3.
        Assert.Equal(3, vm.SelectedCodes.Count);
        Assert.True(vm.Cells[8].IsSelected);
    }
}

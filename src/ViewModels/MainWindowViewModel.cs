/*
 * Holds the main window's state: the typeface's mapped code points, one page of grid cells, the
 * selection set and localized labels. Choosing a family or style reloads the typeface, enumerates
 * its codes and rebuilds the current page of up to 256 cells. Selection lives in SelectedCodes.
 * Bulk actions push it into cells with SyncCells, while cell toggles flow back through
 * OnCellPropertyChanged; both refresh counts and raise SelectionChanged. The status keeps either a
 * resource key or a raw message, so RefreshLabels can re-render it after a culture change.
 */
using Avalonia.Media;
using FontExtractor.Localization;
using FontExtractor.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace FontExtractor.ViewModels;

public sealed class MainWindowViewModel : ObservableObject
{
    public const int PageSize = 256;

    public MainWindowViewModel()
    {
        FontFamilies = SystemFontLister.GetFontFamilies();
        // No status is stored yet, so this falls through to SetStatus("Ready").
        RefreshStatus();
    }

    public IReadOnlyList<string> FontFamilies { get; }
    /// <summary>
    /// Raised after each selection action or cell toggle, but not when a typeface reload clears the
    /// selection.
    /// </summary>
    public event Action? SelectionChanged;
    private void RaiseSelectionChanged() => SelectionChanged?.Invoke();

    // ---------------- state owned by this VM ----------------

    public IReadOnlyList<int> AllCodes { get; private set; } = Array.Empty<int>();
    /// <summary>
    /// Can keep codes absent from AllCodes after a Bold or Italic reload; GetExportCodes and the
    /// counts filter those out.
    /// </summary>
    public HashSet<int> SelectedCodes { get; } = new();
    public IGlyphTypeface? CurrentTypeface { get; private set; }
    public int SkippedNonBmp { get; private set; }

    private string? _selectedFamily;
    public string? SelectedFamily
    {
        get => _selectedFamily;
        // A new family reloads with the selection cleared, while Bold and Italic reload keeping
        // it.
        set { if (Set(ref _selectedFamily, value)) ReloadTypeface(false); }
    }

    private bool _bold;
    public bool Bold
    {
        get => _bold;
        set { if (Set(ref _bold, value)) ReloadTypeface(true); }
    }

    private bool _italic;
    public bool Italic
    {
        get => _italic;
        set { if (Set(ref _italic, value)) ReloadTypeface(true); }
    }

    private int _size = 24;
    public int Size
    {
        get => _size;
        // The clamp runs before Set, so 300 is stored as 255, and nothing is raised if 255 was
        // already held. The Size, Spread and Ratio ranges all fit in a byte.
        set => Set(ref _size, Math.Clamp(value, 6, 255));
    }

    private int _spread = 16;
    public int Spread
    {
        get => _spread;
        set => Set(ref _spread, Math.Clamp(value, 4, 64));
    }

    private int _ratio = 4;
    public int Ratio
    {
        get => _ratio;
        set => Set(ref _ratio, Math.Clamp(value, 1, 8));
    }

    private int _currentPage;
    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            // Clamps to the last page, or to 0 when there are no codes. RebuildPage runs only when
            // the clamped index differs.
            var clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (Set(ref _currentPage, clamped))
                RebuildPage();
        }
    }

    /// <summary>
    /// Ceiling division: 300 codes give (300 + 255) / 256 = 2 pages, and 0 codes give 0.
    /// </summary>
    public int PageCount => (AllCodes.Count + PageSize - 1) / PageSize;

    private bool _busy;
    public bool Busy { get => _busy; set => Set(ref _busy, value); }

    private string? _lastStatusKey;
    private object?[]? _lastStatusArgs;

    private string _statusText = string.Empty;
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    private string _statusKind = "Ready";
    /// <summary>Short kind tag (Ready/Success/Error) for styling.</summary>
    public string StatusKind { get => _statusKind; private set => Set(ref _statusKind, value); }

    private string _selectedLabel = string.Empty;
    public string SelectedLabel { get => _selectedLabel; private set => Set(ref _selectedLabel, value); }

    private string _pageLabel = string.Empty;
    public string PageLabel { get => _pageLabel; private set => Set(ref _pageLabel, value); }

    private string _fontInfoLabel = string.Empty;
    public string FontInfoLabel { get => _fontInfoLabel; private set => Set(ref _fontInfoLabel, value); }

    private string _rangeInfoLabel = string.Empty;
    public string RangeInfoLabel { get => _rangeInfoLabel; private set => Set(ref _rangeInfoLabel, value); }

    // ---------------- grid ----------------

    public ObservableCollection<GlyphCellViewModel> Cells { get; } = new();
    /// <summary>
    /// True while code itself writes IsSelected on cells, so OnCellPropertyChanged ignores those
    /// writes instead of feeding them back.
    /// </summary>
    private bool _syncingCells;

    // ---------------- selection actions ----------------

    public void SelectAll()
    {
        foreach (var code in AllCodes) SelectedCodes.Add(code);
        SyncCells(); RefreshCounts(); RaiseSelectionChanged();
    }

    public void SelectNone()
    {
        SelectedCodes.Clear();
        SyncCells(); RefreshCounts(); RaiseSelectionChanged();
    }

    public void Invert()
    {
        // Remove returns false only when the code was absent, which is exactly when it gets added.
        // Selected codes outside this font stay as they are.
        foreach (var code in AllCodes)
            if (!SelectedCodes.Remove(code)) SelectedCodes.Add(code);
        SyncCells(); RefreshCounts(); RaiseSelectionChanged();
    }

    public enum RangeResult { Invalid, Empty, Applied }

    public RangeResult ApplyRange(int from, int to)
    {
        // 0x10FFFF is the highest Unicode code point. A negative or reversed range returns Invalid
        // with the selection unchanged.
        if (from < 0 || to < from || to > 0x10FFFF)
            return RangeResult.Invalid;

        int applied = 0;
        int firstIndex = -1;
        // The scan relies on AllCodes being ascending: codes below the range are skipped, and the
        // first code above it ends the loop.
        for (int i = 0; i < AllCodes.Count; i++)
        {
            int code = AllCodes[i];
            if (code < from) continue;
            if (code > to) break;
            if (firstIndex < 0) firstIndex = i; // remember where the match is
            // Only newly added codes count. With codes 0x41 to 0x43 and 0x42 already selected, the
            // range 0x41 to 0x43 yields applied 2 and firstIndex 0.
            if (SelectedCodes.Add(code)) applied++;
        }
        if (firstIndex < 0) return RangeResult.Empty;
        // Moving to the page of the first match rebuilds the cells if the page changes; SyncCells
        // covers the case where it stays the same.
        CurrentPage = firstIndex / PageSize;
        SyncCells(); RefreshCounts();
        RangeInfoLabel = Loc.F("RangeApplied", applied);
        RaiseSelectionChanged();
        return RangeResult.Applied;
    }

    /// <summary>Move the grid to the page that contains <paramref name="code"/> (locator helper).</summary>
    public void NavigateToCode(int code)
    {
        // With no exact match, IndexOfCode gives the next higher code, so the grid shows the
        // nearest following code; -1 leaves the page alone.
        int idx = IndexOfCode(code);
        if (idx >= 0) CurrentPage = idx / PageSize;
    }

    public int IndexOfCode(int code)
    {
        // Binary search over ascending AllCodes, where answer tracks the smallest code above the
        // target. For [10, 20, 30] and 25, mid 1 moves lo to 2, then mid 2 sets answer to 2, so it
        // returns 2; for 35 it returns -1.
        int lo = 0, hi = AllCodes.Count - 1, answer = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (AllCodes[mid] == code) return mid;
            if (AllCodes[mid] < code) lo = mid + 1; else { answer = mid; hi = mid - 1; }
        }
        return answer;
    }

    public List<int> GetExportCodes()
    {
        var result = new List<int>();
        // Walking AllCodes keeps the result in font order and drops selected codes the current
        // font lacks.
        foreach (var code in AllCodes)
            if (SelectedCodes.Contains(code)) result.Add(code);
        return result;
    }

    // ---------------- typeface / grid loading ----------------

    public void ReloadTypeface(bool preserveSelection)
    {
        CurrentTypeface = null;
        SkippedNonBmp = 0;
        if (!preserveSelection) SelectedCodes.Clear();

        if (SelectedFamily == null)
        {
            AllCodes = Array.Empty<int>();
            _currentPage = 0;
            RebuildPage();
            RefreshCounts(); RefreshStatus();
            return;
        }

        var style = Italic ? FontStyle.Italic : FontStyle.Normal;
        var weight = Bold ? FontWeight.Bold : FontWeight.Normal;
        var typeface = new Typeface(SelectedFamily, style, weight, FontStretch.Normal);
        if (!FontManager.Current.TryGetGlyphTypeface(typeface, out var glyphTypeface))
        {
            // Fall back to the plain face when the bold/italic variant isn't installed.
            typeface = new Typeface(SelectedFamily, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
            // When the plain face is missing too, CurrentTypeface stays null and the grid loads no
            // codes.
            if (!FontManager.Current.TryGetGlyphTypeface(typeface, out glyphTypeface))
                glyphTypeface = null;
        }
        CurrentTypeface = glyphTypeface;

        List<int> codes = new();
        if (glyphTypeface != null)
        {
            var result = FontGlyphEnumerator.EnumerateMappedCodes(glyphTypeface);
            codes = result.Codepoints;
            SkippedNonBmp = result.ExcludedAboveBmp;
        }

        AllCodes = codes;
        // Keep the current page, clamped to the new page count.
        _currentPage = Math.Min(_currentPage, Math.Max(0, PageCount - 1));
        // _currentPage was set directly rather than through CurrentPage, so the page is rebuilt
        // here exactly once even if its index is unchanged. For example, page 5 with 300 new codes
        // becomes page 1.
        RebuildPage();
        RefreshCounts();
        RefreshStatus();
    }

    private void RebuildPage()
    {
        _syncingCells = true;
        Cells.Clear();

        if (AllCodes.Count == 0)
        {
            RefreshPageLabel();
            return;
        }

        var family = SelectedFamily ?? FontFamily.Default.Name;
        // The last page may be partial: with 300 codes, page 1 starts at index 256 and holds 44
        // cells.
        int first = _currentPage * PageSize;
        int count = Math.Min(PageSize, AllCodes.Count - first);
        for (int i = 0; i < count; i++)
        {
            int code = AllCodes[first + i];
            // IsSelected is set before the handler is attached, so building the page writes
            // nothing back to SelectedCodes.
            var cell = new GlyphCellViewModel(code, family) { IsSelected = SelectedCodes.Contains(code) };
            cell.PropertyChanged += OnCellPropertyChanged;
            Cells.Add(cell);
        }
        _syncingCells = false;
        RefreshPageLabel();
    }

    private void OnCellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only user-driven IsSelected changes reach the set; writes made by RebuildPage or
        // SyncCells are skipped.
        if (_syncingCells || e.PropertyName != nameof(GlyphCellViewModel.IsSelected)) return;
        if (sender is not GlyphCellViewModel cell) return;
        if (cell.IsSelected) SelectedCodes.Add(cell.Code);
        else SelectedCodes.Remove(cell.Code);
        RefreshCounts();
        RaiseSelectionChanged();
    }

    private void SyncCells()
    {
        _syncingCells = true;
        // Only the visible cells are updated. Cells on other pages pick up the set when their page
        // is rebuilt.
        foreach (var cell in Cells) cell.IsSelected = SelectedCodes.Contains(cell.Code);
        _syncingCells = false;
    }

    // ---------------- status line ----------------

    private void RefreshCounts()
    {
        // Counts through GetExportCodes, so selected codes missing from the current font are left
        // out.
        int selected = GetExportCodes().Count;
        SelectedLabel = Loc.F("SelectedCount", Loc.Num(selected), Loc.Num(AllCodes.Count));

        if (CurrentTypeface is null) { FontInfoLabel = string.Empty; return; }

        FontInfoLabel = SkippedNonBmp > 0
            ? $"{Loc.F("GlyphsInFont", Loc.Num(AllCodes.Count))} · {Loc.F("SkippedNonBmp", Loc.Num(SkippedNonBmp))}"
            : Loc.F("GlyphsInFont", Loc.Num(AllCodes.Count));
    }

    private void RefreshPageLabel()
    {
        // Pages display 1-based: index 0 of 2 pages reads as 1 of 2, and no codes reads as 0 of 0.
        PageLabel = PageCount > 0
            ? Loc.F("PageLabel", Loc.Num(_currentPage + 1), Loc.Num(PageCount))
            : Loc.F("PageLabel", Loc.Num(0), Loc.Num(0));
    }

    /// <summary>Store a status using its resource key (re-translated when culture changes).</summary>
    public void SetStatus(string key, params object?[] args)
    {
        // Key and args are kept so RefreshStatus can re-render later; clearing the raw message
        // keeps it from taking precedence.
        _lastStatusKey = key; _lastStatusArgs = args; _lastRawStatus = null;
        // Only Saved and Error get their own kinds; every other key styles as Ready.
        StatusKind = key == "Saved" ? "Success" : key == "Error" ? "Error" : "Ready";
        StatusText = args.Length > 0 ? Loc.F(key, args) : Loc.L(key);
    }

    /// <summary>Show an already-final message (it won't be re-translated on culture change).</summary>
    public void SetRawStatus(string text, string kind = "Success")
    {
        // Dropping the key makes RefreshStatus keep this text verbatim.
        _lastStatusKey = null; _lastStatusArgs = null; _lastRawStatus = text;
        StatusKind = kind;
        StatusText = text;
    }
    private string? _lastRawStatus;

    /// <summary>
    /// With neither stored, it falls back to SetStatus("Ready"), which stores that key for later
    /// refreshes.
    /// </summary>
    public void RefreshStatus()
    {
        // "Last status" is a stable resource key (re-translated on culture change) when
        // set via SetStatus; otherwise it's a final message kept verbatim.
        if (_lastStatusKey != null)
            StatusText = _lastStatusArgs is { Length: > 0 }
                ? Loc.F(_lastStatusKey, _lastStatusArgs)
                : Loc.L(_lastStatusKey);
        else if (_lastRawStatus != null)
            StatusText = _lastRawStatus;
        else
            SetStatus("Ready");
    }

    /// <summary>Re-render every resource-backed label in the current culture.</summary>
    public void RefreshLabels()
    {
        RefreshCounts();
        RefreshPageLabel();
        RefreshStatus();
    }
}

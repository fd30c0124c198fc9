/*
 * Code-behind for the main window: it binds controls to a MainWindowViewModel, relabels the UI
 * whenever Loc raises Changed, cycles the theme, and lets the user pick characters on a map by
 * range entry or by dragging across cells. Changes to family, weight, style, size, spread or
 * ratio, and the view model's SelectionChanged, all restart one 400 ms timer whose tick rebuilds a
 * live SDF preview. Each rebuild takes a generation number, so a rebuild that has been overtaken
 * drops its result. Extraction passes the typeface, the chosen codes and the tuning values to
 * FontExportService, which reports back through a Progress created on the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using FontExtractor.Localization;
using FontExtractor.Services;
using FontExtractor.ViewModels;
using System.Globalization;

namespace FontExtractor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set by AttachViewModel in the constructor, so handlers can use it without a null check;
    /// null! only covers the gap before that call.
    /// </summary>
    private MainWindowViewModel _vm = null!;
    private readonly Progress<ExportStage> _progress;
    private ThemeMode _themeMode = ThemeMode.System;

    /// <summary>
    /// True from a press on a cell until the pointer is released or capture is lost; while it is
    /// set, each cell the pointer enters gets _paintValue.
    /// </summary>
    private bool _painting;
    private bool _paintValue;

    /// <summary>
    /// Debounce timer that fires once per burst: its Tick stops it, and ScheduleSdfPreview restarts
    /// it.
    /// </summary>
    private readonly DispatcherTimer _sdfTimer;
    private WriteableBitmap? _atlasBitmap;
    private WriteableBitmap? _renderBitmap;
    /// <summary>
    /// Every rebuild increments this and keeps its own copy; after each await the copy is compared
    /// with the field, so only the newest rebuild touches the UI.
    /// </summary>
    private int _sdfGeneration;

    public MainWindow()
    {
        InitializeComponent();
        // Progress<T> captures the UI synchronization context when it is created here, so the
        // callback can set controls directly.
        // Reports are posted, so the last ones can arrive after OnExtract has finished; those are
        // dropped rather than overwrite its summary and reset bar.
        _progress = new Progress<ExportStage>(stage =>
        {
            if (!_vm.Busy) return;
            ExportProgress.Value = stage.Percent;
            if (stage.StageKey != "Ready")
                _vm.SetStatus(stage.StageKey);
        });

        // Ends a drag wherever the release lands, and handledEventsToo still sees releases that a
        // cell button already handled.
        AddHandler(PointerReleasedEvent,
            (_, _) => _painting = false,
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: true);
        // A cell's ToggleButton handles PointerPressed in its own class handler first, so presses
        // are taken on the grid while they tunnel down, before the button sees them.
        CharMap.AddHandler(PointerPressedEvent, OnCellPointerPressed,
            RoutingStrategies.Tunnel);
        // Losing capture for any reason also ends the drag.
        AddHandler(PointerCaptureLostEvent,
            (_, _) => _painting = false,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        _sdfTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        // The returned task is discarded; failures inside the rebuild's try become the "SdfFailed"
        // placeholder.
        _sdfTimer.Tick += (_, _) =>
        {
            _sdfTimer.Stop();
            _ = RebuildSdfPreviewAsync();
        };
        // Loc.Changed is a static event, so OnClosed has to unsubscribe or the window stays
        // referenced.
        Loc.Changed += ApplyLanguage;

        // Uses a view model set through XAML or by the caller, and creates one otherwise.
        AttachViewModel(DataContext as MainWindowViewModel ?? new MainWindowViewModel());
        ApplyLanguage();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Only a different instance re-attaches; when AttachViewModel assigns DataContext itself,
        // this runs again with vm equal to _vm and does nothing.
        if (DataContext is MainWindowViewModel vm && vm != _vm)
            AttachViewModel(vm);
    }

    /// <summary>
    /// Unhooks the previous view model first so it stops driving this window, then picks a starting
    /// font, applies it to the preview text and schedules an SDF rebuild.
    /// </summary>
    private void AttachViewModel(MainWindowViewModel vm)
    {
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.SelectionChanged -= ScheduleSdfPreview;
        }

        _vm = vm;
        if (!ReferenceEquals(DataContext, vm))
            DataContext = vm;
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.SelectionChanged += ScheduleSdfPreview;

        SelectInitialFont();
        UpdatePreviewFont();
        ScheduleSdfPreview();
    }

    /// <summary>
    /// Size affects both the sample text and the SDF; Spread and Ratio affect only the SDF; family,
    /// Bold and Italic affect both.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        bool fontChanged = e.PropertyName is nameof(MainWindowViewModel.SelectedFamily)
            or nameof(MainWindowViewModel.Bold)
            or nameof(MainWindowViewModel.Italic);
        bool sdfTuning = e.PropertyName is nameof(MainWindowViewModel.Size)
            or nameof(MainWindowViewModel.Spread)
            or nameof(MainWindowViewModel.Ratio);

        if (fontChanged || e.PropertyName is nameof(MainWindowViewModel.Size)) UpdatePreviewFont();
        if (fontChanged || sdfTuning) ScheduleSdfPreview();
    }

    private void UpdatePreviewFont()
    {
        if (_vm.SelectedFamily != null)
            PreviewText.FontFamily = new FontFamily(_vm.SelectedFamily);
        // Floors the sample text at 10: a Size of 6 shows 10-point text.
        PreviewText.FontSize = Math.Max(10, _vm.Size);
        PreviewText.FontWeight = _vm.Bold ? FontWeight.Bold : FontWeight.Normal;
        PreviewText.FontStyle = _vm.Italic ? FontStyle.Italic : FontStyle.Normal;
    }

    private void SelectInitialFont()
    {
        var defaultFamily = FontManager.Current.DefaultFontFamily?.Name;
        // Prefers the platform's default family if the list contains it, otherwise the first
        // family, or null when the list is empty.
        _vm.SelectedFamily = _vm.FontFamilies.Contains(defaultFamily)
            ? defaultFamily
            : _vm.FontFamilies.FirstOrDefault();
    }

    private void ApplyLanguage()
    {
        Title = Loc.L("AppTitle");
        FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        HeaderText.Text = Loc.L("AppTitle");
        HeaderSubText.Text = "FontExtractor";
        LangButton.Content = Loc.L("ToggleLanguage");

        FontLabel.Text = Loc.L("Font");
        PreviewLabel.Text = Loc.L("Preview");
        SettingsLabel.Text = Loc.L("Settings");
        SizeLabel.Text = Loc.L("Size");
        SpreadLabel.Text = Loc.L("Spread");
        RatioLabel.Text = Loc.L("Ratio");
        BoldCheck.Content = Loc.L("Bold");
        ItalicCheck.Content = Loc.L("Italic");

        SdfPreviewLabel.Text = Loc.L("SdfPreview");
        SdfAtlasRadio.Content = Loc.L("SdfAtlasView");
        SdfRenderRadio.Content = Loc.L("SdfRenderView");
        // An existing placeholder text is overwritten in the new language, and the rebuild
        // scheduled at the end then sets the message that fits the current state.
        if (SdfPreviewImage.Source is null)
            SdfPlaceholderText.Text = Loc.L("SdfEmpty");

        CharMapLabel.Text = Loc.L("CharMap");
        FromLabel.Text = Loc.L("FromCode");
        ToLabel.Text = Loc.L("ToCode");
        ApplyButton.Content = Loc.L("Apply");
        AllButton.Content = Loc.L("All");
        NoneButton.Content = Loc.L("None");
        InvertButton.Content = Loc.L("Invert");

        ExtractButton.Content = Loc.L("Extract");
        ApplyThemeLabel();
        PreviewText.Text = Loc.L("PreviewSample");

        _vm.RefreshLabels();
        ScheduleSdfPreview();
    }

    private void OnToggleLanguage(object? sender, RoutedEventArgs e)
    {
        // Alternates Fa and En; any other current language switches to Fa.
        Loc.Current = Loc.Current == Loc.Lang.Fa ? Loc.Lang.En : Loc.Lang.Fa;
    }

    // ------------------------------------------------------------- test seams

    public void ToggleLanguageForTest() => OnToggleLanguage(null, new RoutedEventArgs());
    public void ToggleThemeForTest() => OnToggleTheme(null, new RoutedEventArgs());

    public void ApplyRangeForTest(int from, int to)
    {
        // Writes the values in U+ hex form, so the test parses them exactly like typed input; for
        // example 65 becomes "U+41".
        FromInput.Text = "U+" + from.ToString("X");
        ToInput.Text = "U+" + to.ToString("X");
        ApplyRangeFromInputs();
    }

    /// <summary>
    /// Raising ClickEvent runs the same handlers a real click would.
    /// </summary>
    public void ClickAllForTest() => AllButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    public void ClickNoneForTest() => NoneButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    public void ClickInvertForTest() => InvertButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    public void ClickApplyForTest() => ApplyButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    public void SetBoldForTest(bool value) => BoldCheck.IsChecked = value;

    public Task RebuildSdfPreviewForTest() => RebuildSdfPreviewAsync();
    public bool HasSdfPreviewImage => SdfPreviewImage.Source != null;
    public int SdfAtlasPreviewWidth => _atlasBitmap?.PixelSize.Width ?? 0;
    public FontWeight PreviewFontWeightForTest => PreviewText.FontWeight;
    public void ShowSdfRenderViewForTest() => SdfRenderRadio.IsChecked = true;
    public MainWindowViewModel ViewModelForTest => _vm;

    // ----------------------------------------------------------------- theme

    private enum ThemeMode
    {
        System,
        Light,
        Dark
    }

    private void OnToggleTheme(object? sender, RoutedEventArgs e)
    {
        // Cycles System, Light, Dark, then back to System.
        _themeMode = _themeMode switch
        {
            ThemeMode.System => ThemeMode.Light,
            ThemeMode.Light => ThemeMode.Dark,
            _ => ThemeMode.System
        };
        ApplyTheme();
    }

    private void ApplyTheme()
    {
        // Without an Application, neither the variant nor the button label changes.
        if (Application.Current is not { } app) return;
        // Null clears the request, so the application follows its default variant.
        app.RequestedThemeVariant = _themeMode switch
        {
            ThemeMode.Light => ThemeVariant.Light,
            ThemeMode.Dark => ThemeVariant.Dark,
            _ => null
        };
        ApplyThemeLabel();
    }

    private void ApplyThemeLabel()
    {
        var key = _themeMode switch
        {
            ThemeMode.Light => "LightTheme",
            ThemeMode.Dark => "DarkTheme",
            _ => "SystemTheme"
        };
        ThemeButton.Content = Loc.F("ThemeLabel", Loc.L(key));
    }

    // -------------------------------------------------------------- SDF live

    private void ScheduleSdfPreview()
    {
        // The timer is only touched on the UI thread, and calls from other threads are posted
        // there. Stop followed by Start restarts the full 400 ms, so a burst of changes gives one
        // rebuild 400 ms after the last one.
        if (Dispatcher.UIThread.CheckAccess())
        {
            _sdfTimer.Stop();
            _sdfTimer.Start();
        }
        else
        {
            Dispatcher.UIThread.Post(() =>
            {
                _sdfTimer.Stop();
                _sdfTimer.Start();
            });
        }
    }

    private void OnSdfViewChanged(object? sender, RoutedEventArgs e)
    {
        if (SdfPreviewImage is null) return;
        // Switches between the two bitmaps already built, with no rebuild; the placeholder shows
        // when the chosen one is missing.
        SdfPreviewImage.Source = SdfRenderRadio.IsChecked == true
            ? _renderBitmap
            : _atlasBitmap;
        SdfPlaceholderText.IsVisible = SdfPreviewImage.Source is null;
    }

    private async Task RebuildSdfPreviewAsync()
    {
        // The view model, typeface, codes and tuning values are read before any await, so one
        // rebuild never mixes settings. A change made during the build schedules a newer
        // generation.
        var generation = ++_sdfGeneration;
        var vm = _vm;
        var typeface = vm.CurrentTypeface;
        var codes = vm.GetExportCodes();

        if (typeface is null || codes.Count == 0)
        {
            if (generation != _sdfGeneration) return;
            SetSdfPlaceholder(typeface is null ? "SdfNoFont" : "SdfEmpty");
            return;
        }

        // Caps the preview at the first 512 codes and at a raster size of 72. With Size 96 the
        // atlas is drawn at 72, and the info line says so.
        var previewCodes = codes.Count > 512
            ? codes.Take(512).ToList()
            : codes;
        var rasterSize = Math.Min(vm.Size, 72);
        var spread = vm.Spread;
        var ratio = vm.Ratio;

        try
        {
            // The atlas is built on the UI thread, queued at Default priority; only the SDF
            // computation runs on the thread pool.
            var atlas = await Dispatcher.UIThread.InvokeAsync(
                () => GlyphAtlasBuilder.Build(typeface, previewCodes, rasterSize),
                DispatcherPriority.Default);

            if (generation != _sdfGeneration) return;

            // The sample lines are read here, on the UI thread, before the work moves to the
            // thread pool.
            var lines = PreviewLines();
            var payload = await Task.Run(
                () => SdfPreviewBuilder.Compute(atlas, spread, ratio, rasterSize, lines));

            if (generation != _sdfGeneration) return;

            // Reached only by the newest generation, so an older payload never replaces newer
            // bitmaps.
            ReplaceSdfBitmaps(payload);
            var info = Loc.F("SdfInfo",
                Loc.Num(atlas.Width), Loc.Num(atlas.Height),
                Loc.Num(payload.AtlasWidth), Loc.Num(payload.AtlasHeight),
                Loc.Num(previewCodes.Count));
            if (rasterSize != vm.Size)
                info += " · " + Loc.F("SdfCappedSize", Loc.Num(rasterSize));
            if (codes.Count > 512)
                info += " · " + Loc.F("SdfCappedCount", Loc.Num(512));
            SdfInfoText.Text = info;
        }
        catch
        {
            // A failure in either stage shows "SdfFailed", unless a newer rebuild has already
            // taken over.
            if (generation != _sdfGeneration) return;
            SetSdfPlaceholder("SdfFailed");
        }
    }

    /// <summary>
    /// The preview sample splits at the dash into a Latin run and a
    /// right-to-left run. Whichever order the translation uses, the Latin
    /// run becomes the first line and the right-to-left run the second,
    /// reversed into visual order.
    /// </summary>
    private static IReadOnlyList<string> PreviewLines()
    {
        // With no dash in the sample, the whole text is one part and the second part is empty.
        var parts = Loc.L("PreviewSample").Split('—');
        var first = parts[0].Trim();
        var second = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        // A run whose first char is below 0x0590 counts as Latin. An empty first part counts as
        // not Latin, so the second part is taken as the Latin run.
        bool firstIsLatin = first.Length > 0 && first[0] < 0x0590;
        string latin = firstIsLatin ? first : second;
        string rtl = firstIsLatin ? second : first;
        var lines = new List<string>(2);
        if (latin.Length > 0) lines.Add(latin);
        // The reversal works char by char. For example, the sample "Hello — X" with a
        // right-to-left X gives the lines "Hello" and X reversed.
        if (rtl.Length > 0)
            lines.Add(new string(rtl.Reverse().ToArray()));
        return lines;
    }

    /// <summary>
    /// Builds and shows the new bitmaps first and disposes the old ones afterwards, so the Image
    /// never holds a disposed source.
    /// </summary>
    private void ReplaceSdfBitmaps(SdfPreviewPayload payload)
    {
        var oldAtlas = _atlasBitmap;
        var oldRender = _renderBitmap;

        _atlasBitmap = ToBitmap(payload.AtlasRgba, payload.AtlasWidth, payload.AtlasHeight);
        _renderBitmap = ToBitmap(payload.RenderRgba, payload.RenderWidth, payload.RenderHeight);

        SdfPreviewImage.Source = SdfRenderRadio.IsChecked == true
            ? _renderBitmap
            : _atlasBitmap;
        SdfPlaceholderText.IsVisible = false;

        oldAtlas?.Dispose();
        oldRender?.Dispose();
    }

    private void SetSdfPlaceholder(string key)
    {
        ClearSdfBitmaps();
        SdfInfoText.Text = string.Empty;
        SdfPlaceholderText.Text = Loc.L(key);
        SdfPlaceholderText.IsVisible = true;
    }

    private void ClearSdfBitmaps()
    {
        // Source is cleared before the bitmaps are disposed, for the same reason as in
        // ReplaceSdfBitmaps.
        SdfPreviewImage.Source = null;
        _atlasBitmap?.Dispose();
        _renderBitmap?.Dispose();
        _atlasBitmap = null;
        _renderBitmap = null;
    }

    /// <summary>
    /// Copies the whole payload array into the locked framebuffer in one block; the using releases
    /// the lock before the bitmap is returned.
    /// </summary>
    private static unsafe WriteableBitmap ToBitmap(byte[] rgba, int width, int height)
    {
        var bitmap = new WriteableBitmap(
            new PixelSize(width, height), new Vector(96, 96),
            Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
        using (var fb = bitmap.Lock())
        fixed (byte* src = rgba)
        {
            Buffer.MemoryCopy(src, (void*)fb.Address, rgba.Length, rgba.Length);
        }
        return bitmap;
    }

    // ------------------------------------------------------------ char map

    private static bool TryParseCode(string? text, out int value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Converting digits to ASCII first lets users type codes with localized digits.
        var s = Loc.ToAsciiDigits(text).Trim();
        bool hex = false;
        if (s.StartsWith("U+", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            s = s[2..];
            hex = true;
        }
        // At most seven digits after the prefix, which covers 10FFFF and its decimal form 1114111.
        if (s.Length == 0 || s.Length > 7) return false;

        // Without a prefix, any letter a–f makes the text hex. "41" is decimal 41, "4A" is hex 74,
        // and "U+41" is 65. Results outside 0..0x10FFFF are rejected.
        var style = hex || s.Any(c => c is >= 'a' and <= 'f' or >= 'A' and <= 'F')
            ? NumberStyles.HexNumber
            : NumberStyles.Integer;
        return int.TryParse(s, style, CultureInfo.InvariantCulture, out value) && value >= 0 && value <= 0x10FFFF;
    }

    private void OnApplyRange(object? sender, RoutedEventArgs e) => ApplyRangeFromInputs();

    private void ApplyRangeFromInputs()
    {
        // Either input failing to parse reports the same status as a range the view model rejects.
        if (!TryParseCode(FromInput.Text, out var from) ||
            !TryParseCode(ToInput.Text, out var to))
        {
            _vm.SetStatus("InvalidRange");
            return;
        }

        // On success the map scrolls to the top first, so it is still at the start when no
        // selected cell can be located.
        switch (_vm.ApplyRange(from, to))
        {
            case MainWindowViewModel.RangeResult.Invalid:
                _vm.SetStatus("InvalidRange");
                break;
            case MainWindowViewModel.RangeResult.Empty:
                _vm.SetStatus("RangeEmpty");
                break;
            default:
                MapScroll.ScrollToHome();
                ScrollToFirstSelectedCell();
                break;
        }
    }

    private void ScrollToFirstSelectedCell()
    {
        // Posted at Loaded priority, so it runs after the map has updated for the new selection.
        // Only realized containers are found; if the first selected one is not realized, the
        // scroll stays at the top.
        Dispatcher.UIThread.Post(() =>
        {
            int index = -1;
            for (int i = 0; i < _vm.Cells.Count; i++)
            {
                if (_vm.Cells[i].IsSelected)
                {
                    index = i;
                    break;
                }
            }
            if (index < 0) return;
            if (MapScroll.Content is not Visual root) return;

            var container = CharMap.ItemContainerGenerator.ContainerFromIndex(index);
            if (container is null) return;

            double y = container.TranslatePoint(new Point(0, 0), root)?.Y ?? 0;
            // Leaves 4 pixels above the cell, clamped so the offset is never negative.
            MapScroll.Offset = new Vector(0, Math.Max(0, y - 4));
        }, DispatcherPriority.Loaded);
    }

    private void OnSelectAll(object? sender, RoutedEventArgs e) => _vm.SelectAll();
    private void OnSelectNone(object? sender, RoutedEventArgs e) => _vm.SelectNone();
    private void OnInvert(object? sender, RoutedEventArgs e) => _vm.Invert();

    private void OnFirstPage(object? sender, RoutedEventArgs e) => _vm.CurrentPage = 0;
    private void OnPrevPage(object? sender, RoutedEventArgs e) => _vm.CurrentPage -= 1;
    private void OnNextPage(object? sender, RoutedEventArgs e) => _vm.CurrentPage += 1;
    private void OnLastPage(object? sender, RoutedEventArgs e) => _vm.CurrentPage = int.MaxValue;

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter in either input applies the range; marking it handled keeps the key from being
        // processed further.
        if (e.Key == Key.Enter)
        {
            ApplyRangeFromInputs();
            e.Handled = true;
        }
    }

    private void OnCellPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The source can be any element inside a cell, so the cell is found through the
        // DataContext it inherits. The first press flips that cell, and the whole drag then writes
        // the same value.
        if (e.Source is StyledElement { DataContext: GlyphCellViewModel cell })
        {
            // The pressed cell must not keep the pointer, or the cells dragged over get no
            // PointerEntered. Released first, so its PointerCaptureLost can't end this drag.
            e.Pointer.Capture(null);
            _painting = true;
            _paintValue = !cell.IsSelected;
            cell.IsSelected = _paintValue;
            e.Handled = true;
        }
    }

    private void OnCellPointerEntered(object? sender, PointerEventArgs e)
    {
        if (!_painting) return;
        // Cells entered during a drag take the value chosen at the press, so dragging either
        // selects or clears cells, never toggles them.
        if (sender is ToggleButton { DataContext: GlyphCellViewModel cell })
            cell.IsSelected = _paintValue;
    }

    // ------------------------------------------------------------- extract

    private async void OnExtract(object? sender, RoutedEventArgs e)
    {
        // Busy blocks a second export while one is running.
        if (_vm.Busy) return;

        if (_vm.CurrentTypeface is null)
        {
            _vm.SetStatus("NoFont");
            return;
        }

        var codes = _vm.GetExportCodes();
        if (codes.Count == 0)
        {
            _vm.SetStatus("NoChars");
            return;
        }

        _vm.Busy = true;
        _vm.SetStatus("Exporting");
        ExportProgress.Value = 0;

        try
        {
            // FontExportService.FontName is set before each export, with a fixed fallback name
            // when no family is selected.
            FontExportService.FontName = _vm.SelectedFamily ?? "قلم";
            var result = await FontExportService.ExportAsync(
                this, _vm.CurrentTypeface, codes, _vm.Size, _vm.Spread, _vm.Ratio, _progress);

            // A null result is reported as a cancellation, with no summary.
            if (result is null)
            {
                _vm.SetStatus("Cancelled");
                return;
            }

            var summary = Loc.F("Saved", result.FilePath) + " · " +
                          Loc.F("AtlasInfo",
                              Loc.Num(result.PixelWidth), Loc.Num(result.PixelHeight), Loc.Num(result.GlyphCount));
            if (!string.IsNullOrEmpty(result.DebugBitmapPath))
                summary += " · " + Loc.L("DebugBitmap") + ": " + result.DebugBitmapPath;
            _vm.SetRawStatus(summary, "Success");
        }
        catch (Exception ex)
        {
            // Any exception during the export is shown in the status line with its message.
            _vm.SetStatus("Error", ex.Message);
        }
        finally
        {
            // Busy is cleared before the bar is reset, so progress reports still queued afterwards
            // are dropped by the Busy check in the progress callback.
            _vm.Busy = false;
            ExportProgress.Value = 0;
        }
    }

    /// <summary>
    /// Unsubscribes from Loc.Changed, stops a pending rebuild and frees the preview bitmaps before
    /// the base close logic runs.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        Loc.Changed -= ApplyLanguage;
        _sdfTimer.Stop();
        ClearSdfBitmaps();
        base.OnClosed(e);
    }
}

/*
 * Checks the signed distance field preview: the builder that reconstructs text from a glyph atlas,
 * and the window panel that shows either the atlas or the reconstruction. Atlases come from
 * GlyphAtlasBuilder, fed the installed DejaVu Sans face or the window's current typeface. The
 * window builds its preview asynchronously, so the window tests poll with TestApp.WaitUntil before
 * asserting.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using FontExtractor.Localization;
using FontExtractor.Services;
using Xunit;

namespace FontExtractor.Tests;

public class SdfPreviewTests
{
    /// <summary>
    /// Fails the test, rather than returning null, when DejaVu Sans cannot be resolved.
    /// </summary>
    private static IGlyphTypeface DejaVu()
    {
        Assert.True(FontManager.Current.TryGetGlyphTypeface(new Typeface("DejaVu Sans"), out var face));
        return face!;
    }

    [AvaloniaFact]
    public void Reconstruction_draws_the_sample_glyphs_bright_from_the_atlas()
    {
        const string latin = "Aa Bb Cc 123";
        // Uses the distinct characters of the sample, space included, in ascending code order.
        var codes = latin.Distinct().Select(c => (int)c).Order().ToList();
        var atlas = GlyphAtlasBuilder.Build(DejaVu(), codes, 24);

        var payload = SdfPreviewBuilder.Compute(atlas, 16, 4, 24, new[] { latin });

        int bright = 0;
        // Counts pixels whose first RGBA channel exceeds 200, stepping four bytes per pixel; more
        // than 1000 such pixels shows the glyphs were actually drawn.
        for (int i = 0; i < payload.RenderWidth * payload.RenderHeight; i++)
            if (payload.RenderRgba[i * 4] > 200) bright++;
        Assert.True(bright > 1000, $"only {bright} bright pixels");
    }

    [AvaloniaFact]
    public async Task A_change_of_selection_shows_the_atlas_then_the_reconstruction_and_the_placeholder_when_empty()
    {
        var window = TestApp.NewWindow();
        var vm = window.ViewModelForTest;
        var info = window.FindControl<TextBlock>("SdfInfoText")!;
        var image = window.FindControl<Image>("SdfPreviewImage")!;
        window.ApplyRangeForTest('A', 'Z');
        await TestApp.WaitUntil(() => window.HasSdfPreviewImage);

        // The atlas is rebuilt from the same typeface, codes and size only to derive the expected
        // dimensions; the atlas preview is expected at the atlas width divided by Ratio.
        var atlas = GlyphAtlasBuilder.Build(vm.CurrentTypeface!, vm.GetExportCodes(), vm.Size);
        Assert.True(window.HasSdfPreviewImage);
        Assert.Equal(atlas.Width / vm.Ratio, window.SdfAtlasPreviewWidth);
        Assert.Equal(Loc.F("SdfInfo", Loc.Num(atlas.Width), Loc.Num(atlas.Height),
            Loc.Num(atlas.Width / vm.Ratio), Loc.Num(atlas.Height / vm.Ratio), Loc.Num(26)), info.Text);

        window.ShowSdfRenderViewForTest();
        // Switching to the reconstruction must replace the bitmap with one whose width differs
        // from the atlas preview.
        Assert.NotEqual(window.SdfAtlasPreviewWidth, ((Avalonia.Media.Imaging.Bitmap)image.Source!).PixelSize.Width);

        // An empty selection must remove the image and show the placeholder in its place.
        window.ClickNoneForTest();
        await TestApp.WaitUntil(() => !window.HasSdfPreviewImage);
        Assert.False(window.HasSdfPreviewImage);
        var placeholder = window.FindControl<TextBlock>("SdfPlaceholderText")!;
        Assert.True(placeholder.IsVisible);
        Assert.Equal(Loc.L("SdfEmpty"), placeholder.Text);
    }

    [AvaloniaFact]
    public async Task The_preview_caps_the_count_at_512_and_the_size_at_72()
    {
        var window = TestApp.NewWindow();
        // Size 100 with every code selected exceeds both preview limits, so the info line must
        // start with the capped count of 512 and end with both cap notices, size first.
        window.ViewModelForTest.Size = 100;
        window.ClickAllForTest();
        var text = window.FindControl<TextBlock>("SdfInfoText")!;
        await TestApp.WaitUntil(() => !string.IsNullOrEmpty(text.Text));

        var info = text.Text!;
        Assert.StartsWith(Loc.Num(512) + " ", info);
        Assert.EndsWith(" · " + Loc.F("SdfCappedSize", Loc.Num(72)) + " · " + Loc.F("SdfCappedCount", Loc.Num(512)), info);
    }
}

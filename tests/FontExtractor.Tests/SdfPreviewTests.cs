using Avalonia.Headless.XUnit;
using Avalonia.Media;
using FontExtractor.Services;
using Xunit;

namespace FontExtractor.Tests;

public class SdfPreviewTests
{
    private static IGlyphTypeface DejaVu()
    {
        Assert.True(FontManager.Current.TryGetGlyphTypeface(new Typeface("DejaVu Sans"), out var face));
        return face!;
    }

    [AvaloniaFact]
    public void Reconstruction_draws_the_sample_glyphs_bright_from_the_atlas()
    {
        const string latin = "Aa Bb Cc 123";
        var codes = latin.Distinct().Select(c => (int)c).Order().ToList();
        var atlas = GlyphAtlasBuilder.Build(DejaVu(), codes, 24);

        var payload = SdfPreviewBuilder.Compute(atlas, 16, 4, 24, new[] { latin });

        int bright = 0;
        for (int i = 0; i < payload.RenderWidth * payload.RenderHeight; i++)
            if (payload.RenderRgba[i * 4] > 200) bright++;
        Assert.True(bright > 1000, $"only {bright} bright pixels");
    }
}

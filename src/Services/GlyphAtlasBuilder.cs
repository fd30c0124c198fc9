using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace FontExtractor.Services;

/// <summary>
/// Where one glyph sits on the rasterised source atlas, before spread and ratio apply.
/// </summary>
public sealed record GlyphLayout(double OriginX, double BaselineY, Rect Ink);

/// <summary>
/// Rasterised grayscale source atlas plus the records and layouts that index it.
/// </summary>
public sealed record AtlasBuildResult(
    byte[] Gray,
    int Width,
    int Height,
    IReadOnlyList<GlyphRecord> Records,
    IReadOnlyList<GlyphLayout> Layouts,
    double BaselineEm);

/// <summary>
/// Packs the requested glyphs into a single grayscale atlas on the UI thread.
/// </summary>
public static class GlyphAtlasBuilder
{
    /// <summary>
    /// Lays the glyphs out on a grid of 1 em wide cells, with rows tall enough for the
    /// tallest ascent and descent, and draws them white on black.
    /// </summary>
    public static AtlasBuildResult Build(
        IGlyphTypeface glyphTypeface,
        IReadOnlyList<int> codepoints,
        double fontSize)
    {
        // Zero codepoints would produce a zero-sized bitmap.
        if (codepoints.Count == 0)
        {
            throw new ArgumentException("At least one codepoint is required.", nameof(codepoints));
        }

        FontMetrics metrics = glyphTypeface.Metrics;
        double designEmHeight = metrics.DesignEmHeight;
        double designLineSpacing = metrics.LineSpacing / designEmHeight;
        double designAscent = Math.Abs(metrics.Ascent) / designEmHeight;

        // Shape every codepoint exactly once; the same runs back both the metrics
        // and the rasterised pixels.
        int n = codepoints.Count;
        // A near-square grid: for 10 codepoints, cols = 3 and rows = ceil(10 / 3) = 4.
        int cols = Math.Max(1, (int)Math.Sqrt(n));
        int rows = (n + cols - 1) / cols;

        var runs = new GlyphRun?[n];
        var naturalInks = new Rect[n];
        var advances = new double[n];
        double inkAscent = 0;
        double inkDescent = 0;
        for (int i = 0; i < n; i++)
        {
            int cp = codepoints[i];
            glyphTypeface.TryGetGlyph((uint)cp, out ushort glyph);

            // Casting to char assumes every codepoint is in the BMP, which the enumerator
            // guarantees.
            var run = new GlyphRun(
                glyphTypeface,
                fontSize,
                ((char)cp).ToString().AsMemory(),
                new[] { glyph },
                new Point(0, 0));

            Rect ink = run.InkBounds;
            naturalInks[i] = ink;
            // Glyphs with no ink, such as spaces, keep a null run and are recorded as invisible
            // later.
            if (ink.Width > 0 || ink.Height > 0)
            {
                runs[i] = run;
                // Ink bounds are in pixels relative to the baseline, with Top negative above it,
                // so -Top is the ascent.
                inkAscent = Math.Max(inkAscent, -ink.Top);
                inkDescent = Math.Max(inkDescent, ink.Bottom);
            }

            // Converts design units to pixels. For example, an advance of 1024 units with a
            // 2048-unit em at 32 px gives 16.
            advances[i] = glyphTypeface.GetGlyphAdvance(glyph) / designEmHeight * fontSize;
        }

        // Take the larger of the font's ascent and the measured ink so every glyph fits.
        double baselineEm = Math.Max(designAscent, inkAscent / fontSize);
        double rowHeightEm = Math.Max(designLineSpacing, baselineEm + inkDescent / fontSize);
        double lineHeight = fontSize * designLineSpacing;
        double cellWidth = fontSize;
        double rowHeight = fontSize * rowHeightEm;

        int width = (int)Math.Ceiling(cellWidth * cols);
        int totalHeight = (int)Math.Ceiling(rowHeight * rows);

        var records = new GlyphRecord[n];
        var layouts = new GlyphLayout[n];

        // At 96 DPI one device-independent unit is one pixel, so the layout coordinates above are
        // pixel coordinates.
        var rtb = new RenderTargetBitmap(new PixelSize(width, totalHeight), new Vector(96, 96));
        using (DrawingContext ctx = rtb.CreateDrawingContext())
        {
            // A black background is needed so the white ink alone defines coverage in the gray
            // image.
            ctx.FillRectangle(Brushes.Black, new Rect(0, 0, width, totalHeight), 0);

            for (int i = 0; i < n; i++)
            {
                int cp = codepoints[i];

                int col = i % cols;
                int row = i / cols;
                double y = row * rowHeight;
                double baseline = y + fontSize * baselineEm;

                // Empty glyphs carry their advance only and an empty ink box;
                // there is nothing to draw.
                GlyphRun? run = runs[i];
                if (run is null)
                {
                    records[i] = GlyphRecord.Invisible(cp, advances[i], lineHeight);
                    layouts[i] = new GlyphLayout(0, 0, new Rect(0, 0, 0, 0));
                    continue;
                }

                double inkWidth = naturalInks[i].Width;
                // Example: at 32 px in column 2 with ink 20 wide, originX = 64 + 16 - 10 = 70.
                double originX = col * cellWidth + cellWidth / 2 - inkWidth / 2;
                records[i] = new GlyphRecord(
                    cp,
                    advances[i],
                    lineHeight,
                    X1: originX,
                    Y1: y,
                    X2: originX + inkWidth,
                    Y2: baseline + naturalInks[i].Bottom);

                run.BaselineOrigin = new Point(originX, baseline);
                ctx.DrawGlyphRun(Brushes.White, run);
                // The ink was measured at (0, 0); moved to the glyph's origin it is a rectangle on
                // the atlas.
                layouts[i] = new GlyphLayout(originX, baseline, naturalInks[i].Translate(new Vector(originX, baseline)));
            }
        }

        byte[] gray = ReadGray(rtb, width, totalHeight);
        return new AtlasBuildResult(gray, width, totalHeight, records, layouts, baselineEm);
    }

    /// <summary>
    /// Extracts the first (blue) channel of a white-on-black bitmap as a gray image.
    /// </summary>
    private static unsafe byte[] ReadGray(RenderTargetBitmap rtb, int width, int height)
    {
        var bgra = new byte[width * height * 4];
        fixed (byte* p = bgra)
        {
            // Stride is width * 4 because the copy is tightly packed BGRA with no row padding.
            rtb.CopyPixels(new PixelRect(0, 0, width, height), (nint)p, bgra.Length, width * 4);
        }

        var gray = new byte[width * height];
        for (int i = 0; i < gray.Length; i++)
        {
            // The glyphs are drawn white on black, so all three colour channels are equal and blue
            // alone is enough.
            gray[i] = bgra[i * 4];
        }

        // The bitmap is disposed here; callers receive only the gray copy and must not use the
        // bitmap afterwards.
        rtb.Dispose();
        return gray;
    }
}

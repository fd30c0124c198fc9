/*
 * Turns a built glyph atlas into two RGBA images. Compute runs SdfTransformer over the atlas
 * coverage, downscales the result by ratio and writes it as a brightened gray image. It then lays
 * out sample lines using the records' advances and draws each glyph through DrawGlyph, which reads
 * the texture via SampleBilinear, indexing Records and Layouts by the same glyph index.
 */
namespace FontExtractor.Services;

/// <summary>
/// Builds the SDF preview: visualises the downscaled SDF texture of the atlas, and
/// reconstructs sample lines through the atlas with bilinear sampling of that texture.
/// </summary>
public static class SdfPreviewBuilder
{
    private const byte Bg = 24;
    private const byte Fg = 250;
    private const int MaxCanvasWidth = 620;
    private const int MaxCanvasHeight = 240;

    public static SdfPreviewPayload Compute(
        AtlasBuildResult atlas,
        int spread,
        int ratio,
        double fontSize,
        IReadOnlyList<string> lines)
    {
        int tw = atlas.Width;
        int th = atlas.Height;
        var sdf = SdfTransformer.Compute(atlas.Gray, tw, th, spread);
        var texture = SdfTransformer.Downscale(sdf, tw, th, ratio);
        // Integer division matches the block count Downscale produces: a 100-pixel-wide atlas with
        // ratio 3 gives a texture 33 pixels wide.
        int aw = tw / ratio;
        int ah = th / ratio;

        byte[] atlasRgba = new byte[aw * ah * 4];
        for (int i = 0; i < aw * ah; i++)
        {
            // Texture values top out at 127, the value SdfTransformer stores for covered pixels,
            // so doubling stretches them to nearly full brightness: 127 becomes 254 and 40 becomes
            // 80.
            byte v = (byte)Math.Min(255, texture[i] * 2);
            int k = i * 4;
            atlasRgba[k] = v; atlasRgba[k + 1] = v; atlasRgba[k + 2] = v; atlasRgba[k + 3] = 255;
        }

        if (lines.Count == 0) lines = new[] { "Aa Bb 123" };
        var byCode = new Dictionary<int, int>(atlas.Records.Count);
        for (int i = 0; i < atlas.Records.Count; i++) byCode[atlas.Records[i].CharCode] = i;

        const double lineGap = 0.3;
        double lineHeight = atlas.Records.Count > 0 ? atlas.Records[0].AdvanceHeight : fontSize * 1.2;
        double naturalWidth = 0;
        foreach (var l in lines)
        {
            double width = 0;
            foreach (char c in l)
                width += byCode.TryGetValue(c, out int gi) ? atlas.Records[gi].AdvanceWidth : fontSize * 0.25;
            naturalWidth = Math.Max(naturalWidth, width);
        }
        double naturalHeight = lines.Count * lineHeight * (1 + lineGap);
        // Fits the text into the canvas limits minus 8 pixels of padding per side. For example, a
        // block 302 wide and 50 high gives min(604/302, 224/50) = 2.
        double scale = Math.Min((MaxCanvasWidth - 16) / Math.Max(1, naturalWidth), (MaxCanvasHeight - 16) / Math.Max(1, naturalHeight));
        // Clamping can overflow the limits: a 2000-wide line would need about 0.3, gets 0.5 and
        // yields a 1016-pixel-wide canvas.
        scale = Math.Clamp(scale, 0.5, 10);

        const int pad = 8;
        int cw = Math.Max(1, (int)Math.Ceiling(naturalWidth * scale)) + pad * 2;
        int ch = Math.Max(1, (int)Math.Ceiling(naturalHeight * scale)) + pad * 2;
        byte[] renderRgba = new byte[cw * ch * 4];
        for (int i = 0; i < cw * ch; i++)
        {
            int k = i * 4;
            renderRgba[k] = Bg; renderRgba[k + 1] = Bg; renderRgba[k + 2] = Bg; renderRgba[k + 3] = 255;
        }

        for (int li = 0; li < lines.Count; li++)
        {
            double penX = pad;
            // Each line starts lineHeight × 1.3 further down, and the baseline sits BaselineEm
            // font sizes below that line top, all in canvas pixels.
            double baselineY = pad + li * lineHeight * (1 + lineGap) * scale + atlas.BaselineEm * fontSize * scale;
            foreach (char c in lines[li])
            {
                if (!byCode.TryGetValue(c, out int gi)) { penX += fontSize * 0.25 * scale; continue; }
                var r = atlas.Records[gi];
                if (double.IsNegativeInfinity(r.X2)) { penX += r.AdvanceWidth * scale; continue; }
                DrawGlyph(renderRgba, cw, ch, texture, aw, ah, atlas, gi, penX, baselineY, scale, spread, ratio);
                penX += r.AdvanceWidth * scale;
            }
        }

        return new SdfPreviewPayload(atlasRgba, aw, ah, renderRgba, cw, ch);
    }

    /// <summary>
    /// Rasterises one glyph into the output canvas: each output pixel maps back into the
    /// atlas cell and takes its brightness from the bilinear-sampled texture.
    /// </summary>
    private static void DrawGlyph(
        byte[] dst, int cw, int ch,
        byte[] tex, int tw, int th,
        AtlasBuildResult atlas, int gi,
        double penX, double baselineY, double scale,
        int spread, int ratio)
    {
        var layout = atlas.Layouts[gi];
        // The ink rectangle is grown by spread + 1 atlas pixels so the distance-field fall-off
        // around the outline is drawn too, and then it is clipped to the atlas.
        double inflation = spread + 1;
        double x0 = Math.Max(0, layout.Ink.X - inflation);
        double y0 = Math.Max(0, layout.Ink.Y - inflation);
        double x1 = Math.Min(atlas.Width, layout.Ink.Right + inflation);
        double y1 = Math.Min(atlas.Height, layout.Ink.Bottom + inflation);

        double dx = penX + (x0 - layout.OriginX) * scale;
        double dy = baselineY + (y0 - layout.BaselineY) * scale;
        double dw = (x1 - x0) * scale;
        double dh = (y1 - y0) * scale;

        int xs = Math.Max(0, (int)Math.Floor(dx));
        int ys = Math.Max(0, (int)Math.Floor(dy));
        int xe = Math.Min(cw, (int)Math.Ceiling(dx + dw));
        int ye = Math.Min(ch, (int)Math.Ceiling(dy + dh));
        for (int y = ys; y < ye; y++)
        {
            for (int x = xs; x < xe; x++)
            {
                // Output pixel centre back through the draw mapping into cell space.
                double cellX = x0 + (x + 0.5 - dx) / scale;
                double cellY = y0 + (y + 0.5 - dy) / scale;
                // Bilinear sample of the texture.
                double v = SampleBilinear(tex, tw, th, cellX / ratio - 0.5, cellY / ratio - 0.5) / 127.0;
                v = Math.Clamp(v, 0, 1);
                // Blends between Bg and Fg, e.g. v = 0.5 gives 24 + 226 × 0.5 = 137.
                byte alpha = (byte)(Bg + (Fg - Bg) * v);
                int off = (y * cw + x) * 4;
                dst[off] = alpha; dst[off + 1] = alpha; dst[off + 2] = alpha; dst[off + 3] = 255;
            }
        }
    }

    private static double SampleBilinear(byte[] tex, int tw, int th, double x, double y)
    {
        // Clamping makes samples outside the texture repeat the edge texels. For example, x = 2.25
        // blends texels 2 and 3 with weights 0.75 and 0.25.
        x = Math.Clamp(x, 0, tw - 1);
        y = Math.Clamp(y, 0, th - 1);
        int x0 = (int)x, y0 = (int)y;
        int x1 = Math.Min(x0 + 1, tw - 1), y1 = Math.Min(y0 + 1, th - 1);
        double fx = x - x0, fy = y - y0;
        double a = tex[y0 * tw + x0] * (1 - fx) + tex[y0 * tw + x1] * fx;
        double b = tex[y1 * tw + x0] * (1 - fx) + tex[y1 * tw + x1] * fx;
        return a * (1 - fy) + b * fy;
    }
}

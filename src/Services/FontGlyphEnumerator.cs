using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;

namespace FontExtractor.Services;

/// <summary>
/// Asks the font itself which scalars it can draw, rather than trusting a static
/// table: a codepoint the font lacks would otherwise ship as tofu.
/// </summary>
public static class FontGlyphEnumerator
{
    /// <summary>
    /// Walks the Unicode scalar range in windows of 65,536 scalars and collects the
    /// scalars the font actually draws.
    /// </summary>
    public static (List<int> Codepoints, int ExcludedAboveBmp) EnumerateMappedCodes(IGlyphTypeface typeface)
    {
        // 0x110000 scalars in windows of 65,536 gives exactly 17 windows.
        const uint windowSize = 65536;
        const uint scalarCount = 0x110000;
        const uint maxBmpCodepoint = 0xFFFF;

        var codepoints = new List<int>();
        int excludedAboveBmp = 0;

        // One buffer, reused for every window, so each window costs a single GetGlyphs call
        // instead of one lookup per scalar.
        var window = new uint[windowSize];

        for (uint windowBase = 0; windowBase < scalarCount; windowBase += windowSize)
        {
            // The final window overruns the scalar range and is truncated, not wrapped.
            int windowUsed = (int)Math.Min(
                windowSize,
                scalarCount - windowBase);

            for (int i = 0; i < windowUsed; i++)
            {
                window[i] = windowBase + (uint)i;
            }

            ushort[] glyphs = typeface.GetGlyphs(window.AsSpan(0, windowUsed));

            for (int i = 0; i < windowUsed; i++)
            {
                // Glyph index 0 is the missing-glyph glyph, meaning the font has no mapping for
                // this scalar.
                if (glyphs[i] == 0)
                {
                    continue;
                }

                uint scalar = windowBase + (uint)i;
                // Drawable scalars above U+FFFF are counted in ExcludedAboveBmp rather than
                // silently dropped, so the caller can report them.
                if (scalar > maxBmpCodepoint)
                {
                    // Glyphs are shaped from a single UTF-16 char, so only the BMP fits.
                    excludedAboveBmp++;
                    continue;
                }

                codepoints.Add((int)scalar);
            }
        }

        codepoints.Sort();
        return (codepoints, excludedAboveBmp);
    }
}

/*
 * Queries SkiaSharp's default font manager for family names and returns them as an array. Blank
 * names are dropped, and names that differ only in case collapse to the first one seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace FontExtractor.Services;

public static class SystemFontLister
{
    /// <summary>Returns all available system font family names, sorted case-insensitively.</summary>
    public static IReadOnlyList<string> GetFontFamilies() =>
        SKFontManager.Default.GetFontFamilies()
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Distinct(StringComparer.InvariantCultureIgnoreCase)
            .OrderBy(f => f, StringComparer.InvariantCultureIgnoreCase)
            .ToArray();
}

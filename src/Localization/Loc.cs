/*
 * Holds the UI strings for Persian and English in two keyed tables and serves them for the
 * language in Current. Setting Current raises Changed only on a real change, so listeners can
 * refresh their text. L looks up a key, and F formats a template with arguments and, for Persian,
 * then turns ASCII digits into Persian ones. Persian is the starting language and the only
 * right-to-left one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FontExtractor.Localization;

public static class Loc
{
    public enum Lang { Fa, En }

    public static event Action? Changed;

    private static Lang _current = Lang.Fa;
    public static Lang Current
    {
        get => _current;
        set
        {
            // The equality guard stops a repeated assignment, e.g. setting Fa while already Fa,
            // from raising Changed and making listeners refresh for nothing.
            if (_current == value) return;
            _current = value;
            Changed?.Invoke();
        }
    }

    public static bool IsRtl => _current == Lang.Fa;

    /// <summary>
    /// Persian table. Its keys mirror the English table, and its {n} placeholders must match the
    /// arguments callers pass to F, because a mismatch falls back to the raw template.
    /// </summary>
    private static readonly Dictionary<string, string> Fa = new()
    {
        ["AppTitle"] = "قلم ساز",
        ["Font"] = "قلم",
        ["FontPlaceholder"] = "انتخاب قلم…",
        ["Preview"] = "پیش‌نمایش",
        ["Size"] = "اندازه (px)",
        ["Bold"] = "ضخیم",
        ["Italic"] = "مورب",
        ["Spread"] = "گسترهٔ لبه (px)",
        ["Ratio"] = "نسبت کوچک‌سازی",
        ["CharMap"] = "نقشهٔ نویسه‌ها",
        ["FromCode"] = "از (کد)",
        ["ToCode"] = "تا (کد)",
        ["Apply"] = "اعمال",
        ["All"] = "همه",
        ["None"] = "هیچ",
        ["Invert"] = "معکوس",
        ["PageLabel"] = "صفحهٔ {0} از {1}",
        ["SelectedCount"] = "{0} از {1} نویسه انتخاب شده",
        ["GlyphsInFont"] = "{0} نویسه در این قلم",
        ["Extract"] = "استخراج",
        ["Exporting"] = "در حال استخراج…",
        ["Ready"] = "آماده",
        ["NoFont"] = "ابتدا یک قلم انتخاب کنید",
        ["NoChars"] = "هیچ نویسه‌ای انتخاب نشده است",
        ["Saved"] = "قلم در «{0}» ذخیره شد",
        ["Cancelled"] = "ذخیره لغو شد",
        ["Error"] = "خطا: {0}",
        ["SaveTitle"] = "محل ذخیرهٔ قلم",
        ["Theme"] = "پوسته",
        ["SystemTheme"] = "سامانه",
        ["LightTheme"] = "روشن",
        ["DarkTheme"] = "تیره",
        ["Language"] = "زبان",
        ["InvalidRange"] = "بازهٔ کد نامعتبر است",
        ["RangeApplied"] = "{0} نویسه در بازه انتخاب شد",
        ["RangeEmpty"] = "هیچ نویسه‌ای در این بازه نیست",
        ["StageRender"] = "ترسیم نویسه‌ها…",
        ["StageSdf"] = "ساخت میدان فاصله…",
        ["StageWrite"] = "نوشتن فایل…",
        ["DebugBitmap"] = "تصویر اشکال‌زدایی",
        ["FontFileDesc"] = "فایل قلم",
        ["SkippedNonBmp"] = "{0} نویسهٔ بالای U+FFFF نادیده گرفته شد",
        ["AtlasInfo"] = "بافت {0}×{1} · {2} نویسه",
        ["PreviewSample"] = "ابجدهوز حطی کلمن سعفص — Aa Bb Cc 123",
        ["ThemeLabel"] = "پوسته: {0}",
        ["Settings"] = "تنظیمات خروجی",
        ["ToggleLanguage"] = "English",
        ["SdfPreview"] = "پیش‌نمایش SDF",
        ["SdfAtlasView"] = "بافت",
        ["SdfRenderView"] = "بازسازی",
        ["SdfInfo"] = "{4} نویسه · بافت {0}×{1} · خروجی {2}×{3}",
        ["SdfEmpty"] = "برای دیدن پیش‌نمایش، نویسه‌هایی انتخاب کنید",
        ["SdfNoFont"] = "ابتدا یک قلم انتخاب کنید",
        ["SdfFailed"] = "ساخت پیش‌نمایش ناموفق بود",
        ["SdfCappedSize"] = "پیش‌نمایش در اندازهٔ {0}",
        ["SdfCappedCount"] = "فقط {0} نویسهٔ نخست",
    };

    /// <summary>
    /// English table. A key missing here is not looked up in the Persian table, since L only reads
    /// the table of the current language.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["AppTitle"] = "FontExtractor",
        ["Font"] = "Font",
        ["FontPlaceholder"] = "Select a font…",
        ["Preview"] = "Preview",
        ["Size"] = "Size (px)",
        ["Bold"] = "Bold",
        ["Italic"] = "Italic",
        ["Spread"] = "SDF spread (px)",
        ["Ratio"] = "Downscale ratio",
        ["CharMap"] = "Character map",
        ["FromCode"] = "From (code)",
        ["ToCode"] = "To (code)",
        ["Apply"] = "Apply",
        ["All"] = "All",
        ["None"] = "None",
        ["Invert"] = "Invert",
        ["PageLabel"] = "Page {0} of {1}",
        ["SelectedCount"] = "{0} of {1} characters selected",
        ["GlyphsInFont"] = "{0} characters in this font",
        ["Extract"] = "Extract",
        ["Exporting"] = "Exporting…",
        ["Ready"] = "Ready",
        ["NoFont"] = "Select a font first",
        ["NoChars"] = "No characters selected",
        ["Saved"] = "Font saved to “{0}”",
        ["Cancelled"] = "Save cancelled",
        ["Error"] = "Error: {0}",
        ["SaveTitle"] = "Choose where to save the font",
        ["Theme"] = "Theme",
        ["SystemTheme"] = "System",
        ["LightTheme"] = "Light",
        ["DarkTheme"] = "Dark",
        ["Language"] = "Language",
        ["InvalidRange"] = "Invalid code range",
        ["RangeApplied"] = "{0} characters selected in range",
        ["RangeEmpty"] = "No characters in this range",
        ["StageRender"] = "Rendering glyphs…",
        ["StageSdf"] = "Building distance field…",
        ["StageWrite"] = "Writing file…",
        ["DebugBitmap"] = "Debug bitmap",
        ["FontFileDesc"] = "Font file",
        ["SkippedNonBmp"] = "{0} characters above U+FFFF were skipped",
        ["AtlasInfo"] = "Texture {0}×{1} · {2} glyphs",
        ["PreviewSample"] = "Aa Bb Cc 123 — ابجدهوز حطی کلمن سعفص",
        ["ThemeLabel"] = "Theme: {0}",
        ["Settings"] = "Export settings",
        ["ToggleLanguage"] = "فارسی",
        ["SdfPreview"] = "SDF preview",
        ["SdfAtlasView"] = "Atlas",
        ["SdfRenderView"] = "Reconstruction",
        ["SdfInfo"] = "{4} glyphs · atlas {0}×{1} · output {2}×{3}",
        ["SdfEmpty"] = "Select characters to see the SDF preview",
        ["SdfNoFont"] = "Select a font first",
        ["SdfFailed"] = "Failed to build the preview",
        ["SdfCappedSize"] = "preview rendered at size {0}",
        ["SdfCappedCount"] = "first {0} glyphs only",
    };

    /// <summary>
    /// Reads the current language's table. An unknown key returns the key itself, e.g. L("Foo")
    /// yields "Foo", so a missing entry shows up as its name instead of null.
    /// </summary>
    public static string L(string key) =>
        (_current == Lang.Fa ? Fa : En).GetValueOrDefault(key) ?? key;

    /// <summary>Localized format, with digits localized in Persian.</summary>
    public static string F(string key, params object[] args)
    {
        // If the key is unknown, the key text itself becomes the format string.
        var format = L(key);
        try
        {
            // Digits are converted after formatting, so ASCII digits inside the arguments change
            // too. In Persian, F("PageLabel", 2, 5) puts U+06F2 and U+06F5 in place of 2 and 5,
            // and any digits in a file name are converted as well.
            var s = string.Format(CultureInfo(_current), format, args);
            return _current == Lang.Fa ? ToPersianDigits(s) : s;
        }
        catch (FormatException)
        {
            // Thrown when a placeholder index has no matching argument. For example, SdfInfo uses
            // {4} and needs five arguments. The untouched template is returned instead of failing.
            return format;
        }
    }

    /// <summary>A number with UI-culture digits (Persian shapes for Persian).</summary>
    public static string Num(int value) =>
        _current == Lang.Fa ? ToPersianDigits(value.ToString()) : value.ToString();

    /// <summary>
    /// Maps each ASCII digit to the matching Extended Arabic-Indic digit by its offset from U+06F0,
    /// e.g. '7' becomes U+06F7. Every other character is copied unchanged, so the length stays the
    /// same.
    /// </summary>
    public static string ToPersianDigits(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            sb.Append(c is >= '0' and <= '9' ? (char)(0x06F0 + (c - '0')) : c);
        return sb.ToString();
    }

    /// <summary>
    /// Reverse mapping that accepts both Extended Arabic-Indic (U+06F0–U+06F9) and Arabic-Indic
    /// (U+0660–U+0669) digits, e.g. U+0663 becomes '3'. Other characters are left unchanged.
    /// </summary>
    public static string ToAsciiDigits(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            sb.Append(c is >= '\u06F0' and <= '\u06F9' ? (char)('0' + (c - 0x06F0))
                    : c is >= '\u0660' and <= '\u0669' ? (char)('0' + (c - 0x0660))
                    : c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Both branches return the invariant culture, so formatting inside F is identical for each
    /// language and only the later digit conversion differs.
    /// </summary>
    private static CultureInfo CultureInfo(Lang lang) =>
        lang == Lang.Fa ? System.Globalization.CultureInfo.InvariantCulture
                        : System.Globalization.CultureInfo.InvariantCulture;
}

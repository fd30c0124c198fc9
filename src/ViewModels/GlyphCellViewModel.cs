/*
 * View-model for one cell of the glyph grid. It derives display text, a hex label and a blank flag
 * from a code point, and reports selection changes through ObservableObject.
 */
using Avalonia.Media;
using FontExtractor.Services;
using System;

namespace FontExtractor.ViewModels;

public sealed class GlyphCellViewModel : ObservableObject
{
    private bool _isSelected;

    public GlyphCellViewModel(int code, string fontFamily)
    {
        Code = code;
        // Throws for surrogate values and codes past 0x10FFFF. Codes above 0xFFFF become a
        // two-char surrogate pair.
        Ch = char.ConvertFromUtf32(code);
        FamilyName = fontFamily;
        // X4 pads to at least four hex digits: 65 gives U+0041, and 0x1F600 gives U+1F600.
        HexCode = "U+" + code.ToString("X4");
        IsBlank = char.IsControl(Ch, 0) || char.IsWhiteSpace(Ch, 0);
    }

    public int Code { get; }
    public string Ch { get; }
    public string FamilyName { get; }
    public string HexCode { get; }
    public string ToolTip => HexCode + "  " + Ch;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    /// <summary>True when the codepoint is a control or whitespace character.</summary>
    public bool IsBlank { get; }

    /// <summary>Slightly faded cell overlay for non-printing characters.</summary>
    public double CellOpacity => IsBlank ? 0.45 : 1;
}

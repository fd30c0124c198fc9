/*
 * Writes glyph metrics and a pixel buffer to a binary stream. The layout is a header, then one
 * fixed-size record per GlyphRecord, then the raw pixel bytes. Write checks the buffer size before
 * anything is written, then emits each part in order through a BinaryWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FontExtractor.Services;

public sealed record GlyphRecord(
    int CharCode,
    double AdvanceWidth,
    double AdvanceHeight,
    double X1,
    double Y1,
    double X2,
    double Y2)
{
    /// <summary>
    /// Box runs from (0, 0) to negative infinity on both axes, so it encloses no area and only the
    /// advances carry data.
    /// </summary>
    public static GlyphRecord Invisible(int charCode, double advanceWidth, double advanceHeight) =>
        new(charCode, advanceWidth, advanceHeight, 0, 0, double.NegativeInfinity, double.NegativeInfinity);
}

public static class FontArchive
{
    public const string Magic = "FONTV0_2";

    public static void Write(
        Stream stream,
        int sourceWidth,
        int sourceHeight,
        byte fontSize,
        byte ratio,
        IReadOnlyList<GlyphRecord> glyphs,
        byte[] pixels,
        int pixelWidth,
        int pixelHeight)
    {
        // One byte per pixel: a 256 by 128 image needs exactly 32768 bytes, and any other length
        // throws before the stream is touched.
        if (pixels.Length != pixelWidth * pixelHeight)
            throw new ArgumentException("Pixel buffer size does not match pixel dimensions.");

        // leaveOpen keeps the caller's stream usable after the writer is disposed.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        // The magic goes out as a length-prefixed UTF-8 string, followed by a one-byte flag,
        // 4-byte ints, then single bytes for size and ratio.
        writer.Write(Magic);
        writer.Write(true);
        writer.Write(sourceWidth);
        writer.Write(sourceHeight);
        writer.Write(glyphs.Count);
        writer.Write(fontSize);
        writer.Write(ratio);

        foreach (var glyph in glyphs)
        {
            // Each record is 50 bytes: a 16-bit code, where higher code points keep only their low
            // 16 bits, then six 8-byte doubles.
            writer.Write((ushort)glyph.CharCode);
            writer.Write(glyph.AdvanceWidth);
            writer.Write(glyph.AdvanceHeight);
            writer.Write(glyph.X1);
            writer.Write(glyph.Y1);
            writer.Write(glyph.X2);
            writer.Write(glyph.Y2);
        }

        // Pixels follow with no length prefix.
        writer.Write(pixels);
        writer.Flush();
    }
}

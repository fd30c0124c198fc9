/*
 * Tests without a window for the pure pieces: the signed distance transform and its downscaler,
 * the binary archive writer, and the localisation tables. They pin exact bytes and layouts, so a
 * change to rounding, record size or field order fails here. The localisation test reads the
 * private Fa and En dictionaries by reflection to check that they stay in step.
 */
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using FontExtractor.Localization;
using FontExtractor.Services;
using Xunit;

namespace FontExtractor.Tests;

public class RulesTests
{
    [Fact]
    public void Sdf_stores_127_on_ink_and_falls_to_0_at_the_spread()
    {
        // A 9×9 grid with one ink pixel at the centre (4,4), a value of 128 in the corner, and a
        // spread of 4.
        var source = new byte[9 * 9];
        source[4 * 9 + 4] = 255;
        source[0] = 128;

        var sdf = SdfTransformer.Compute(source, 9, 9, 4);

        // The ink pixel stores 127, the midpoint, not 255.
        Assert.Equal(127, sdf[4 * 9 + 4]);
        // Distance 2: 1 − (2 + 4) / 8 = 0.25 of 255; distance √5 at offset (2, 1): 0.2205.
        Assert.Equal(63, sdf[4 * 9 + 2]);
        // 0.25 × 255 = 63.75 is stored as 63 and 0.2205 × 255 ≈ 56.2 as 56, so fractions are
        // truncated, not rounded.
        Assert.Equal(56, sdf[3 * 9 + 2]);
        // At distance 4, equal to the spread, 1 − (4 + 4) / 8 = 0.
        Assert.Equal(0, sdf[4 * 9 + 0]);
        // 128 is not ink, so the corner is 0 rather than 127.
        Assert.Equal(0, sdf[0]);
        // Width 9, height 8 and spread 8 must be rejected with an ArgumentException for this
        // 81-byte source.
        Assert.Throws<ArgumentException>(() => SdfTransformer.Compute(source, 9, 8, 8));
    }

    [Fact]
    public void Downscale_averages_whole_blocks_and_drops_trailing_pixels()
    {
        byte[] sdf =
        {
            0, 2, 1, 1, 200,
            1, 1, 0, 0, 200,
            9, 9, 9, 9, 200,
        };

        // With factor 2 only whole 2×2 blocks count, so the fifth column and third row are
        // dropped; the blocks sum to 4 and 2, averaging 1 and 0.5, and both come out as 1, so a
        // half is not truncated.
        Assert.Equal(new byte[] { 1, 1 }, SdfTransformer.Downscale(sdf, 5, 3, 2));
    }

    [Fact]
    public void Archive_writes_the_header_one_50_byte_record_a_glyph_then_the_pixels()
    {
        // One visible glyph with six double metrics and one invisible space.
        var glyphs = new[] { new GlyphRecord('A', 10, 20, 1, 2, 3, 4), GlyphRecord.Invisible(' ', 5, 20) };
        using var stream = new MemoryStream();

        FontArchive.Write(stream, 64, 32, 24, 4, glyphs, new byte[] { 1, 2, 3, 4, 5, 6 }, 3, 2);

        // The header is 24 bytes: the string "FONTV0_2" takes a length byte plus 8 characters,
        // then 1 boolean byte, three 4-byte ints and two bytes. Each glyph record is 50 bytes, a
        // 2-byte code plus six 8-byte doubles. Last come the 6 pixel bytes, matching 3×2.
        Assert.Equal(24 + 2 * 50 + 6, stream.Length);
        stream.Position = 0;
        var reader = new BinaryReader(stream, Encoding.UTF8);
        Assert.Equal(("FONTV0_2", true, 64, 32, 2, (byte)24, (byte)4),
            (reader.ReadString(), reader.ReadBoolean(), reader.ReadInt32(), reader.ReadInt32(),
             reader.ReadInt32(), reader.ReadByte(), reader.ReadByte()));
        Assert.Equal((ushort)'A', reader.ReadUInt16());
        Assert.Equal(new[] { 10.0, 20, 1, 2, 3, 4 }, Enumerable.Range(0, 6).Select(_ => reader.ReadDouble()));
        Assert.Equal((ushort)' ', reader.ReadUInt16());
        // Five pixel bytes do not match the 3×2 size, so the write must be rejected.
        Assert.Throws<ArgumentException>(() =>
            FontArchive.Write(new MemoryStream(), 64, 32, 24, 4, glyphs, new byte[5], 3, 2));
    }

    [Fact]
    public void Loc_formats_persian_digits_and_both_tables_hold_the_same_keys_and_placeholders()
    {
        Loc.Current = Loc.Lang.Fa;
        // In Persian, F writes plain integer arguments such as 12 and 30 in Persian digits.
        Assert.Equal("صفحهٔ ۱۲ از ۳۰", Loc.F("PageLabel", 12, 30));

        Dictionary<string, string> Table(string name) => (Dictionary<string, string>)
            typeof(Loc).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var fa = Table("Fa");
        var en = Table("En");
        Assert.Equal(fa.Keys.Order(), en.Keys.Order());
        foreach (var key in fa.Keys)
        {
            // Collects single-digit placeholders such as {0}, so both translations of a key must
            // use the same argument slots.
            IEnumerable<string> Holes(string text) => Regex.Matches(text, @"\{\d\}").Select(m => m.Value).Order();
            Assert.Equal(Holes(fa[key]), Holes(en[key]));
        }
    }
}

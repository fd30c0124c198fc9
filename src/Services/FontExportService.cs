using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace FontExtractor.Services;

/// <summary>
/// Outcome of an export run, used by the UI to explain what was produced.
/// </summary>
public sealed record ExportResult(
    string FilePath,
    string DebugBitmapPath,
    int GlyphCount,
    int SourceWidth,
    int SourceHeight,
    int PixelWidth,
    int PixelHeight);

/// <summary>
/// Orchestrates an export: pick a destination, rasterise the atlas on the UI
/// thread, then compute the SDF and write the container off the UI thread.
/// </summary>
public static class FontExportService
{
    /// <summary>Extension of exported font files.</summary>
    public const string FontExtension = "font";

    /// <summary>The file name suggested in the save dialog.</summary>
    public static string FontName = "قلم";

    /// <summary>Preview image of the reduced SDF; never part of the font itself.</summary>
    public const string DebugBitmapName = "قلم-debug.png";

    /// <summary>
    /// Returns null only when the user cancels the save dialog; otherwise runs every stage and
    /// reports progress at 5, 45, 85 and 100 percent.
    /// </summary>
    public static async Task<ExportResult?> ExportAsync(
        Window owner,
        IGlyphTypeface glyphTypeface,
        IReadOnlyList<int> codepoints,
        double fontSize,
        int spread,
        int ratio,
        IProgress<ExportStage> progress)
    {
        var storage = owner.StorageProvider;
        // Checked before any work so a platform without a save dialog fails early with a clear
        // message rather than partway through.
        if (!storage.CanSave)
        {
            throw new InvalidOperationException(
                "The current platform cannot show a save-file dialog.");
        }

        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localization.Loc.L("SaveTitle"),
            SuggestedFileName = FontName,
            DefaultExtension = FontExtension,
            FileTypeChoices = new[]
            {
                new FilePickerFileType(Localization.Loc.L("FontFileDesc"))
                {
                    Patterns = new[] { "*." + FontExtension },
                },
            },
            ShowOverwritePrompt = true,
        });

        if (file is null)
        {
            // Cancelled dialog: nothing has been rendered or written yet.
            return null;
        }

        progress.Report(new ExportStage("StageRender", 5));

        // Rasterising uses the platform text shaper, so it belongs on the UI thread.
        var atlas = await Dispatcher.UIThread.InvokeAsync(
            () => GlyphAtlasBuilder.Build(glyphTypeface, codepoints, fontSize),
            DispatcherPriority.Default);

        progress.Report(new ExportStage("StageSdf", 45));

        (byte[] pixels, int pixelWidth, int pixelHeight) = await Task.Run(() =>
        {
            byte[] distance = SdfTransformer.Compute(atlas.Gray, atlas.Width, atlas.Height, spread);
            byte[] down = SdfTransformer.Downscale(distance, atlas.Width, atlas.Height, ratio);
            // Ratio must be at least 1. Integer division drops leftover pixels, e.g. a 1001-wide
            // atlas at ratio 4 gives 250 columns.
            return (down, atlas.Width / ratio, atlas.Height / ratio);
        });

        progress.Report(new ExportStage("StageWrite", 85));

        await using (Stream stream = await file.OpenWriteAsync())
        {
            // Truncates the destination so no bytes from a longer previous file remain after the
            // new content.
            stream.SetLength(0);
            // The casts truncate: the font size loses its fraction, and both values must stay
            // below 256 to survive the byte conversion.
            FontArchive.Write(
                stream,
                sourceWidth: atlas.Width,
                sourceHeight: atlas.Height,
                fontSize: (byte)fontSize,
                ratio: (byte)ratio,
                atlas.Records,
                pixels,
                pixelWidth,
                pixelHeight);
        }

        // Written after the font file is closed, so a failure here cannot affect the exported
        // font.
        string debugPath = SaveDebugBitmap(pixels, pixelWidth, pixelHeight);

        progress.Report(new ExportStage("Ready", 100));

        return new ExportResult(
            FilePath: file.Path.LocalPath,
            DebugBitmapPath: debugPath,
            GlyphCount: codepoints.Count,
            SourceWidth: atlas.Width,
            SourceHeight: atlas.Height,
            PixelWidth: pixelWidth,
            PixelHeight: pixelHeight);
    }

    /// <summary>
    /// Writes the reduced SDF beside the executable so the result can be inspected.
    /// The on-disk font never contains it.
    /// </summary>
    private static unsafe string SaveDebugBitmap(byte[] gray, int width, int height)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, DebugBitmapName);
            using var bitmap = new WriteableBitmap(
                new PixelSize(width, height),
                new Vector(96, 96),
                PixelFormat.Bgra8888,
                AlphaFormat.Opaque);
            using (ILockedFramebuffer framebuffer = bitmap.Lock())
            {
                byte* dst = (byte*)framebuffer.Address;
                // The gray buffer must hold at least width * height bytes. Equal B, G and R with
                // opaque alpha gives a gray pixel.
                for (int i = 0; i < width * height; i++)
                {
                    byte v = gray[i];
                    dst[i * 4 + 0] = v;
                    dst[i * 4 + 1] = v;
                    dst[i * 4 + 2] = v;
                    dst[i * 4 + 3] = 255;
                }
            }
            bitmap.Save(path);
            return path;
        }
        catch
        {
            // Debug aid only; a failure here must never fail the real export.
            return string.Empty;
        }
    }
}

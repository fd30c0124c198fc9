namespace FontExtractor.Services;

/// <summary>
/// Pixel payloads for the SDF preview: the atlas's downscaled SDF texture and a sample
/// text rendered through the atlas, both as RGBA bytes.
/// </summary>
public sealed record SdfPreviewPayload(
    byte[] AtlasRgba,
    int AtlasWidth,
    int AtlasHeight,
    byte[] RenderRgba,
    int RenderWidth,
    int RenderHeight);

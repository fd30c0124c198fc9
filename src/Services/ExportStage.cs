/*
 * Immutable record pairing a string stage key with a double percent.
 */
namespace FontExtractor.Services;

public sealed record ExportStage(string StageKey, double Percent);

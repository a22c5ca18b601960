/*
 * Bundles before-and-after macro and combo counts with an optional backup path.
 */
namespace CyviRio.Engine.Profiles;

internal sealed record ConversionReport(
	int Profiles, int MacrosBefore, int CombosBefore, int MacrosAfter, int CombosAfter,
	int Merged, int Renamed, int Reidentified, int Dropped, string? BackupDir);

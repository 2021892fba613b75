namespace Norrebex.Core.Services;

/// <summary>Outcome of a legacy storage conversion run.</summary>
public sealed record LegacyConversionResult(int Converted, int Skipped, bool Completed);

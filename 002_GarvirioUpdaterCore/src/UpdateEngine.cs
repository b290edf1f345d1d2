namespace Garvirio.Updater.Core;

/// <summary>
/// Fraction is null when progress cannot be measured.
/// </summary>
public sealed record UpdateStatus(string Message, double? Fraction = null, string? Detail = null);
public sealed record UpdateResult(int Updated, int Deleted, long Bytes);

/*
 * Immutable records for campus hotlines, each with a name, an optional description, numbers and a
 * verified flag, plus who verified the directory and when.
 */
namespace MIRALOR.OneStop.Core.Models;

/// <summary>
/// Verified campus response numbers.
/// </summary>
public sealed record HotlineDirectory
{
    /// <summary>Date the numbers were last confirmed, for example "2025".</summary>
    public string? VerifiedOn { get; init; }
    public string? VerifiedBy { get; init; }

    public IReadOnlyList<HotlineEntry> Hotlines { get; init; } = [];
}

public sealed record HotlineEntry
{
    public required string Name { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// An entry may list several numbers, or none when the list is left at its default.
    /// </summary>
    public IReadOnlyList<string> Numbers { get; init; } = [];

    /// <summary>
    /// False until the number has been confirmed.
    /// </summary>
    public bool Verified { get; init; }
}

/*
 * Immutable records holding the Mission and Vision section: headline text, optional value and
 * framework groups, titled goals, and approval and source details.
 */
namespace MIRALOR.OneStop.Core.Models;

/// <summary>
/// The Mission and Vision section. Values and the framework are separate
/// groups rather than rows of one table.
/// </summary>
public sealed record MissionVisionContent
{
    public string Heading { get; init; } = "Harbor Bay College";
    /// <summary>
    /// Empty strings rather than null, so the text fields can be read without null checks.
    /// </summary>
    public string Tagline { get; init; } = "";
    public string Vision { get; init; } = "";
    public string Mission { get; init; } = "";

    /// <summary>
    /// Null when the section has no such group.
    /// </summary>
    public StatementGroup? CoreValues { get; init; }
    public StatementGroup? Framework { get; init; }
    public IReadOnlyList<GoalStatement> Goals { get; init; } = [];

    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool Approved { get; init; }
    public string? Source { get; init; }
    public string? RetrievedOn { get; init; }
}

public sealed record StatementGroup
{
    public required string Heading { get; init; }
    public string? Description { get; init; }
    public IReadOnlyList<string> Items { get; init; } = [];
}

public sealed record GoalStatement
{
    public required string Title { get; init; }
    public required string Text { get; init; }
}

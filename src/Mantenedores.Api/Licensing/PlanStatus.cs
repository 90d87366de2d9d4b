using Mantenedores.Core.Licensing;

namespace Mantenedores.Api.Licensing;

/// <summary>Table selection of the free plan (only relevant when LIMITED).</summary>
public sealed record FreeSelection(string Connection, IReadOnlyList<string> Tables, DateTimeOffset? LockedAt);

/// <summary>License state as the front end knows it.</summary>
public sealed record PlanStatus(Plan Plan, PlanLimits Limits, LicenseInfo License, string Source, string? LicenseError,
                                bool InGrace, DateTimeOffset? GraceUntil, DateTimeOffset? TrialEndsAt, bool TrialAvailable,
                                IReadOnlyList<string> RequiresBusiness, FreeSelection Selection, string? FreeConnection)
{
    /// <summary>The limited plan cannot operate until it picks the tables; Business (no limits) never blocks.</summary>
    public bool NeedsTableSelection => Limits.Tables is not null && FreeConnection is not null && Selection.Tables.Count == 0;
}

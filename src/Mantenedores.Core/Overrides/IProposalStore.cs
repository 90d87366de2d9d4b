namespace Mantenedores.Core.Overrides;

/// <summary>Persistence for suggestions, per host connection.</summary>
public interface IProposalStore
{
    /// <summary>A connection's suggestions, optionally filtered on status.</summary>
    Task<IReadOnlyList<OverrideProposal>> ListAsync(string connection, string? status, CancellationToken ct);

    /// <summary>
    /// Looks up by id alone, with no connection, unlike ListAsync.
    /// </summary>
    Task<OverrideProposal?> GetAsync(string id, CancellationToken ct);

    /// <summary>Inserts a new suggestion, or updates one by id.</summary>
    Task SaveAsync(OverrideProposal proposal, CancellationToken ct);

    /// <summary>Removes a connection's suggestions outright.</summary>
    Task DeleteAllAsync(string connection, CancellationToken ct);
}

/// <summary>Lifecycle states of a suggestion.</summary>
public static class ProposalStatus
{
    /// <summary>
    /// Statuses are these lowercase strings. ListAsync takes one of them as its filter, or null for
    /// all.
    /// </summary>
    public const string Pending = "pending";
    public const string Accepted = "accepted";
    public const string Discarded = "discarded";
}

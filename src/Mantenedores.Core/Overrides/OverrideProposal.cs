namespace Mantenedores.Core.Overrides;

/// <summary>
/// Propuesta de override enviada por un revisor.
/// Queda pendiente hasta que un administrador la aprueba: ahí se aplica al JSON.
/// Si se rechaza, no cambia nada.
/// </summary>
public sealed record OverrideProposal
{
    /// <summary>Id generado al crear la propuesta.</summary>
    public required string Id { get; init; }

    /// <summary>
    /// Together with Schema and Table, this names the table the proposed change targets.
    /// </summary>
    public required string Connection { get; init; }
    public required string Schema { get; init; }
    public required string Table { get; init; }

    /// <summary>Cambios que se aplicarán si se aprueba.</summary>
    public required TableOverride Value { get; init; }

    /// <summary>Motivo indicado por quien propone.</summary>
    public string? Reason { get; init; }

    /// <summary>Usuario que creó la propuesta.</summary>
    public string? CreatedBy { get; init; }

    /// <summary>
    /// This is not required, so if left unset it keeps the default DateTimeOffset value.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>pending | accepted | discarded (<see cref="ProposalStatus"/>).</summary>
    public string Status { get; init; } = ProposalStatus.Pending;

    /// <summary>Usuario que aprobó o rechazó.</summary>
    public string? ResolvedBy { get; init; }

    public DateTimeOffset? ResolvedAt { get; init; }
}

/// <summary>Almacén vacío: no lista propuestas y no permite guardarlas.</summary>
public sealed class NoProposalStore : IProposalStore
{
    public Task<IReadOnlyList<OverrideProposal>> ListAsync(string? connection, string? status, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<OverrideProposal>>(System.Array.Empty<OverrideProposal>());

    /// <summary>
    /// This always returns null, so callers must treat every id as not found.
    /// </summary>
    public Task<OverrideProposal?> GetAsync(string id, CancellationToken ct = default)
        => Task.FromResult<OverrideProposal?>(null);

    /// <summary>
    /// This throws as soon as it is called rather than returning a faulted task, so code that keeps
    /// the task to await later fails at the call itself.
    /// </summary>
    public Task SaveAsync(OverrideProposal proposal, CancellationToken ct = default)
        => throw new System.NotSupportedException("Este almacén no guarda propuestas.");

    /// <summary>
    /// This completes without doing anything, since this store never keeps proposals.
    /// </summary>
    public Task DeleteAllAsync(string connection, CancellationToken ct = default)
        => Task.CompletedTask;
}

/*
 * Holds a proposed table override for one schema and table.
 */
namespace Mantenedores.Api.Endpoints;

/// <summary>
/// Only Reason is nullable.
/// </summary>
public sealed record ProposalRequest(
    string Schema, string Table,
    Core.Overrides.TableOverride Value, string? Reason);

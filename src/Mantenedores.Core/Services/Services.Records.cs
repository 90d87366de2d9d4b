/*
 * Records passed between services: a live connection with its provider and schema, a connection
 * test outcome, and a schema diff with override problems.
 */
using Mantenedores.Core.Connections;
using Mantenedores.Core.Overrides;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Services;

public sealed record ConnectionContext(
    ConnectionDefinition Definition,
    IDatabaseProvider Provider,
    DatabaseSchema Schema,
    DatabaseSchema? Labels = null)
{
    /// <summary>
    /// Falls back to Schema when no separate Labels schema was given, so there is always one to
    /// label from.
    /// </summary>
    public DatabaseSchema LabelSchema => Labels ?? Schema;
}

public sealed record ConnectionTestResult(int Tables, ServerInfo Server);

public sealed record SchemaDiffResult(
    DateTimeOffset Since,
    string AcceptedBy,
    IReadOnlyList<SchemaChange> Changes,
    IReadOnlyList<string> OverrideWarnings,
    IReadOnlyList<OverrideTable> OrphanOverrides);

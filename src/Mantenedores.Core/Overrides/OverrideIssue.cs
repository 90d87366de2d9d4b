namespace Mantenedores.Core.Overrides;

/// <summary>Override descartado: la tabla, el campo y el motivo.</summary>
public sealed record OverrideIssue(string Schema, string Table, string Field, string Message) {
    /// <summary>
    /// One line per issue, as schema.table · field: message.
    /// </summary>
    public override string ToString() => $"{Schema}.{Table} · {Field}: {Message}";
}

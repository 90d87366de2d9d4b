namespace Mantenedores.Core.Audit;

/// <summary>
/// A row of the audit log: who changed what and when, with the row's prior state and, where applicable, the one
/// that was saved, and the key identifying the row.
/// </summary>
public sealed record AuditEntry
{
    public long Id
    {
        get;
        init;
    }

    public DateTimeOffset At
    {
        get;
        init;
    }

    /// <summary>
    /// The user who performed the write; <c>null</c> when none is known.
    /// </summary>
    public string? User
    {
        get;
        init;
    }

    /// <summary>
    /// Connection, Schema and Table together name the audited table, the same triple that
    /// AuditQuery.AllowedTables lists.
    /// </summary>
    public required string Connection
    {
        get;
        init;
    }

    public required string Schema
    {
        get;
        init;
    }

    public required string Table
    {
        get;
        init;
    }

    /// <summary>
    /// This decides which values may be absent: an insert has no prior state and a delete has no
    /// saved one.
    /// </summary>
    public AuditOperation Operation
    {
        get;
        init;
    }

    /// <summary>
    /// The key of the row as text; <c>null</c> when there is none.
    /// </summary>
    public string? RowKey
    {
        get;
        init;
    }

    /// <summary>
    /// The row values before the change; <c>null</c> on an <see cref="AuditOperation.Create"/>.
    /// </summary>
    public string? OldValues
    {
        get;
        init;
    }

    /// <summary>
    /// The row values as they were saved; <c>null</c> on a <see cref="AuditOperation.Delete"/>.
    /// </summary>
    public string? NewValues
    {
        get;
        init;
    }
}

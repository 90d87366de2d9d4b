namespace Mantenedores.Core.Audit;

/// <summary>A filter plus pagination over the audit log. Every filter is optional; the authorized connections
/// and tables delimit what the caller can read.
/// </summary>
public sealed record AuditQuery
{
    /// <summary>
    /// This is the upper bound for PageSize; the default of 50 stays below it.
    /// </summary>
    public const int MaxPageSize = 200;

    public string? Connection
    {
        get;
        init;
    }

    public string? Schema
    {
        get;
        init;
    }

    public string? Table
    {
        get;
        init;
    }

    public string? RowKey
    {
        get;
        init;
    }

    public string? User
    {
        get;
        init;
    }

    public AuditOperation? Operation
    {
        get;
        init;
    }

    public DateTimeOffset? From
    {
        get;
        init;
    }

    public DateTimeOffset? To
    {
        get;
        init;
    }

    /// <summary>
    /// Pages are one-based, so the default is the first page.
    /// </summary>
    public int Page
    {
        get;
        init;
    } = 1;

    public int PageSize
    {
        get;
        init;
    } = 50;

    /// <summary>The connections that the caller can see.</summary>
    public IReadOnlyList<string>? AllowedConnections
    {
        get;
        init;
    }

    /// <summary>Authorized (Connection, Schema, Table) combinations; <c>null</c> is everything authorized.</summary>
    public IReadOnlyList<AuditTable>? AllowedTables
    {
        get;
        init;
    }

    /// <summary>Whether the total number of entries is calculated.</summary>
    public bool CountTotal
    {
        // This defaults to true. Setting it to false lets a caller skip counting the matching
        // entries.
        get;
        init;
    } = true;
}

using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Security;
using System.Globalization;
using System.Text.Json;

namespace Mantenedores.Core.Audit;

/// <summary>A table the audit records activities for — the option it is offered under.</summary>
public sealed record AuditTable(string Connection, string Schema, string Table);

/// <summary>One page of audit entries.</summary>
public sealed record AuditPage(IReadOnlyList<AuditEntry> Entries, long Total, int Page, int PageSize);

/// <summary>Persistence for the audit journal.</summary>
public interface IAuditStore
{
    Task WriteAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct);

    Task<AuditPage> QueryAsync(AuditQuery query, CancellationToken ct);

    Task<IReadOnlyList<AuditTable>> TablesAsync(CancellationToken ct);

    /// <summary>
    /// The service passes UtcNow minus RetentionDays as the cutoff.
    /// </summary>
    Task<int> PurgeAsync(DateTimeOffset before, CancellationToken ct);
}

/// <summary>Stores nothing, finds nothing — records are dropped, queries are empty.</summary>
public sealed class NoAuditStore : IAuditStore
{
    public Task WriteAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Echoes the requested page size, but always reports page 1 with a total of 0.
    /// </summary>
    public Task<AuditPage> QueryAsync(AuditQuery query, CancellationToken ct)
        => Task.FromResult(new AuditPage(Array.Empty<AuditEntry>(), 0, 1, query.PageSize));
    public Task<IReadOnlyList<AuditTable>> TablesAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<AuditTable>>(Array.Empty<AuditTable>());
    public Task<int> PurgeAsync(DateTimeOffset before, CancellationToken ct) => Task.FromResult(0);
}

/// <summary>Appsettings section <c>Audit</c>.</summary>
public sealed class AuditOptions
{
    public const string Section = "Audit";

    /// <summary>Whether activities are recorded; off → nothing is recorded.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Days an entry is kept before it is purged. 0 or less → entries are kept.
    /// </summary>
    public int RetentionDays { get; set; } = 365;

    /// <summary>How often the worker checks for expired entries. 0 → never.</summary>
    public int PurgeIntervalHours { get; set; } = 24;
}

/// <summary>
/// Value handling for the audit: which identifies a row across inserts,
/// updates and deletes, and what a change is worth recording.
/// </summary>
public static class AuditValues
{
    /// <summary>
    /// Web defaults are shared by every Serialize call, so before and after values are compared as
    /// the same kind of text.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The stable presentation of a row's primary key — keys sorted by name, so
    /// the same logical key always serializes identically, and URL-escaped.
    /// </summary>
    public static string? Key(IEnumerable<KeyValuePair<string, string>> pk) =>
        string.Join("&", pk.OrderBy(kv => kv.Key.ToLowerInvariant(), StringComparer.Ordinal)
            .Select(kv => Uri.EscapeDataString(kv.Key.ToLowerInvariant()) + "="
                          + Uri.EscapeDataString(kv.Value ?? "")));

    /// <summary>
    /// Null when the table has no primary key or any key value is missing or null. Example: Id=7,
    /// Tenant="a b" gives "id=7&amp;tenant=a%20b".
    /// </summary>
    public static string? Key(TableInfo table, IReadOnlyDictionary<string, object?> row)
    {
        if (table.PrimaryKey.Count == 0
            || table.PrimaryKey.Any(c => Get(row, c) is null)) return null;
        return Key(table.PrimaryKey.Select(c => new KeyValuePair<string, string>(c, Text(Get(row, c))!)));
    }

    /// <summary>
    /// The row as recorded — visible columns and the primary key only, row
    /// version columns excluded. Binary values keep their neutral bracket
    /// text ("(N bytes)").
    /// </summary>
    public static Dictionary<string, object?> Columns(TableInfo table, IReadOnlyDictionary<string, object?> row)
    {
        var part = new Dictionary<string, object?>();
        // Hidden columns still pass when they are part of the primary key, so the recorded row
        // stays identifiable.
        foreach (var c in table.Columns.Where(c => (!c.Hidden || c.IsPrimaryKey) && !c.IsRowVersion))
        {
            if (c.Type == LogicalType.Binary)
            {
                // Content columns arrive as "(N bytes)"; metadata-only select
                // shapes carry the real size as "<column>__size".
                if (TryGet(row, c.Name, out var v) && v is byte[] b)
                    part[c.Name] = $"({b.Length} bytes)";
                else if (TryGet(row, c.Name + QueryBuilder.SizeSuffix, out var size) && size is not null)
                    part[c.Name] = $"({size} bytes)";
                // A binary column with neither bytes nor a size entry is left out entirely.
                continue;
            }
            // Absent columns are skipped rather than recorded as null.
            if (TryGet(row, c.Name, out var value)) part[c.Name] = value;
        }
        return part;
    }

    /// <summary>
    /// The changed columns of an update — before-fragment / after-fragment —
    /// or null when no visible column changed.
    /// </summary>
    public static (string Old, string New)? Diff(TableInfo table,
        IReadOnlyDictionary<string, object?> before, IReadOnlyDictionary<string, object?> after)
    {
        var left = Columns(table, before);
        var right = Columns(table, after);
        var oldValues = new Dictionary<string, object?>();
        var newValues = new Dictionary<string, object?>();
        // The union keeps columns present on one side only, and the missing side counts as null.
        foreach (var name in left.Keys.Union(right.Keys))
        {
            left.TryGetValue(name, out var l);
            right.TryGetValue(name, out var r);
            // Values are compared by serialized text, so an int 1 and a long 1 both become "1" and
            // count as unchanged.
            if (!Equals(Serialize(l), Serialize(r)))
            {
                oldValues[name] = l;
                newValues[name] = r;
            }
        }
        // Example: Qty going from 1 to 2 with Name unchanged gives ({"Qty":1}, {"Qty":2}).
        return oldValues.Count > 0 ? (Serialize(oldValues), Serialize(newValues)) : null;
    }

    /// <summary>Compact, culture-neutral scalars.</summary>
    public static string Serialize(object? value)
        => JsonSerializer.Serialize(value, Json);

    /// <summary>
    /// The round-trip "O" format and invariant culture keep keys identical whatever the server
    /// culture is.
    /// </summary>
    private static string? Text(object? v) => v switch
    {
        null => null,
        DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    private static object? Get(IReadOnlyDictionary<string, object?> row, string name)
        => TryGet(row, name, out var v) ? v : null;

    /// <summary>Schemas and providers disagree on identifier case.</summary>
    private static bool TryGet(IReadOnlyDictionary<string, object?> row, string name, out object? value)
    {
        // An exact match is tried first; otherwise the first case-insensitive match in enumeration
        // order wins.
        if (row.TryGetValue(name, out value)) return true;
        foreach (var kv in row)
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) { value = kv.Value; return true; }
        value = null;
        return false;
    }
}

/// <summary>
/// Records admin activities and reads them back for the viewer. A store
/// failure is handed to the error callback when one is given, and with
/// auditing off nothing is recorded at all.
/// </summary>
public sealed class AuditService(IAuditStore store, AuditOptions options, Action<Exception>? onError = null)
{
    /// <summary>The underlying store.</summary>
    public IAuditStore Store => store;

    /// <summary>Recording is switched on.</summary>
    public bool Enabled => options.Enabled;

    public async Task RecordAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct)
    {
        // With auditing disabled or an empty batch, the store is never called.
        if (!options.Enabled || entries.Count == 0) return;
        var now = DateTimeOffset.UtcNow;
        // Every entry in a batch gets the same UTC time, overwriting any At it carried. The write
        // ignores ct, so cancellation never abandons it. Without onError, the exception
        // propagates.
        try { await store.WriteAsync(entries.Select(e => e with { At = now }).ToList(), CancellationToken.None); }
        catch (Exception ex) when (onError is not null) { onError(ex); }
    }

    /// <summary>
    /// RetentionDays 365 purges entries older than now minus 365 days. A value of 0 or less yields
    /// 0 without calling the store.
    /// </summary>
    public Task<int> PurgeExpiredAsync(CancellationToken ct)
        => options.RetentionDays > 0
            ? store.PurgeAsync(DateTimeOffset.UtcNow.AddDays(-options.RetentionDays), ct)
            : Task.FromResult(0);
}

/// <summary>Contexto opcional de una escritura auditada.</summary>
public sealed record AuditContext;

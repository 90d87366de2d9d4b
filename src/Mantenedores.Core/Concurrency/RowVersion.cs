using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Concurrency;

/// <summary>
/// The version of a row: a short hash of its selectable and file columns, ordered by name. The hash changes as soon as
/// someone modifies the row, and it stays equal when nobody did, so an editor can hand back the version it was given.
/// </summary>
public static class RowVersion
{
    public const string Field = "__version";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The hash over the selectable columns — and a <b>file</b> column is hashed by its size rather than by its bytes.
    /// </summary>
    public static string Of(TableInfo table, IDictionary<string, object?> row)
    {
        var sb = new StringBuilder();

        // Ordinal ordering by name makes the hash independent of column order and dictionary
        // order.
        foreach (var column in table.Columns.Where(c => c.IsSelectable || c.IsFile).OrderBy(c => c.Name, StringComparer.Ordinal))
        {
            // A file column is read from its "<name>__size" entry, so a file replaced by one of
            // equal size leaves the version unchanged.
            var key = column.IsFile ? column.Name + QueryBuilder.SizeSuffix : column.Name;
            sb.Append(column.Name).Append('=').Append(Text(Get(row, key))).Append('\x1');
        }

        // The first 12 of the 32 hash bytes encode to exactly 16 Base64 characters with no
        // padding. '+' and '/' are swapped for URL-safe characters.
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))[..12])
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static IDictionary<string, object?> Stamp(TableInfo table, IDictionary<string, object?> row)
    {
        // Tables without a primary key get no version field.
        if (table.HasPrimaryKey)
        {
            row[Field] = Of(table, row);
        }

        return row;
    }

    /// <summary>
    /// Null becomes \x0 so it differs from any real text. The invariant culture and the "O" format
    /// keep the hash identical across server cultures.
    /// </summary>
    private static string Text(object? v) => v switch
    {
        null => "\x0",
        string s => s,
        DateTime dt => dt.ToString("O", CultureInfo.InvariantCulture),
        DateTimeOffset dto => dto.ToString("O", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => JsonSerializer.Serialize(v, Json)
    };

    /// <summary>
    /// The exact key is tried first, then a case-insensitive scan. A missing column counts as null.
    /// </summary>
    private static object? Get(IDictionary<string, object?> row, string name)
    {
        if (row.TryGetValue(name, out var v))
            return v;

        foreach (var kv in row)
        {
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                return kv.Value;
        }

        return null;
    }
}

using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Dapper;
using Mantenedores.Core.Concurrency;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Security;
using Mantenedores.Core.Transfer;

using static System.StringComparer;

namespace Mantenedores.Core.Services;

public sealed partial class CrudService
{
    private async Task<IDictionary<string, object?>> GetByKeyAsync(
        ConnectionContext ctx,
        TableInfo info,
        IReadOnlyDictionary<string, object> key,
        CancellationToken ct,
        DbConnection? open = null,
        DbTransaction? tx = null)
    {
        var query = new QueryBuilder(ctx.Provider.Dialect)
            .BuildGetByKey(ctx.LabelSchema, info, key);
        // A connection is opened here only when the caller passes none, and only that one is
        // disposed at the end. A passed `tx` must belong to `open`.
        await using var own = open is null ? await OpenAsync(ctx, ct) : null;
        var db = open ?? own!;
        var row = await Translated(ctx, info, DbOperation.Read,
            () => db.QuerySingleOrDefaultAsync(Command(query, ct, tx)));
        // Renames run before Normalize, because Normalize looks values up by the table's own
        // column names. The version stamp is added last, over the finished row.
        return row is null
            ? throw new NotFoundException("El registro no existe.")
            : RowVersion.Stamp(info, Normalize(info, Rename(ToRow(row), query.Renames)));
    }

    private static Dictionary<string, object?> ParseKey(TableInfo table, IReadOnlyDictionary<string, string> raw)
    {
        if (!table.HasPrimaryKey)
            throw new OperationNotAllowedException($"{table.FullName} no tiene clave primaria.");
        var key = new Dictionary<string, object?>(OrdinalIgnoreCase);
        foreach (var name in table.PrimaryKey)
        {
            // If the caller sends the same key twice with different case, the first entry wins. A
            // default pair has a null Key, which marks the value as missing.
            var match = raw.FirstOrDefault(e => string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase));
            if (match.Key is null)
                throw new ValidationException(name, "falta el valor de la clave");
            key[name] = ValueConverter.FromString(table.FindColumn(name), match.Value);
        }
        return key;
    }

    /// <summary>
    /// A zero or negative setting still allows 1 MB. The `L` suffix keeps the product in long
    /// arithmetic, so 5 gives 5,242,880 bytes.
    /// </summary>
    private long MaxFileBytes => Math.Max(1, _options.FileMaxMegabytes) * 1024L * 1024L;

    private static Dictionary<string, object?> ParseValues(TableInfo table, IReadOnlyDictionary<string, JsonElement> body, long maxFileBytes)
    {
        var values = new Dictionary<string, object?>(OrdinalIgnoreCase);
        var errors = new Dictionary<string, string>();
        foreach (var (name, jsonValue) in body)
        {
            // The match is ordinal, so only the exact lowercase suffix is skipped.
            if (name.EndsWith("__label", StringComparison.Ordinal))
                continue;
            var column = table.FindColumn(name);
            if (column is null)
            {
                errors[name] = "la columna no existe";
                continue;
            }
            // Read-only columns are dropped silently rather than reported.
            if (column.IsReadOnly)
                continue;
            try
            {
                var parsed = ValueConverter.ForWrite(column, jsonValue);
                // El adaptador rechazaría esto de todas formas, pero aquí el error
                // es claro y va ligado a la campo, en vez de reventar a mitad de
                // una transacción con un OOM o un mensaje del proveedor.
                if (parsed is byte[] bytes && bytes.Length > maxFileBytes)
                    throw new ValidationException(column.Name,
                        $"el archivo pesa más de {maxFileBytes / 1024 / 1024} MB (Crud:FileMaxMegabytes)");
                values[column.Name] = parsed;
            }
            catch (ValidationException ex)
            {
                // A later message for the same field replaces an earlier one.
                foreach (var (field, message) in ex.Errors)
                    errors[field] = message;
            }
        }
        // All fields are checked before failing, so one exception reports every bad field. No
        // partial set of values is ever returned.
        return errors.Count > 0 ? throw new ValidationException(errors) : values;
    }

    private async Task<DbConnection> OpenAsync(ConnectionContext ctx, CancellationToken ct)
    {
        var connection = ctx.Provider.CreateConnection(_schemas.ConnectionStringFor(ctx.Definition));
        try
        {
            await connection.OpenAsync(ct);
            // La sesión se inicializa siempre, antes que cualquier consulta.
            await ctx.Provider.InitializeSessionAsync(connection, ct);
        }
        catch
        {
            // Nadie más tiene la conexión: se libera antes de propagar el error.
            await connection.DisposeAsync();
            throw;
        }
        return connection;
    }

    /// <summary>Renombra las columnas de la fila según el mapa de la consulta.</summary>
    private static IDictionary<string, object?> Rename(IDictionary<string, object?> row, IReadOnlyDictionary<string, string>? renames)
    {
        if (renames is null)
            return row;
        // The row is changed in place. A target name that already exists is overwritten, and a
        // missing source is skipped.
        foreach (var (from, to) in renames)
            if (row.Remove(from, out var value))
                row[to] = value;
        return row;
    }

    private CommandDefinition Command(SqlQuery q, CancellationToken ct, DbTransaction? tx = null)
        => new(q.Sql, new DynamicParameters(q.Parameters.ToDictionary(kv => kv.Key, kv => Parameter(kv.Value))), tx, _options.CommandTimeoutSeconds, cancellationToken: ct, flags: CommandFlags.Buffered);

    /// <summary>
    /// Una fila leída y normalizada (ver <see cref="Normalize"/>) puede volver como parámetro, por ejemplo en una acción:
    /// <c>DateOnly</c> y <c>TimeOnly</c>, que Dapper no acepta, pasan como <c>DateTime</c> y <c>TimeSpan</c>.
    /// </summary>
    private static object? Parameter(object? value) => value switch
    {
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        TimeOnly t => t.ToTimeSpan(),
        _ => value,
    };

    /// <summary>
    /// Los tipos de fecha y hora se entregan listos para el cliente: las fechas como <c>DateOnly</c>,
    /// las horas como <c>TimeOnly</c> y los DATETIME sin zona de columnas con zona como Utc.
    /// </summary>
    private static IDictionary<string, object?> Normalize(TableInfo table, IDictionary<string, object?> row)
    {
        foreach (var column in table.Columns)
            if (row.TryGetValue(column.Name, out var value) && value is not null)
                row[column.Name] = column.Type switch
                {
                    LogicalType.Date when value is DateTime d => DateOnly.FromDateTime(d),
                    LogicalType.Time when value is TimeSpan t => TimeOnly.FromTimeSpan(t),
                    // DATETIME sin zona llega Unspecified: Text.Json lo escribiría sin «Z»
                    // y el cliente lo interpretaría en hora local.
                    LogicalType.DateTime when value is DateTime d && d.Kind == DateTimeKind.Unspecified
                        && column.HasTimeZone => DateTime.SpecifyKind(d, DateTimeKind.Utc),
                    _ => value
                };
        return row;
    }

    /// <summary>Copia la fila de Dapper a un diccionario insensible a la caja.</summary>
    private static IDictionary<string, object?> ToRow(object row)
    {
        // The copy is needed because Rename mutates the row and callers look keys up without
        // regard to case. Two columns whose names differ only by case make ToDictionary throw.
        var source = (IDictionary<string, object?>)row;
        return source.ToDictionary(kv => kv.Key, kv => kv.Value, OrdinalIgnoreCase);
    }

    public async Task<(TableInfo, IReadOnlyList<IDictionary<string, object?>>)> FeedAsync(string conn, string schema, string table, long skip, int top, IReadOnlyList<SortSpec> sort, CancellationToken ct)
    {
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        Require(info, DataOperation.Export, "exportar");
        // A top of 0 or less becomes 1, and larger values are capped at MaxFeedRows. Skip is not
        // bounded.
        var request = new ListRequest { Skip = skip, PageSize = Math.Clamp(top, 1, MaxFeedRows), Sort = sort };
        var (data, _) = new QueryBuilder(ctx.Provider.Dialect).BuildList(ctx.LabelSchema, info, request, MaxFeedRows);
        await using var db = await OpenAsync(ctx, ct);
        var rows = (await Translated(ctx, info, DbOperation.Read, () => db.QueryAsync(Command(data, ct)))).Cast<object>()
            .Select(r => Normalize(info, Rename(ToRow(r), data.Renames)))
            .ToList();
        return (info, rows);
    }

    /// <summary>Muestra de datos para la IA: hasta <paramref name="take"/> filas, las más recientes.</summary>
    public async Task<SampleResult> SampleAsync(string conn, string schema, string table, int take, CancellationToken ct)
    {
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        if (!ctx.Definition.AllowSamples)
            throw new OperationNotAllowedException($"La conexión '{ctx.Definition.Name}' no permite ver una muestra de datos: actívelo en la conexión (muestra para la IA).");
        var order = RecencyOrder(info);
        // Page 1 of the recency order holds the most recent rows.
        var request = new ListRequest { Page = 1, PageSize = Math.Clamp(take, 1, MaxSampleRows), Sort = order };
        var (data, _) = new QueryBuilder(ctx.Provider.Dialect).BuildList(ctx.LabelSchema, info, request, MaxSampleRows);
        await using var db = await OpenAsync(ctx, ct);
        var rows = (await Translated(ctx, info, DbOperation.Read, () => db.QueryAsync(Command(data, ct)))).Cast<object>()
            .Select(r => Normalize(info, Rename(ToRow(r), data.Renames)))
            .ToList();
        // The sort columns are returned so the caller knows what "recent" meant for this table.
        return new SampleResult(rows, order.Select(o => o.Column).ToList());
    }

    // Nombres de columna que indican la última modificación y la creación, en orden de preferencia.
    private static readonly string[] ModifiedNames =
        ["updated_at", "modified_at", "updatedat", "modifiedat", "last_modified", "updated_on", "modified_on",
         "fecha_modificacion", "fecha_actualizacion", "fechamodificacion", "fechaactualizacion"];
    private static readonly string[] CreatedNames =
        ["created_at", "createdat", "created_on", "creation_date", "fecha_creacion", "fecha_alta", "fecha_registro",
         "fechacreacion", "fechaalta", "fecharegistro"];

    /// <summary>Orden de «lo más reciente»: la columna de modificación (o de creación) descendente, seguida de la clave como desempate.</summary>
    public static IReadOnlyList<SortSpec> RecencyOrder(TableInfo table)
    {
        var key = table.PrimaryKey.Select(table.FindColumn).OfType<ColumnInfo>().Where(c => c.IsSortable).ToList();
        // A tie-break is added only when every key column exists and is sortable. A partial key
        // could not make the order unique, so none is used. A table without a key gets an empty
        // list.
        var tieBreak = key.Count == table.PrimaryKey.Count ? key.Select(k => new SortSpec(k.Name, true)).ToList() : new();
        // Modified names win over created names. Within each list, the first name that exists as a
        // column is used, in array order.
        var stamp = FirstColumn(ModifiedNames) ?? FirstColumn(CreatedNames);
        // With no stamp column and no usable key, the order is empty and the database decides
        // which rows come back.
        return stamp is null
            ? tieBreak
            : [new SortSpec(stamp.Name, true), .. tieBreak];

        ColumnInfo? FirstColumn(string[] names)
            => names.Select(table.FindColumn).FirstOrDefault(c => c is not null);
    }

    public Task<ImportResult> PreviewImportAsync(string conn, string schema, string table, Stream file,
        TransferFormat format, IReadOnlyDictionary<string, string>? mapping, CancellationToken ct,
        ImportMode mode = ImportMode.Insert)
        => ImportCoreAsync(conn, schema, table, file, format, mapping, mode, apply: false, ct);

    public Task<ImportResult> ImportAsync(string conn, string schema, string table, Stream file,
        TransferFormat format, IReadOnlyDictionary<string, string>? mapping, CancellationToken ct,
        ImportMode mode = ImportMode.Insert)
        => ImportCoreAsync(conn, schema, table, file, format, mapping, mode, apply: true, ct);
}

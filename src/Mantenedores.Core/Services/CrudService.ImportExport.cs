/*
 * Exports a table's rows to a transfer format and imports rows from a file, converting, matching
 * and writing them. Export streams the select-all result one row at a time and writes each row's
 * values in the table's column order. Import runs from ImportCoreAsync, which loads the table,
 * reads the file, caps its row count and builds a default mapping, to ImportAsync. ImportAsync
 * checks the mapping, converts each row with Prepare, finds existing keys in chunks when matching,
 * then applies updates and inserts in one transaction with auditing. ValidateLookupFiltersAsync
 * checks filtered foreign keys against the referenced table.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using Dapper;
using Mantenedores.Core.Audit;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Security;
using Mantenedores.Core.Transfer;

namespace Mantenedores.Core.Services;

public sealed partial class CrudService
{
    // ------------------------------------------------------------------ export

    public async Task ExportAsync(
        ConnectionContext ctx,
        TableInfo info,
        TransferFormat format,
        Stream output,
        CancellationToken ct)
    {
        // The query may carry renames, and each fetched row passes through Rename with them before
        // its values are looked up by column name.
        SqlQuery query = new QueryBuilder(ctx.Provider.Dialect).BuildSelectAll(info);

        // This list fixes the order of the header and of every row's values; a column missing from
        // a row is written as null.
        IReadOnlyList<string> columns = info.Columns.Select(c => c.Name).ToList();
        await using ITableWriter writer = TableWriter.Create(format, output, info.Name);
        await writer.WriteHeaderAsync(columns, ct);

        await using DbConnection connection = await OpenAsync(ctx, ct);
        // Rows are streamed unbuffered instead of loaded all at once, with no transaction, and the
        // token is applied through WithCancellation.
        await foreach (object item in connection.QueryUnbufferedAsync(
                           query.Sql,
                           new DynamicParameters(query.Parameters),
                           null,
                           _options.CommandTimeoutSeconds).WithCancellation(ct))
        {
            IDictionary<string, object?> row = Normalize(info, Rename(ToRow(item), query.Renames));
            IReadOnlyList<object?> values = columns.Select(c =>
                row.TryGetValue(c, out object? v) ? v : null).ToList();
            await writer.WriteRowAsync(values, ct);
        }
        // Completion runs only after every row is written; if the loop throws, only disposal of
        // the writer runs.
        await writer.CompleteAsync(ct);
    }

    // ------------------------------------------------------ import: preview/run

    public async Task<ImportResult> ImportAsync(
        ConnectionContext ctx,
        TableInfo info,
        ImportFile data,
        Dictionary<string, string> mapping,
        ImportOptions options,
        CancellationToken ct,
        AuditContext? audit = null)
    {
        // Every mode other than Insert matches rows by key: Upsert updates hits and inserts
        // misses, while any other non-Insert mode only updates hits.
        bool upsert = options.Mode != ImportMode.Insert;
        List<ColumnInfo> writable = LoadWritableColumns(info).ToList();
        var keyColumns = new List<ColumnInfo>();
        if (upsert)
        {
            // Key names not found in the table are dropped by OfType, so unknown names can leave
            // the list empty and raise the error below.
            keyColumns.AddRange(options.KeyColumns.Select(k => info.FindColumn(k)).OfType<ColumnInfo>());
            if (keyColumns.Any(k => !writable.Contains(k)))
                throw new ValidationException("mode", "Una columna clave es de solo lectura y no puede usarse para cotejar.");
            if (keyColumns.Count == 0)
                throw new ValidationException("mode", "Para cotejar registros hay que indicar columnas clave.");
        }

        // In matching modes no target is marked required, so a missing required column is reported
        // only in Insert mode.
        List<ImportTarget> targets = writable
            .Select(c => new ImportTarget(c.Name, c.Label, c.Type, !upsert && c.IsRequiredOnInsert, keyColumns.Contains(c)))
            .ToList();

        // Mapping values are target column names, compared without regard to case.
        bool Mapped(string column) => mapping.Values.Contains(column, StringComparer.OrdinalIgnoreCase);

        var errors = new List<ImportError>();
        foreach (ImportTarget target in targets.Where(t => t.Required && !Mapped(t.Name)))
            errors.Add(new ImportError(0, target.Name, "columna obligatoria sin asignar", string.Empty));
        foreach (ColumnInfo keyColumn in keyColumns.Where(k => !Mapped(k.Name)))
            errors.Add(new ImportError(0, keyColumn.Name, "columna clave sin asignar", string.Empty));

        // This holds every file row, re-keyed by target column. A header absent
        // from a row yields null.
        List<IReadOnlyDictionary<string, string>> mappedRows = data.Rows
            .Select(r => (IReadOnlyDictionary<string, string>)mapping
                .Where(m => m.Value != null)
                .ToDictionary(m => m.Value, m => r.GetValueOrDefault(m.Key)!))
            .ToList();

        var validRows = 0;

        // validRows is read through the closure, so it is the count at the time Result runs;
        // errors are cut to MaxReportedErrors while the row total stays the full file count.
        ImportResult Result(int imported, IReadOnlyList<ImportError> errs, int created, int updated)
            => new(data.Headers, mapping, targets, data.Rows.Count, validRows,
                errs.Take(MaxReportedErrors).ToList(), mappedRows, imported, created, updated);

        var prepared = new List<ImportRow>();
        for (var i = 0; i < data.Rows.Count; i++)
        {
            int line = i + 1;
            // A row with a conversion error is left out entirely: it is neither written nor
            // counted as valid.
            ImportPrepared read = Prepare(ctx, info, data.Rows[i], line, mapping, writable, keyColumns, upsert);
            if (read.Error != null)
            {
                errors.Add(read.Error);
                continue;
            }

            prepared.Add(read.Row!);
            validRows++;
        }

        // A preview returns here, after conversion and before any connection is opened.
        if (options.ValidateOnly)
            return Result(0, errors, 0, 0);

        var created = 0;
        var updated = 0;

        // Existing keys are stored as text from Key, and file rows are keyed the same way, so both
        // sides compare as ordinal strings.
        var existing = new HashSet<string>(StringComparer.Ordinal);
        if (upsert)
        {
            await using DbConnection check = await OpenAsync(ctx, ct);
            QueryBuilder checkBuilder = new(ctx.Provider.Dialect);
            // Rows without a key are never matched. Chunk size depends on the number of key
            // columns and fixed filters, which keeps each existence query's parameter count bounded.
            foreach (ImportRow[] chunk in prepared.Where(p => p.Key != null).Chunk(CheckChunk(info.PrimaryKey.Count + info.Columns.Count(c => c.FixedValue is not null))))
            {
                // Each found row is keyed with keyColumns in the same order used for file rows.
                IEnumerable<dynamic> exist = await check.QueryAsync(
                    Command(checkBuilder.BuildExistingKeys(info, chunk.Select(r => r.Key!).ToList()),
                        ct));

                foreach (object found in exist)
                    existing.Add(Key(ToRow(found).AsReadOnly(), keyColumns));
            }
        }

        QueryBuilder qb = new(ctx.Provider.Dialect);
        {
            // Writes use their own connection and one transaction, so a failure on any row undoes
            // every update and insert of the run.
            await using DbConnection db = await OpenAsync(ctx, ct);
            await using DbTransaction tx = await db.BeginTransactionAsync(ct);
            var inserted = new List<ImportRow>();
            try
            {
                foreach (ImportRow row in prepared)
                {
                    // A row with a null Key, which covers every row in Insert mode, never counts
                    // as a hit.
                    bool hit = row.Key != null && existing.Contains(Key(row.Key, keyColumns));
                    if (hit)
                    {
                        // Key columns are left out of the changes; they only identify the row
                        // through row.Key.
                        Dictionary<string, object?> changes = row.Values
                            .Where(kv => !keyColumns.Any(k => string.Equals(k.Name, kv.Key, StringComparison.OrdinalIgnoreCase)))
                            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
                        SqlQuery update = qb.BuildUpdate(info, changes, row.Key!, writable);
                        // updated adds the affected-row count that ExecuteAsync returns, which can
                        // differ from the number of matched rows.
                        updated += await Translated(ctx, info, DbOperation.Update, () => db.ExecuteAsync(Command(update, ct, tx)));
                        continue;
                    }

                    // Here the mode is neither Insert nor Upsert, so an unmatched row is skipped.
                    if (upsert && options.Mode != ImportMode.Upsert)
                        continue;

                    // In Insert mode every prepared row reaches this point, with no existence
                    // check.
                    InsertQuery insert = qb.BuildInsert(info, row.Values);
                    await Translated(ctx, info, DbOperation.Insert, () => db.ExecuteAsync(Command(insert.Query, ct, tx)));
                    inserted.Add(row);
                    created++;
                }

                // Auditing runs inside the transaction before commit; each inserted row is
                // recorded with its key, no old value and its serialized new values.
                await AuditInsertsAsync(ctx, db, tx, info, inserted.Select(r =>
                {
                    var values = r.Values.AsReadOnly();
                    return (AuditValues.Key(info, values), (string?)null, AuditValues.Serialize(AuditValues.Columns(info, values)));
                }).ToList(), audit, ct);

                await tx.CommitAsync(ct);
            }
            catch
            {
                // Rollback uses CancellationToken.None so a cancelled token can't stop it, and the
                // original exception is then rethrown.
                await tx.RollbackAsync(CancellationToken.None);
                throw;
            }
        }

        // The imported total is created rows plus affected update rows.
        return Result(created + updated, errors, created, updated);
    }

    /// <summary>
    /// Lee el archivo en su formato, impone el tope de filas y, sin mapeo, asigna cada encabezado a la columna
    /// escribible del mismo nombre; después valida (vista previa) o aplica la importación.
    /// </summary>
    private async Task<ImportResult> ImportCoreAsync(string conn, string schema, string table, Stream file,
        TransferFormat format, IReadOnlyDictionary<string, string>? mapping, ImportMode mode, bool apply,
        CancellationToken ct)
    {
        // The table is resolved and the Import permission checked before the file is read.
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        Require(info, DataOperation.Import, "importar en");
        ImportFile data = TransferFormats.Read(format, file);
        // The cap is at least 1, so an ImportMaxRows of 0 still allows a single-row file.
        var tope = Math.Max(1, _options.ImportMaxRows);
        if (data.Rows.Count > tope)
            throw new ValidationException("file", $"hay {data.Rows.Count} filas y el máximo por importación es {tope} (Crud:ImportMaxRows)");

        // A supplied mapping is copied; without one, the loop below fills an empty map.
        var map = mapping?.ToDictionary(m => m.Key, m => m.Value) ?? new Dictionary<string, string>();
        if (mapping is null)
        {
            // Headers are trimmed only for the comparison; the map keeps the raw header so cells
            // can still be found in each row.
            List<ColumnInfo> writable = LoadWritableColumns(info).ToList();
            // Each column takes the first header that names it.
            foreach (string header in data.Headers)
                if (writable.FirstOrDefault(c => string.Equals(c.Name, header.Trim(), StringComparison.OrdinalIgnoreCase)) is { } column
                    && !map.ContainsValue(column.Name))
                    map.TryAdd(header, column.Name);
        }

        // Matching always uses the primary key here, and a call without apply runs as a preview.
        return await ImportAsync(ctx, info, data, map,
            new ImportOptions { Mode = mode, KeyColumns = info.PrimaryKey, ValidateOnly = !apply }, ct);
    }

    /// <summary>Las columnas que una importación puede escribir: ni de solo lectura ni fijas de la conexión.</summary>
    private static IEnumerable<ColumnInfo> LoadWritableColumns(TableInfo info) =>
        info.Columns.Where(c => !c.IsReadOnly && c.FixedValue is null);

    /// <summary>Una fila del archivo ya convertida, o el primer error que tuvo.</summary>
    private sealed record ImportPrepared(ImportRow? Row, ImportError? Error);

    /// <summary>
    /// Convierte cada celda mapeada al tipo de su columna. Al cotejar, las columnas clave de la fila van en
    /// <c>Key</c>; queda nula si le falta alguna parte.
    /// </summary>
    private static ImportPrepared Prepare(ConnectionContext ctx, TableInfo info, IReadOnlyDictionary<string, string> cells,
        int line, Dictionary<string, string> mapping, List<ColumnInfo> writable, List<ColumnInfo> keyColumns, bool upsert)
    {
        // Values are keyed by the column's own name and looked up without regard to case.
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (header, target) in mapping)
        {
            // Headers mapped to nothing, or to a column that can't be written, are skipped.
            ColumnInfo? column = writable.FirstOrDefault(c => string.Equals(c.Name, target, StringComparison.OrdinalIgnoreCase));
            if (column is null) continue;
            // A header absent from this row gives a null raw value, which is passed to the
            // converter as it is.
            string? raw = cells.GetValueOrDefault(header);
            try
            {
                values[column.Name] = ValueConverter.FromString(column, raw);
            }
            catch (ValidationException ex)
            {
                // Only the first failing column is reported, with the exception's messages joined
                // by spaces and the raw cell kept.
                return new ImportPrepared(null, new ImportError(line, column.Name, string.Join(" ", ex.Errors.Values), raw));
            }
        }

        // A key is built only when every key column has a non-null value; with key (A, B) and B
        // empty, Key is null, so the row is never matched and in Upsert mode is inserted.
        Dictionary<string, object?>? key = upsert && keyColumns.All(k => values.GetValueOrDefault(k.Name) is not null)
            ? keyColumns.ToDictionary(k => k.Name, k => values[k.Name], StringComparer.OrdinalIgnoreCase)
            : null;
        return new ImportPrepared(new ImportRow(line, values, key), null);
    }

    /// <summary>
    /// Filas por consulta de existencia: cada una lleva un parámetro por columna de la clave y por filtro fijo,
    /// y el total queda bajo el límite más bajo de los motores (2100 en SQL Server).
    /// </summary>
    private static int CheckChunk(int parametersPerKey) => Math.Max(1, 2000 / Math.Max(1, parametersPerKey));

    /// <summary>El texto de una clave compuesta, con sus partes en el orden de las columnas clave.</summary>
    private static string Key(IReadOnlyDictionary<string, object?> row, IReadOnlyList<ColumnInfo> keyColumns) =>
        string.Join("\u001F", keyColumns.Select(c => FormatKey(ValueOf(row, c.Name))));

    /// <summary>Registra las filas importadas en la auditoría y avisa del cambio, como lo hace <c>AuditAsync</c>.</summary>
    private Task AuditInsertsAsync(ConnectionContext ctx, DbConnection db, DbTransaction tx, TableInfo info,
        IReadOnlyList<(string? Key, string? Old, string? New)> rows, AuditContext? audit, CancellationToken ct) =>
        AuditAsync(ctx, info, AuditOperation.Import, rows!, ct);

    // ------------------------------------------------------------ integridad

    private async Task ValidateLookupFiltersAsync(
        ConnectionContext ctx,
        TableInfo table,
        IReadOnlyDictionary<string, object?> values,
        IReadOnlyDictionary<string, object?>? key,
        DbConnection db,
        DbTransaction? tx,
        CancellationToken ct)
    {
        // Only foreign keys with lookup filters are checked; with none, nothing is queried.
        List<ForeignKeyInfo> filtered = table.ForeignKeys.Where(f => f.LookupFilters.Count > 0).ToList();
        if (filtered.Count == 0) return;

        // The stored row is loaded lazily, at most once, and only when a key is given and some
        // involved column is not in values.
        IDictionary<string, object?>? current = null;

        bool Provided(string column) => values.ContainsKey(column);

        // Values being written win over stored ones; a column in neither gives null.
        object? ValueOf(string column)
        {
            if (values.TryGetValue(column, out object? value)) return value;
            return current != null && current.TryGetValue(column, out object? stored) ? stored : null;
        }

        foreach (ForeignKeyInfo fk in filtered)
        {
            List<string> involved = fk.Columns.Concat(fk.LookupFilters.Select(f => f.LocalColumn)).ToList();
            // A foreign key whose columns and filter columns are all absent from this write is not
            // checked.
            if (!involved.Any(Provided)) continue;
            if (key != null && current == null && !involved.All(Provided))
                current = await GetByKeyAsync(ctx, table, key, ct, db, tx);

            List<object?> fkValues = fk.Columns.Select(ValueOf).ToList();
            // An all-null foreign key references nothing, so it has nothing to check.
            if (fkValues.All(v => v == null)) continue;

            string filterColumns = string.Join(", ", fk.LookupFilters.Select(f => f.LocalColumn));
            // A set foreign key needs every filter column to have a value first.
            if (fk.LookupFilters.Any(f => ValueOf(f.LocalColumn) == null))
                throw new ValidationException(fk.LabelColumn, "elija primero " + filterColumns);

            DatabaseSchema schema = await _schemas.GetRawSchemaAsync(ctx.Definition.Id, ct);
            TableInfo? referenced = schema.FindTable(fk.RefSchema, fk.RefTable);
            // When the referenced table is not in the raw schema, this foreign key is skipped.
            if (referenced is null) continue;

            // The count requires referenced columns equal to the foreign key values and each
            // filter's referenced column equal to the local filter value.
            SqlQuery count = new QueryBuilder(ctx.Provider.Dialect).BuildCountWhere(
                referenced,
                fk.RefColumns.Select((column, i) => (column, fkValues[i]))
                    .Concat(fk.LookupFilters.Select(f => (f.RefColumn, ValueOf(f.LocalColumn)))));
            object? matches = await db.ExecuteScalarAsync<object>(Command(count, ct, tx));
            // No matching referenced row means the value does not fit the record's filter columns.
            if (Convert.ToInt64(matches) == 0L)
                throw new ValidationException(fk.LabelColumn, "no corresponde a " + filterColumns + " del registro");
        }
    }
}

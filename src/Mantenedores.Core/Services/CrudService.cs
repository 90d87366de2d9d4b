/*
 * Reads and changes rows of one table, which SchemaService resolves into a connection context and
 * column metadata. Each public method builds provider-specific SQL with QueryBuilder, opens a
 * connection, and runs the SQL through Dapper inside Translated, which turns database errors into
 * user-facing exceptions. Reads on tables whose cached row estimate reaches EstimateCountAbove may
 * have to take a slot from a semaphore kept per connection. Create, update and delete check the
 * table's Access flags and reread the row by key afterwards. Update and delete go through
 * ExecuteMutationAsync, and all three pass before and after values to AuditAsync, which records
 * audit entries and enqueues change notices. The estimate cache and the semaphores are shared by
 * every call on the instance.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using Dapper;
using Mantenedores.Core.Audit;
using Mantenedores.Core.Concurrency;
using Mantenedores.Core.Notifications;
using System.Text.Json;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Security;

namespace Mantenedores.Core.Services;

/// <summary>
/// Paged, sorted, filtered reads plus create/update/delete that respect the
/// table's access and only ever touch whitelisted columns with parameterized SQL.
/// </summary>
public sealed partial class CrudService
{
    private readonly SchemaService _schemas;
    private readonly CrudOptions _options;
    /// <summary>
    /// Both collaborators are optional; a null audit service or notifier is treated the same as a
    /// disabled one by TracksChanges and AuditAsync.
    /// </summary>
    private readonly AuditService? _audit;
    private readonly IChangeNotifier? _notifier;

    // Upper bounds on what a single query may return to the browser.
    public const int MaxFeedRows = 5000;
    public const int MaxSampleRows = 1000;

    // Cap on per-row errors carried in a bulk import/export result, so a bad
    // file can't produce an unbounded response.
    private const int MaxReportedErrors = 200;

    private const int SampleRows = 20;

    // Per-connection gate for queries over large tables.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _heavy =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by connection id, schema and table name, and holds the estimate with the time it was
    /// fetched. A null estimate, meaning the dialect offers no estimated count, is cached too, so
    /// it is not asked for again until EstimateTtl passes.
    /// </summary>
    private readonly ConcurrentDictionary<(string Conn, string Schema, string Name),
        (long? Rows, DateTimeOffset At)> _estimates = new();

    // Cuánto se guarda una estimación de filas antes de volver a pedirla.
    private static readonly TimeSpan EstimateTtl = TimeSpan.FromMinutes(5);

    public CrudService(SchemaService schemas, CrudOptions options,
        AuditService? audit = null, IChangeNotifier? notifier = null)
    {
        _schemas = schemas;
        _options = options;
        _audit = audit;
        _notifier = notifier;
    }

    /// <summary>
    /// Runs one aggregate query, grouped by up to two columns with a label for each group, and
    /// returns at most Limit groups, or a single total row when nothing is grouped.
    /// </summary>
    public async Task<AggregateResult> AggregateAsync(
        string conn, string schema, string table,
        AggregateRequest request, CancellationToken ct)
    {
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        var query = new QueryBuilder(ctx.Provider.Dialect)
            .BuildAggregate(ctx.LabelSchema, info, request);

        var estimate = await EstimateAsync(ctx, info, ct);
        // A gate applies only if the estimate feature is on, the estimate is at least the
        // threshold, and concurrency is capped. A null estimate fails the comparison, so it gets
        // no gate. The semaphore is keyed by connection id, so every large table on one connection
        // shares the same MaxConcurrentHeavyQueries slots.
        var gate = _options.EstimateCountAbove > 0
                && estimate >= _options.EstimateCountAbove
                && _options.MaxConcurrentHeavyQueries > 0
            ? _heavy.GetOrAdd(ctx.Definition.Id,
                _ => new SemaphoreSlim(_options.MaxConcurrentHeavyQueries))
            : null;
        // The wait is bounded by HeavyQueueSeconds with a floor of one second, so a setting of 0
        // waits 1s. A timeout throws before the try, so a slot that was never taken is never
        // released.
        if (gate is not null
            && !await gate.WaitAsync(
                TimeSpan.FromSeconds(Math.Max(1, _options.HeavyQueueSeconds)), ct))
        {
            throw new BusyException(
                $"Hay muchas consultas en curso en {info.FullName}, que es una " +
                "tabla grande. Intente de nuevo en unos segundos.");
        }

        try
        {
            await using var db = await OpenAsync(ctx, ct);
            var rows = (await Translated(ctx, info, DbOperation.Read, () =>
                    db.QueryAsync(Command(query, ct))))
                .Cast<object>()
                .Select(ToRow)
                .ToList();

            // Limit is clamped into 1..MaxLimit. For example, Limit 50 with 51 grouped rows keeps
            // 50 and sets truncated; without GroupBy only the first row is kept and truncated
            // stays false.
            var limit = Math.Clamp(request.Limit, 1, AggregateRequest.MaxLimit);
            var truncated = request.GroupBy.Count > 0 && rows.Count > limit;
            // Columns are read by the aliases g0/g1 (group values), g0l/g1l (labels) and v (the
            // aggregate), matched without regard to case. An alias the row lacks yields null.
            var result = rows.Take(request.GroupBy.Count > 0 ? limit : 1)
                .Select(r => new AggregateRow(
                    ValueOf(r, "g0"),
                    ValueOf(r, "g0l")?.ToString(),
                    ValueOf(r, "g1"),
                    ValueOf(r, "g1l")?.ToString(),
                    ValueOf(r, "v")))
                .ToList();
            return new AggregateResult(result, truncated);
        }
        finally
        {
            gate?.Release();
        }
    }

    /// <summary>
    /// The result is passed to ExecuteMutationAsync. A null "before" row from it means no audit entry and no
    /// notice are written.
    /// </summary>
    private bool TracksChanges(TableInfo info)
    {
        // Audit alone is enough to need the before row, even when the table has no notification
        // settings.
        if (_audit is { Enabled: true })
        {
            return true;
        }

        // Which operations Notify lists is not checked here; AuditAsync filters on that, so a
        // before row may be read for an operation that sends no notice.
        return info.Notify is not null && _notifier is { Enabled: true };
    }

    private async Task AuditAsync(ConnectionContext ctx, TableInfo info, AuditOperation op,
        IEnumerable<(string Key, string? Old, string? New)> changes, CancellationToken ct)
    {
        // A notice is sent only if the table's Notify settings list this operation and the
        // notifier exists and is enabled.
        var notify = info.Notify is { } candidate
                     && candidate.On.Contains(op)
                     && _notifier is { Enabled: true }
            ? candidate
            : null;
        // Returning here skips the access lookup for the user name when nothing would be written.
        if (_audit is not { Enabled: true } && notify is null)
        {
            return;
        }

        // One user name and one timestamp are shared by every entry, so a batch of changes appears
        // as a single moment.
        var user = (await _schemas.AccessAsync(ct)).Username;
        var now = DateTimeOffset.UtcNow;
        var entries = changes.Select(c => new AuditEntry
        {
            At = now,
            User = user,
            Connection = ctx.Definition.Id,
            Schema = info.Schema,
            Table = info.Name,
            Operation = op,
            RowKey = c.Key,
            OldValues = c.Old,
            NewValues = c.New,
        }).ToList();

        if (_audit is { Enabled: true })
        {
            await _audit.RecordAsync(entries, ct);
        }

        // An empty change set still reaches RecordAsync but never produces a notice.
        if (notify is not null && entries.Count > 0)
        {
            _notifier!.Enqueue(new ChangeNotice(ctx.Definition.Id, info.Schema, info.Name,
                info.Label, notify, entries));
        }
    }

    /// <summary>El valor de la columna en la fila, sin distinguir mayúsculas; null si la fila no la trae.</summary>
    private static object? ValueOf(IEnumerable<KeyValuePair<string, object?>> row, string name) =>
        row.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Single-row form that wraps one key/old/new triple in a one-element collection.
    /// </summary>
    private Task AuditAsync(ConnectionContext ctx, TableInfo info, AuditOperation op,
        string key, string? old, string? @new, CancellationToken ct) =>
        AuditAsync(ctx, info, op, [(key, old, @new)], ct);

    /// <summary>
    /// Returns one page of rows plus a total, and the total is exact, estimated or capped depending
    /// on table size and filters.
    /// </summary>
    public async Task<PagedResult> ListAsync(
        string conn, string schema, string table, ListRequest request, CancellationToken ct)
    {
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        var query = new QueryBuilder(ctx.Provider.Dialect);
        var (data, count) = query.BuildList(ctx.LabelSchema, info, request, null);
        var estimate = await EstimateAsync(ctx, info, ct);
        var large = _options.EstimateCountAbove > 0
            && estimate >= _options.EstimateCountAbove;
        // On a large table, filtered or sorted listings share the heavy-query gate.
        var unfiltered = QueryBuilder.IsUnfiltered(request) && !info.HasRowFilter;
        // A row filter on the table counts as filtering, so the listing goes through the gate even
        // when the request itself has no filters. Only an unfiltered, unsorted listing of a large
        // table skips the gate.
        var heavy = large && _options.MaxConcurrentHeavyQueries > 0
            && (!unfiltered || request.Sort.Count > 0);
        var gate = heavy
            ? _heavy.GetOrAdd(ctx.Definition.Id,
                _ => new SemaphoreSlim(_options.MaxConcurrentHeavyQueries))
            : null;
        if (gate is not null
            && !await gate.WaitAsync(
                TimeSpan.FromSeconds(Math.Max(1, _options.HeavyQueueSeconds)), ct))
        {
            throw new BusyException(
                $"Hay muchas búsquedas en curso en {info.FullName}, que es una " +
                "tabla grande. Intente de nuevo en unos segundos o afine los filtros.");
        }

        try
        {
        await using var db = await OpenAsync(ctx, ct);

        var rows = await Translated(ctx, info, DbOperation.Read, async () =>
            await db.QueryAsync(Command(data, ct)));

        // Each row is converted to a dictionary, its columns renamed by the query's Renames map,
        // normalized, and then stamped by RowVersion.
        var list = rows.Cast<object>()
            .Select(r => RowVersion.Stamp(
                info, Normalize(info, Rename(ToRow(r), data.Renames))))
            .ToList();

        var pageSize = Math.Clamp(request.PageSize, 1, ListRequest.MaxPageSize);
        var page = Math.Max(request.Page, 1);
        // A short page already knows the end, so no count query is needed; after a cursor it
        // doesn't, since the rows before the cursor count too.
        if (string.IsNullOrEmpty(request.After) && list.Count < pageSize && (list.Count > 0 || page == 1))
        {
            // Example: pageSize 25, page 3, 10 rows gives a total of 2*25+10 = 60. An empty page
            // beyond the first can't prove the total, because the page may lie past the end, so it
            // falls through to counting.
            return new PagedResult(list, (long)(page - 1) * pageSize + list.Count, page, pageSize);
        }
        // A null estimate makes large false, so tables without an estimate always get an exact
        // count.
        if (!large)
        {
            var total = await db.ExecuteScalarAsync<long>(Command(count, ct));
            return new PagedResult(list, total, page, pageSize);
        }

        // On a huge table an exact count can take minutes, so unfiltered
        // listings report the estimate.
        if (unfiltered)
        {
            // large implies the estimate is non-null, because a null estimate never passes the >=
            // test. The final true marks the total as an estimate.
            return new PagedResult(list, estimate!.Value, page, pageSize, true);
        }

        // Filtered listings count exactly up to the configured cap; without a
        // cap the count is exact.
        if (_options.FilteredCountCap <= 0)
        {
            var total = await db.ExecuteScalarAsync<long>(Command(count, ct));
            return new PagedResult(list, total, page, pageSize);
        }

        // Example with a cap of 10000: a probe of 10001 reports 10000 with the last flag set,
        // while a probe of 800 reports an exact 800.
        var probe = await db.ExecuteScalarAsync<long>(Command(
            query.BuildCappedCount(ctx.LabelSchema, info, request, _options.FilteredCountCap), ct));
        return probe > _options.FilteredCountCap
            ? new PagedResult(list, _options.FilteredCountCap, page, pageSize, false, true)
            : new PagedResult(list, probe, page, pageSize);
        }
        finally
        {
            gate?.Release();
        }
    }

    // Estimates are cached per connection and table for a short while.
    private async Task<long?> EstimateAsync(
        ConnectionContext ctx, TableInfo info, CancellationToken ct)
    {
        // With the feature off, no query runs and nothing is cached.
        if (_options.EstimateCountAbove <= 0)
        {
            return null;
        }

        var key = (ctx.Definition.Id, info.Schema, info.Name);
        if (_estimates.TryGetValue(key, out var hit)
            && DateTimeOffset.UtcNow - hit.At < EstimateTtl)
        {
            return hit.Rows;
        }

        long? rows = null;
        // The estimate uses its own short-lived connection. Two misses at the same moment may both
        // query, and the later write to the cache wins.
        var estimated = new QueryBuilder(ctx.Provider.Dialect).BuildEstimatedCount(info);
        if (estimated is not null)
        {
            await using var db = await OpenAsync(ctx, ct);
            rows = await db.ExecuteScalarAsync<long?>(Command(estimated, ct));
        }

        _estimates[key] = (rows, DateTimeOffset.UtcNow);

        return rows;
    }

    /// <summary>
    /// Parses the string key against the table's key columns. The nullable result comes straight
    /// from GetByKeyAsync.
    /// </summary>
    public async Task<IDictionary<string, object?>?> GetAsync(
        string conn, string schema, string table,
        IReadOnlyDictionary<string, string> key, CancellationToken ct)
    {
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        return await GetByKeyAsync(ctx, info, ParseKey(info, key), ct);
    }

    public async Task<IDictionary<string, object?>> CreateAsync(
        string conn, string schema, string table,
        IReadOnlyDictionary<string, JsonElement> body, CancellationToken ct)
    {
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        Require(info, DataOperation.Create, "crear registros en");
        RequireWritableRequired(info);

        var values = ParseValues(info, body, MaxFileBytes);
        var insert = new QueryBuilder(ctx.Provider.Dialect).BuildInsert(info, values);

        IReadOnlyDictionary<string, object?> keys;
        await using (var db = await OpenAsync(ctx, ct))
        {
            // The same lookup-side filter as on the form: otherwise importing a CSV
            // or calling the API would save rows that pickers never offer.
            await ValidateLookupFiltersAsync(ctx, info, values, null, db, null, ct);

            // If the insert carries the key values the caller supplied, a plain execute is enough
            // and those keys are reused. Otherwise the INSERT returns the generated key row, which
            // QuerySingleAsync reads.
            if (insert.ProvidedKeys is not null)
            {
                await Translated(ctx, info, DbOperation.Insert,
                    () => db.ExecuteAsync(Command(insert.Query, ct)));
                keys = insert.ProvidedKeys;
            }
            else
            {
                var created = await Translated(ctx, info, DbOperation.Insert,
                    () => db.QuerySingleAsync(Command(insert.Query, ct)));
                keys = new Dictionary<string, object?>(ToRow(created));
            }
        }

        // The reread runs after the insert's connection is disposed, so the returned and audited
        // row includes values the database filled in. A create is audited with no old values.
        var row = await GetByKeyAsync(ctx, info, keys, ct);
        await AuditAsync(ctx, info, AuditOperation.Create,
            AuditValues.Key(info, row!.AsReadOnly()), null,
            AuditValues.Serialize(AuditValues.Columns(info, row.AsReadOnly())), ct);
        return row;
    }

    public async Task<IDictionary<string, object?>> UpdateAsync(
        string conn, string schema, string table,
        IReadOnlyDictionary<string, string> key,
        IReadOnlyDictionary<string, JsonElement> body, CancellationToken ct,
        string? expectedVersion = null)
    {
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        Require(info, DataOperation.Update, "editar registros de");

        var keyValues = ParseKey(info, key);
        var values = ParseValues(info, body, MaxFileBytes);
        var query = new QueryBuilder(ctx.Provider.Dialect).BuildUpdate(info, keyValues, values);

        var before = await ExecuteMutationAsync(ctx, info, keyValues, expectedVersion, TracksChanges(info),
            async (db, tx) =>
            {
                // The cycle check and the edit's SELECTs run on this connection
                // too — a transaction needs them to see the open transaction.
                await CheckNoCycleAsync(ctx, info, db,
                    keyValues[info.PrimaryKey[0]]!, values, ct, tx);
                await ValidateLookupFiltersAsync(ctx, info, values, keyValues, db, tx, ct);
                var rows = await Translated(ctx, info, DbOperation.Update,
                    () => db.ExecuteAsync(Command(query, ct, tx)));
                // Zero affected rows throws inside the callback, so ExecuteMutationAsync sees the
                // failure before it returns.
                if (rows == 0)
                {
                    throw new NotFoundException("El registro no existe.");
                }
            }, ct);

        // The row is reread after ExecuteMutationAsync returns, so the result reflects what was
        // stored, including changes the database made.
        var after = await GetByKeyAsync(ctx, info, keyValues, ct);

        if (before is not null)
        {
            // Diff yields null when no audited column changed, and then no audit entry or notice
            // is written.
            var diff = AuditValues.Diff(info, before.AsReadOnly(), after!.AsReadOnly());
            if (diff is not null)
            {
                await AuditAsync(ctx, info, AuditOperation.Update,
                    AuditValues.Key(info, after!.AsReadOnly()), diff.Value.Item1, diff.Value.Item2, ct);
            }
        }

        return after!;
    }

    public async Task DeleteAsync(
        string conn, string schema, string table,
        IReadOnlyDictionary<string, string> key, CancellationToken ct,
        string? expectedVersion = null)
    {
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        Require(info, DataOperation.Delete, "eliminar registros de");

        var keyValues = ParseKey(info, key);
        var query = new QueryBuilder(ctx.Provider.Dialect).BuildDelete(info, keyValues);
        // With tracking on, the before row is the only copy of the deleted values. It supplies
        // both the audit key and the old values, and the new values are null.
        var before = await ExecuteMutationAsync(ctx, info, keyValues, expectedVersion, TracksChanges(info),
            async (db, tx) =>
            {
                var rows = await Translated(ctx, info, DbOperation.Delete,
                    () => db.ExecuteAsync(Command(query, ct, tx)));
                if (rows == 0)
                {
                    throw new NotFoundException("El registro no existe.");
                }
            }, ct);

        if (before is not null)
        {
            await AuditAsync(ctx, info, AuditOperation.Delete,
                AuditValues.Key(info, before!.AsReadOnly()),
                AuditValues.Serialize(AuditValues.Columns(info, before.AsReadOnly())), null, ct);
        }
    }

    /// <summary>
    /// Runs one database action and rethrows a DbException as the translated exception when the
    /// provider classifies it and the translator returns one.
    /// </summary>
    private async Task<T> Translated<T>(
        ConnectionContext ctx, TableInfo table, DbOperation op, Func<Task<T>> action)
    {
        try
        {
            return await action();
        }
        catch (DbException ex) when
            (DbErrorTranslator.Translate(ctx.Provider.ClassifyError(ex), table, op)
                is { } friendly)
        {
            // The schema service is told with CancellationToken.None, so a cancelled request still
            // invalidates the stale schema before the error is thrown.
            if (friendly is SchemaChangedException)
            {
                await _schemas.SchemaChangedAsync(ctx.Definition.Id, CancellationToken.None);
            }
            throw friendly;
        }
    }

    /// <summary>
    /// Does nothing when no version is expected or the row is missing. Otherwise it compares the
    /// row's "__version" value ordinally, and a missing or non-string value counts as null and
    /// therefore as a mismatch.
    /// </summary>
    private static void CheckVersion(IDictionary<string, object?>? current, string? expected)
    {
        if (expected is null || current is null)
        {
            return;
        }

        var actual = current.TryGetValue("__version", out var v)
            ? v as string
            : null;
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
        {
            throw new ConcurrencyException(current);
        }
    }

    /// <summary>
    /// Access is a flag set. For example, Access = Read|Update checked for Delete gives 0, which
    /// throws ForbiddenException.
    /// </summary>
    private static void Require(TableInfo table, DataOperation op, string verb)
    {
        if ((table.Access & op) == 0)
        {
            throw new ForbiddenException($"No tiene permiso para {verb} {table.FullName}.");
        }
    }

    /// <summary>
    /// Returns a binary column's bytes with a download name and content type, or null when the
    /// stored value is not a byte array (null, DBNull or any other type).
    /// </summary>
    public async Task<FileContent?> GetFileAsync(string conn, string schema, string table,
        IReadOnlyDictionary<string, string> key, string column, CancellationToken ct)
    {
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        var col = info.FindColumn(column)
                  ?? throw new NotFoundException($"La columna '{column}' no existe.");

        var keyValues = ParseKey(info, key);
        var query = new QueryBuilder(ctx.Provider.Dialect).BuildGetFile(info, keyValues, col);

        await using var db = await OpenAsync(ctx, ct);
        if (await db.ExecuteScalarAsync<object?>(Command(query, ct)) is not byte[] bytes)
        {
            return null;
        }

        // Sniff derives the file extension and content type from the bytes themselves.
        var (ext, contentType) = Sniff(bytes);
        // Key parts are joined with "-" in invariant culture. For example, table Docs, column Pdf
        // and key (7, 2) give "Docs-Pdf-7-2" plus the sniffed extension.
        var rowKey = string.Join("-", info.PrimaryKey.Select(k =>
            Convert.ToString(keyValues[k], CultureInfo.InvariantCulture)));
        var fileName = $"{info.Name}-{col.Name}-{rowKey}{ext}";

        return new FileContent(bytes, fileName, contentType);
    }
}

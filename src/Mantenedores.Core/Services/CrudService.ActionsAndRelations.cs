/*
 * Implements the read and action operations of CrudService that go beyond plain row editing:
 * walking a self-referencing table one level at a time, guarding against parent cycles, running
 * stored routines declared as table actions, listing many-to-many links, building lookup lists and
 * resolving display labels for raw values. Each public method first resolves the connection
 * context and the table metadata. It then builds SQL through QueryBuilder for the provider's
 * dialect, opens a connection with OpenAsync and maps the Dapper rows, read as dictionaries, into
 * small result records. On row-filtered tables, the target record is loaded with GetByKeyAsync
 * before anything is done with it. Actions also pass database errors through Translated and write
 * an audit entry once the routine has run.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Mantenedores.Core;
using Mantenedores.Core.Audit;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Overrides;
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Security;

namespace Mantenedores.Core.Services;

public sealed partial class CrudService
{
    // Tipo de archivo según sus primeros bytes: (extensión, tipo MIME).
    private static (string, string) Sniff(byte[] b)
    {
        // Compares the leading bytes of the buffer with each known signature in turn, and the
        // first match wins. Anything unmatched, including an empty buffer or one shorter than a
        // signature, falls back to a generic binary type.
        bool Starts(byte[] magic) => b.AsSpan().StartsWith(magic);

        if (Starts(new byte[] { 0x89, 0x50, 0x4E, 0x47 }))
        {
            return (".png", "image/png");
        }
        if (Starts(new byte[] { 0xFF, 0xD8, 0xFF }))
        {
            return (".jpg", "image/jpeg");
        }
        if (Starts(new byte[] { 0x47, 0x49, 0x46, 0x38 }))
        {
            return (".gif", "image/gif");
        }
        if (Starts(new byte[] { 0x25, 0x50, 0x44, 0x46 }))
        {
            return (".pdf", "application/pdf");
        }
        if (Starts(new byte[] { 0x50, 0x4B, 0x03, 0x04 }))
        {
            return (".zip", "application/zip");
        }
        return (".bin", "application/octet-stream");
    }

    /// <summary>
    /// Returns one level of a self-referencing table and throws when the table has no
    /// self-reference. A null or empty parent passes null as the parent value. Any other parent
    /// text is converted to the type of the first column of the self-reference key.
    /// </summary>
    public async Task<IReadOnlyList<TreeNode>> TreeAsync(string conn, string? schema,
        string table, string? parent, int take, CancellationToken ct)
    {
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        var fk = info.SelfReference
                 ?? throw new OperationNotAllowedException(
                     info.FullName + " no tiene una relación consigo misma.");
        object? parentValue = string.IsNullOrEmpty(parent)
            ? null
            : ValueConverter.FromString(info.FindColumn(fk.Columns[0]), parent);

        var query = new QueryBuilder(ctx.Provider.Dialect).BuildTreeLevel(info, parentValue, take);
        await using var db = await OpenAsync(ctx, ct);
        var rows = await db.QueryAsync(Command(query, ct));
        // Each row carries value, label and children aliases; a children value equal to 1 marks a
        // node that can be expanded, and any other number does not.
        return rows.Cast<IDictionary<string, object?>>()
                   .Select(r => new TreeNode(r["value"], r["label"]?.ToString(),
                                             Convert.ToInt32(r["children"]) == 1))
                   .ToList();
    }

    // ---- Integridad adicional (ciclos) -----------------------------------

    private async Task CheckNoCycleAsync(ConnectionContext ctx, TableInfo table,
        DbConnection db, object? self, IReadOnlyDictionary<string, object?> values,
        CancellationToken ct, DbTransaction? tx = null)
    {
        // Walks up the ancestors of the proposed parent, one query per level, and rejects the
        // change if the walk reaches the row itself. Example: saving row 5 with parent 7 while row
        // 7's parent is 5 reads 7 and fetches its parent 5, and the next step matches self and
        // throws.
        var fk = table.SelfReference;
        if (fk is null)
        {
            return;
        }
        var parentName = fk.Columns[0];
        var parent = values.FirstOrDefault(
            v => string.Equals(v.Key, parentName, StringComparison.OrdinalIgnoreCase));
        // There is nothing to check when the values do not set the parent column, set it to null,
        // or give no key for the row.
        if (parent.Key is null || parent.Value is null || self is null)
        {
            return;
        }
        var qb = new QueryBuilder(ctx.Provider.Dialect);
        // Keys are compared as FormatKey text, both against self and in the set of visited
        // ancestors.
        var seen = new HashSet<string>();
        object? current = parent.Value;
        // The walk ends at a root, where the parent is null, and is bounded at 10,000 levels.
        for (var depth = 0; current is not null && depth < 10_000; depth++)
        {
            if (FormatKey(current) == FormatKey(self))
            {
                throw new ValidationException(parentName,
                    "crearía un ciclo: el registro quedaría como su propio ancestro");
            }
            // A key met a second time means the chain already loops without passing through this
            // row, so the walk stops instead of repeating forever.
            if (!seen.Add(FormatKey(current)))
            {
                return; // ciclo preexistente fuera de este árbol: no es culpa de esta fila
            }
            // The same connection and optional transaction are used, so a parent change made
            // earlier in that transaction is seen by the walk.
            current = await db.ExecuteScalarAsync(Command(qb.BuildParentOf(table, current), ct, tx));
            // A null parent column comes back as DBNull; it is turned into null so the loop
            // condition ends the walk.
            if (current is DBNull)
            {
                current = null;
            }
        }
    }

    // ---- Acciones (rutinas almacenadas) ---------------------------------

    public async Task<ActionResult> ExecuteActionAsync(string conn, string? schema,
        string table, string actionName, IReadOnlyDictionary<string, string> key,
        IReadOnlyDictionary<string, JsonElement>? asked, CancellationToken ct)
    {
        // Execute permission on the table is required. The action is matched by name ignoring case
        // and then checked against the routines that exist on the connection, and the first
        // problem reported stops the call.
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        Require(info, DataOperation.Execute, "ejecutar acciones en");

        var action = info.Actions.FirstOrDefault(a =>
                         string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase))
                     ?? throw new NotFoundException(info.FullName + " no tiene la acción '" + actionName + "'.");
        var routines = await _schemas.GetRoutinesAsync(conn, ct);
        var unusable = OverrideApplier.ValidateActions(new[] { action }, routines)
                                      .Values.FirstOrDefault();
        if (unusable is not null)
        {
            throw new OperationNotAllowedException($"La acción '{action.Name}' no se puede ejecutar: {unusable}.");
        }
        // Validation has passed, so the routine named by the action is looked up by its full name,
        // ignoring case.
        var routine = routines.First(r =>
            string.Equals(r.FullName, action.Routine, StringComparison.OrdinalIgnoreCase));

        var keyValues = ParseKey(info, key);
        var given = action.Parameters ?? new Dictionary<string, ActionParameter>();

        // El registro al que se aplica se lee de antemano sólo si la tabla tiene
        // filtro de fila; los parámetros tomados de una columna lo leen recién
        // cuando hacen falta.
        var needsRow = info.HasRowFilter;
        IDictionary<string, object?>? row =
            needsRow ? await GetByKeyAsync(ctx, info, keyValues, ct) : null;
        var values = new List<object?>();
        var errors = new Dictionary<string, string>();
        // Parameters are resolved in the routine's declared order, so values lines up by position
        // with BuildCall and with the audit mapping further down. Each value comes from a column
        // of the keyed row, from the caller's JSON when the rule is marked Ask (a missing entry
        // gives null), or from the fixed text value in the action.
        foreach (var parameter in routine.Parameters)
        {
            var rule = given.First(kv =>
                string.Equals(kv.Key, parameter.Name, StringComparison.OrdinalIgnoreCase)).Value;
            try
            {
                if (!string.IsNullOrEmpty(rule.Column))
                {
                    var column = info.FindColumn(rule.Column)
                                 ?? throw new NotFoundException("La columna '" + rule.Column + "' no existe.");
                    // Key columns stay usable even when hidden; any other hidden column makes the
                    // whole action forbidden.
                    if (column.Hidden && !column.IsPrimaryKey)
                    {
                        throw new ForbiddenException(
                            $"La acción usa {rule.Column}, una columna que usted no puede ver.");
                    }
                    // Without a row filter the row is read only here, at most once, on the first
                    // parameter that takes a column.
                    row ??= (await GetByKeyAsync(ctx, info, keyValues, ct))!;
                    values.Add(row.TryGetValue(column.Name, out var existing) ? existing : null);
                }
                else if (rule.Ask == true)
                {
                    values.Add(asked != null && asked.TryGetValue(parameter.Name, out var raw)
                        ? ValueConverter.FromJson(parameter.AsColumn(), raw)
                        : null);
                }
                else
                {
                    values.Add(ValueConverter.FromString(parameter.AsColumn(), rule.Value));
                }
            }
            catch (ValidationException ex)
            {
                // Conversion errors are gathered under each parameter name, so all of them are
                // reported together in a single ValidationException.
                errors[parameter.Name] = string.Join(" ", ex.Errors.Values);
            }
        }
        if (errors.Count > 0)
            throw new ValidationException(errors);

        var query = new QueryBuilder(ctx.Provider.Dialect).BuildCall(routine, values);
        IReadOnlyList<IDictionary<string, object?>> rows;
        await using (var db = await OpenAsync(ctx, ct))
        {
            // Database errors raised by the routine are passed through Translated as an Update
            // operation.
            var raw = await Translated(ctx, info, DbOperation.Update,
                () => db.QueryAsync(Command(query, ct)));
            // One row more than MaxReportedErrors is read to tell whether more exist. For example,
            // with a limit of 50, reading 51 rows returns the first 50 and marks the result as
            // truncated. Rows are copied into plain dictionaries before the connection is
            // disposed.
            rows = raw.Cast<IDictionary<string, object?>>()
                      .Take(MaxReportedErrors + 1)
                      .Select(r => new Dictionary<string, object?>(r))
                      .ToList();
        }
        // The audit entry is written after the connection is closed and only when the call
        // succeeded. It records the key, the action name, the routine and each parameter value by
        // name.
        await AuditAsync(ctx, info, AuditOperation.Action, AuditValues.Key(info, keyValues.AsReadOnly()),
            null, AuditValues.Serialize(new Dictionary<string, object?>
            {
                ["action"] = action.Name,
                ["routine"] = routine.FullName,
                ["parameters"] = routine.Parameters.Select((p, i) => (p.Name, values[i])).ToDictionary(
                    x => x.Name, x => x.Item2),
            }), ct);
        return new ActionResult(rows.Take(MaxReportedErrors).ToList(), rows.Count > MaxReportedErrors);
    }

    public async Task<IReadOnlyList<LookupItem>> GetLinksAsync(string conn, string? schema,
        string table, IReadOnlyDictionary<string, string> key, string linkName, CancellationToken ct)
    {
        // Lists the target records currently linked to the owner through the bridge table, as
        // value and label pairs.
        var (ctx, _, link, bridge, target, ownerId) =
            await ResolveLinkAsync(conn, schema, table, key, linkName, ct);

        var query = new QueryBuilder(ctx.Provider.Dialect).BuildLinkedValues(bridge, target, link, ownerId);
        await using var db = await OpenAsync(ctx, ct);
        var rows = await db.QueryAsync(Command(query, ct));
        return rows.Cast<IDictionary<string, object?>>()
                   .Select(r => new LookupItem(r["value"], r["label"]?.ToString()))
                   .ToList();
    }

    private static void RequireWritableRequired(TableInfo info)
    {
        // Every column that blocks inserts is reported at once, each under its own name.
        var blocked = info.Columns.Where(c => c.BlocksInsert).ToList();
        if (blocked.Count > 0)
        {
            throw new ValidationException(blocked.ToDictionary(c => c.Name,
                _ => "es obligatoria y usted no puede escribirla: pida permiso de Editar en esta columna para crear registros"));
        }
    }

    private async Task<(ConnectionContext, TableInfo, ManyToManyLink, TableInfo, TableInfo, object?)>
        ResolveLinkAsync(string conn, string? schema, string table,
            IReadOnlyDictionary<string, string> key, string linkName, CancellationToken ct)
    {
        var (ctx, owner) = await _schemas.GetTableAsync(conn, schema, table, ct);
        // Links are matched by name ignoring case; the bridge and target tables are taken from the
        // connection's schema.
        var link = owner.ManyToMany.FirstOrDefault(l =>
                       string.Equals(l.Name, linkName, StringComparison.OrdinalIgnoreCase))
                   ?? throw new NotFoundException(owner.FullName + " no tiene la relación '" + linkName + "'.");
        var bridge = ctx.Schema.FindTable(link.BridgeSchema, link.BridgeTable);
        var target = ctx.Schema.FindTable(link.TargetSchema, link.TargetTable);
        var ownerKey = ParseKey(owner, key);
        if (owner.HasRowFilter)
        {
            // El dueño debe ser visible bajo el filtro de fila.
            await GetByKeyAsync(ctx, owner, ownerKey, ct);
        }
        // The result of the row-filter lookup above is discarded, because that call serves only as
        // the visibility check. Only the first primary key column is returned as the owner id, so
        // links are keyed by a single value.
        return (ctx, owner, link, bridge, target, ownerKey[owner.PrimaryKey[0]]);
    }

    public async Task<IReadOnlyList<LookupItem>> LookupAsync(string conn, string? schema,
        string table, string? search, int take, CancellationToken ct,
        IReadOnlyDictionary<string, string>? equals = null)
    {
        // Builds the options of a picker: the search text and the optional equality filters narrow
        // the rows, and take caps how many are returned.
        var (ctx, info) = await RecursoAsync(conn, schema, table, ct);
        var query = new QueryBuilder(ctx.Provider.Dialect).BuildLookup(info, search, take, equals);
        await using var db = await OpenAsync(ctx, ct);
        var rows = await db.QueryAsync(Command(query, ct));
        return rows.Select(r =>
        {
            var row = (IDictionary<string, object?>)r;
            // Con clave compuesta, cada columna de la PK viene en su alias __k0, __k1...
            object? value = info.PrimaryKey.Count == 1
                ? row["value"]
                : info.PrimaryKey.Select((k, n) => (k, row[$"__k{n}"]))
                                 .ToDictionary(x => x.k, x => x.Item2);
            // With a composite key, value is a dictionary from each key column name to its value,
            // in key order.
            return new LookupItem(value, row["label"]?.ToString());
        }).ToList();
    }

    public async Task<IReadOnlyDictionary<string, string>> LabelsAsync(string conn, string? schema,
        string table, string column, IReadOnlyCollection<JsonElement> values, CancellationToken ct)
    {
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        // Without View permission, or for an unknown column or one hidden from the user (a key
        // column stays usable, as in actions), the result is an empty map rather than an error.
        var target = info.Access.HasFlag(DataOperation.View)
            && info.FindColumn(column) is { } found && (!found.Hidden || found.IsPrimaryKey) ? found : null;
        if (target is null)
        {
            return new Dictionary<string, string>();
        }

        var parsed = new List<object?>();
        // Only the first 500 values are considered, and values that convert to null are dropped.
        foreach (var element in values.Take(500))
        {
            try
            {
                var value = ValueConverter.FromJson(target, element);
                if (value is not null)
                {
                    parsed.Add(value);
                }
            }
            catch (ValidationException)
            {
                // Un valor que no calza con el tipo de la columna no tiene etiqueta.
            }
        }

        // When BuildLabels returns null, no query is run and the result is an empty map.
        var query = new QueryBuilder(ctx.Provider.Dialect).BuildLabels(info, target.Name, parsed);
        if (query is null)
        {
            return new Dictionary<string, string>();
        }
        await using var db = await OpenAsync(ctx, ct);
        var rows = await Translated(ctx, info, DbOperation.Read,
            () => db.QueryAsync(Command(query, ct)));
        var labels = new Dictionary<string, string>();
        foreach (var item in rows)
        {
            var row = (IDictionary<string, object?>)item;
            var label = row["label"];
            if (label is not null)
            {
                // Labels are keyed by the value as invariant-culture text, and a null value
                // becomes an empty key. Rows without a label are left out, and a repeated value
                // keeps the last label read.
                labels[Convert.ToString(row["value"], CultureInfo.InvariantCulture) ?? ""] = label.ToString()!;
            }
        }
        return labels;
    }
}

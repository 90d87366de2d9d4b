/*
 * Replaces the full set of links from one owner row to target rows through a bridge table, so the
 * bridge ends up holding exactly the requested foreign values. Input values are converted and
 * validated first. Then, inside one transaction, the current linked values are read, unwanted
 * bridge rows are deleted and missing ones inserted. Values are compared by their
 * invariant-culture text, so database and JSON values of different CLR types still match.
 */
using System.Text.Json;
using Dapper;
using Mantenedores.Core.Audit;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Security;

namespace Mantenedores.Core.Services;

public sealed partial class CrudService
{
    public async Task<IReadOnlyList<LookupItem>> UpdateLinksAsync(
        string conn, string schema, string table,
        IReadOnlyDictionary<string, string> key,
        IReadOnlyList<JsonElement> values,
        string? linkName = null, CancellationToken ct = default)
    {
        var (ctx, owner, link, bridge, target, ownerId) = await ResolveLinkAsync(
            conn, schema, table, key, linkName, ct);

        // The permission check is on the owner table and runs before any input is converted or the
        // database is touched.
        Require(owner, DataOperation.Update, "editar registros de");

        if (!bridge.IsEditable)
            throw new OperationNotAllowedException($"{bridge.FullName} es de solo lectura.");

        var fkColumn = bridge.FindColumn(link.ForeignColumn);
        var wanted = new Dictionary<string, object>();

        var errors = new Dictionary<string, string>();

        foreach (var element in values)
            try
            {
                // A JSON value that converts to null counts as invalid, so a link to nothing can
                // never be inserted.
                var fk = ValueConverter.FromJson(fkColumn, element)
                         ?? throw new ValidationException(link.Name, "no se aceptan valores vacíos");

                // Keying by FormatKey drops duplicate inputs and keeps the first. For example, an
                // int 5 read from the database and a long 5 converted from JSON both format as "5"
                // and match.
                wanted.TryAdd(FormatKey(fk), fk);
            }
            catch (ValidationException e)
            {
                errors[link.Name] = string.Join(" ", e.Errors.Values);
            }

        // Failures are gathered over every element and thrown together, so no statement runs if
        // any value is invalid.
        if (errors.Count > 0)
            throw new ValidationException(errors);

        var builder = new QueryBuilder(ctx.Provider.Dialect);

        await using (var db = await OpenAsync(ctx, ct))
        await using (var tx = await db.BeginTransactionAsync(ct))
        {
            var allFks = (await db.QueryAsync(
                    Command(builder.BuildLinkedValues(bridge, target, link, ownerId), ct, tx)))
                .Cast<IDictionary<string, object>>()
                .Select(r => r["value"]).ToList();

            // The current keys are taken before any delete, and the insert loop and the added list
            // below both compare against this snapshot.
            var currentKeys = allFks.Select(FormatKey).ToHashSet();

            //DELETE (all current FK w/o wanted) & INSERT (all wanted w/o current FKs)
            foreach (var fk in allFks.Where(fk => !wanted.ContainsKey(FormatKey(fk))))
            {
                // Each delete matches one bridge row by the owner and foreign value pair.
                var delete = builder.BuildDelete(bridge, new Dictionary<string, object?> { [link.LocalColumn] = ownerId, [link.ForeignColumn] = fk });
                await Translated(ctx, bridge, DbOperation.Delete,
                    () => db.ExecuteAsync(Command(delete, ct, tx)));
            }

            foreach (var (_, fk) in wanted.Where(w => !currentKeys.Contains(w.Key)))
            {
                var insert = builder.BuildInsert(bridge, new Dictionary<string, object?> { [link.LocalColumn] = ownerId, [link.ForeignColumn] = fk });
                await Translated(ctx, bridge, DbOperation.Insert,
                    () => db.ExecuteAsync(Command(insert.Query, ct, tx)));
            }

            // The commit happens before auditing, so the audit write is not part of this
            // transaction.
            await tx.CommitAsync(ct);

            var removed = allFks.Where(fk => !wanted.ContainsKey(FormatKey(fk))).ToList();
            var added = wanted.Where(w => !currentKeys.Contains(w.Key)).Select(w => w.Value).ToList();

            // An audit entry is written only when rows changed. It records the full old list and
            // the full wanted list, not just the differences.
            if (removed.Count > 0 || added.Count > 0)
                await AuditAsync(
                    ctx, owner, AuditOperation.Links,
                    AuditValues.Key(owner, new Dictionary<string, object> { [owner.PrimaryKey[0]] = ownerId }.AsReadOnly()),
                    AuditValues.Serialize(new Dictionary<string, object?> { [link.Name] = allFks }),
                    AuditValues.Serialize(new Dictionary<string, object?> { [link.Name] = wanted.Values.ToList() }),
                    ct);
        }

        // The result is read again after the commit rather than built from the wanted set.
        return await GetLinksAsync(conn, schema, table, key, linkName, ct);
    }

    /// <summary>El texto de un valor de clave, en cultura invariante, para comparar valores de distinto origen.</summary>
    private static string FormatKey(object? value) =>
        Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
}

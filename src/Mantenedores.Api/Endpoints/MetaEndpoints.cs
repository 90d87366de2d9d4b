using Mantenedores.Api.Auth;
using Mantenedores.Api.Licensing;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Services;
using Mantenedores.Core.Notifications;
using Mantenedores.Core.Overrides;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Security;

namespace Mantenedores.Api.Endpoints;

/// <summary>
/// <para>
/// Metadata with relationships already resolved, one call at a time, so the <c>UI</c> does not have
/// to stitch the tables list with every detail. <c>{conn}</c> is the registered connection.
/// </para>
/// <para>
/// Every query runs in a short-lived connection inside <c>SchemaService</c>: dispose the
/// endpoints' contexts would do nothing since they are not what touches the database, and an error in
/// the context closes it and breaks every request that follows until the <c>API</c> restarts.
/// </para>
/// </summary>
public static class MetaEndpoints
{
    public static void MapMeta(this IEndpointRouteBuilder app)
    {
        // Indica a la UI de mantenimiento si los avisos en vivo de cambios están activos.
        // Sólo ConfigureTables.
        app.MapGet("/api/meta/notifications",
            (IChangeNotifier notifier) =>
                new { enabled = notifier.Enabled })
            .RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));
        // Everything in this group needs only an authenticated user. Routes that add the
        // ConfigureTables policy narrow that further; /tables, /tables/{schema}/{table}, /refresh
        // and /diff do not.
        var conn = app.MapGroup("/api/meta/{conn}").RequireAuthorization();

        conn.MapGet("/tables", async (string conn, SchemaService schemas, CancellationToken ct) =>
        {
            var ctx = await schemas.GetContextAsync(conn, ct);
            return Summarize(ctx.Schema);
        });

        conn.MapGet("/tables/{schema}/{table}", async (
            string conn, string schema, string table, SchemaService schemas, CancellationToken ct) =>
        {
            // Only the table info is returned; the first element of the tuple is ignored.
            var (_, info) = await schemas.GetTableAsync(conn, schema, table, ct);
            return info;
        });

        conn.MapPost("/refresh", async (string conn, SchemaService schemas, CancellationToken ct) =>
            Summarize(await schemas.RefreshAsync(conn, ct)));

        conn.MapGet("/diff", (string conn, SchemaService schemas, CancellationToken ct)
            => schemas.GetDiffAsync(conn, ct));

        conn.MapPost("/diff/accept", (string conn, SchemaService schemas,
                System.Security.Claims.ClaimsPrincipal user, CancellationToken ct)
            => schemas.AcceptSchemaAsync(conn, user.Identity?.Name, ct))
            .RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));

        conn.MapGet("/routines", (string conn, SchemaService schemas, CancellationToken ct)
            => schemas.GetRoutinesAsync(conn, ct))
            .RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));

        // Todas las anulaciones guardadas de esta conexión. Sólo entrega lo que un redactor ya conoce a
        // través de <c>/tables</c>, más la anulación misma.
        conn.MapGet("/overrides", async (string conn, SchemaService schemas, CancellationToken ct) =>
        {
            await schemas.GetRawSchemaAsync(conn, ct);
            var all = await schemas.Overrides.ListAsync(conn, ct);
            // The listing is ordered by schema and then by table, so the catalogue order does not
            // depend on the store's order.
            return all.Select(static kv => new OverrideEntry(kv.Key.Schema, kv.Key.Table, kv.Value))
                      .OrderBy(static e => e.Schema).ThenBy(static e => e.Table).ToList();
        }).RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));

        conn.MapGet("/overrides/{schema}/{table}", async (
            string conn, string schema, string table, SchemaService schemas, CancellationToken ct) =>
        {
            var info = await RawTableAsync(schemas, conn, schema, table, ct);
            // An existing table with no override returns an empty TableOverride, not 404. A 404
            // comes only when the table is missing from the raw schema.
            return await FindAsync(schemas, conn, info, ct) ?? new TableOverride();
        }).RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));

        conn.MapPut("/overrides/{schema}/{table}", async (
            string conn, string schema, string table, TableOverride body,
            SchemaService schemas, System.Security.Claims.ClaimsPrincipal user, CancellationToken ct) =>
        {
            // Validate before saving: an override with a typo (a label on a field the table does not
            // have) would be saved and only break later when the metadata is resolved, far from the
            // edit that caused it.
            // Valida la forma (<c>OverrideApplier.Validate</c>) y las <c>acciones</c> de la anulación
            // contra las rutinas de la base de datos.
            var raw = await schemas.GetRawSchemaAsync(conn, ct);
            // From here on the table is addressed by info.Schema and info.Name, the raw spelling,
            // not the route values, so saving 'DBO/orders' for a raw 'dbo.Orders' stores under
            // 'dbo.Orders'.
            var info = await RawTableAsync(schemas, conn, schema, table, ct);
            // Shape errors throw here, before actions are looked at, so a body with both kinds of
            // error gets only the shape errors in this response. ValidateAsync reports both
            // together.
            OverrideApplier.Validate(raw, info.Schema, info.Name, body);

            // Se agrupa todo en un único 400 por campo (igual que OverrideApplier).
            if (body.Actions is { Count: > 0 })
            {
                var routines = await schemas.GetRoutinesAsync(conn, ct);
                var errors = OverrideApplier.ValidateActions(body.Actions, routines);
                if (errors is { Count: > 0 })
                    throw new ValidationException(errors);
            }

            // Clave insensible a las mayúsculas. Si quedan dos variantes, el <c>DELETE</c> del mismo
            // efecto borra las dos.
            await RemoveVariantsAsync(schemas, conn, info.Schema, info.Name, ct);
            await schemas.Overrides.SaveAsync(conn, info.Schema, info.Name, body, user.Identity?.Name, ct);
            // This is signalled after the save and before the read below, so the returned info is
            // read once the change has been announced.
            await schemas.OverridesChangedAsync(conn, ct);
            // The response is the effective table metadata after the change, not the body that was
            // saved.
            return (await schemas.GetTableAsync(conn, info.Schema, info.Name, ct)).Table;
        }).RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));

        // What the editor could set on each field of a table, derived from the schema: suggestions,
        // never a mandate.
        conn.MapGet("/suggestions/{schema}/{table}", async (
            string conn, string schema, string table, SchemaService schemas, CancellationToken ct)
            => await SuggestionsAsync(schemas, conn, schema, table, ct))
            .RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));

        // Preview WITHOUT writing. For the editor to see what will happen with the effective metadata
        // while it is being written, instead of having to save, look and redo: whether the body
        // passes the same validations as saving, and what the effective result is (applies the body
        // over the schema).
        conn.MapPost("/overrides/{schema}/{table}/preview", async (
            string conn, string schema, string table, TableOverride body,
            SchemaService schemas, CancellationToken ct) =>
            await PreviewAsync(schemas, conn, schema, table, body, ct))
                .RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));

        // Proposals: an override that waits for someone else's OK. The candidate goes through the same
        // validations as <c>PUT</c> — a proposal whose body cannot be accepted would only break the day
        // someone approves it.
        conn.MapGet("/proposals", async (string conn, string? status, IProposalStore proposals,
                SchemaService schemas, CancellationToken ct) =>
        {
            await schemas.GetDefinitionAsync(conn, ct);
            // With no status query value, only pending proposals are listed.
            return await proposals.ListAsync(conn, status ?? ProposalStatus.Pending, ct);
        }).RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));

        conn.MapPost("/proposals", async (
            string conn, ProposalRequest body, IProposalStore proposals,
            SchemaService schemas, System.Security.Claims.ClaimsPrincipal user, CancellationToken ct)
            => await ProposeAsync(schemas, proposals, conn, body.Schema, body.Table,
                body.Value, body.Reason, user.Identity?.Name, ct))
                .RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));

        // Acepta o descarta una solicitud. Aceptarla sólo la marca como resuelta; aplicarla queda para
        // el <c>PUT</c> habitual, así una solicitud que ya no aplica no escribe sobre una anulación que
        // otro cambió.
        conn.MapPost("/proposals/{id}/{action}", async Task<IResult> (
            string conn, string id, string action, IProposalStore proposals,
            System.Security.Claims.ClaimsPrincipal user, CancellationToken ct) =>
        {
            var proposal = await proposals.GetAsync(id, ct);
            // A proposal that belongs to another connection gets the same 404 as a missing id. The
            // connection is compared without regard to case.
            if (proposal is null || !Same(proposal.Connection, conn))
                return Results.NotFound();

            // Only the exact lowercase words are accepted. Anything else throws before SaveAsync,
            // so the stored proposal stays unchanged.
            var status = action switch
            {
                "accept" => ProposalStatus.Accepted,
                "discard" => ProposalStatus.Discarded,
                _ => throw new ValidationException("action", "use accept o discard"),
            };
            await proposals.SaveAsync(proposal with
            {
                Status = status, ResolvedBy = user.Identity?.Name, ResolvedAt = DateTimeOffset.UtcNow,
            }, ct);
            return Results.NoContent();
        }).RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));

        // Copia las anulaciones de otra conexión (<c>from</c>) a ésta, de las tablas indicadas
        // (<c>tables</c>) o de todas. <c>apply</c> decide si escribe; <c>replaceAll</c> si reemplaza
        // lo que ya existe; <c>schemaMap</c> renombra schemas al copiar. Sólo ConfigureTables.
        conn.MapPost("/overrides/copy", async (
            string conn, OverrideCopyRequest body, OverrideCopier copier,
            System.Security.Claims.ClaimsPrincipal user, LicenseService license, CancellationToken ct) =>
        {
            // Las primitivas de anulaciones componen el copiado.
            await license.RequireAsync(Feature.CopySettings, ct);
            // This runs only once the license check above has returned, so no copy starts without
            // the feature.
            return await copier.CopyAsync(body.From, conn, body.SchemaMap,
                body.ReplaceAll, body.Apply, user.Identity?.Name, ct, body.Parts, body.Tables);
        }).RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));

        conn.MapDelete("/overrides/{schema}/{table}", async Task<IResult> (
            string conn, string schema, string table, SchemaService schemas, CancellationToken ct) =>
        {
            // True if at least one variant was deleted. The change signal is sent only then, and a
            // table with no stored override answers 404.
            var removed = await RemoveVariantsAsync(schemas, conn, schema, table, ct);
            if (removed)
                await schemas.OverridesChangedAsync(conn, ct);
            return removed ? Results.NoContent() : Results.NotFound();
        }).RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));
    }

    /// <summary>Sugerencias para cambiar una tabla: los campos mismos, nunca un mandato.</summary>
    public static async Task<IReadOnlyList<Suggestion>> SuggestionsAsync(SchemaService schemas,
        string conn, string schema, string table, CancellationToken ct)
    {
        var raw = await schemas.GetRawSchemaAsync(conn, ct);
        var info = await RawTableAsync(schemas, conn, schema, table, ct);
        // With no stored override, suggestions are computed against an empty one.
        var current = await FindAsync(schemas, conn, info, ct) ?? new TableOverride();
        // Over the UNRESTRICTED metadata: the candidates mirror the server's inference (referenced
        // table, its code column), and that inference may rely on columns the role cannot read.
        var definition = (await schemas.GetUnrestrictedContextAsync(conn, ct)).Schema;
        // Falls back to the raw table when the unrestricted definition does not list it.
        var effective = definition.FindTable(info.Schema, info.Name) ?? info;
        return OverrideSuggester.Valid(raw, info.Schema, info.Name, current,
            OverrideSuggester.For(definition, effective, current));
    }

    /// <summary>
    /// <para>
    /// Preview WITHOUT writing: applies the body over the schema to see what will happen with the
    /// effective metadata, and validates it as <c>PUT</c> does. Nothing is saved.
    /// </para>
    /// <para>
    /// It applies over the whole set of overrides with the CANDIDATE for this table, and only
    /// over those and not over the schema as it is: a key that points to another override-only table is
    /// valid (it will exist once saved), and the editor needs to see what will happen then, not a
    /// rejection with no way out. Applying on <c>raw</c> would show it as dangling and a useful body
    /// could not be written.
    /// </para>
    /// </summary>
    public static async Task<OverridePreview> PreviewAsync(SchemaService schemas,
        string conn, string schema, string table, TableOverride value, CancellationToken ct)
    {
        var raw = await schemas.GetRawSchemaAsync(conn, ct);
        var info = await RawTableAsync(schemas, conn, schema, table, ct);
        var stored = await schemas.Overrides.ListAsync(conn, ct);
        // Every case variant of this table's key is dropped before the candidate goes in, so a
        // stored override with different casing never applies alongside the candidate.
        var others = stored.Where(kv => !Same(kv.Key.Schema, info.Schema) || !Same(kv.Key.Table, info.Name))
                           .ToDictionary(kv => kv.Key, kv => kv.Value);
        // The candidate is keyed by the raw spelling from the database, the same key PUT saves
        // under, so the preview matches what saving would produce.
        others[(info.Schema, info.Name)] = value;
        // The rules LISTED by field, not thrown one at a time: the preview is the editor's working
        // surface, and it marks them on the fields.
        var diagnostics = await ValidateAsync(schemas, conn, info, value, ct);
        // Each field becomes a one-element array, since the dictionary holds only one message per
        // key.
        var errors = diagnostics.ToDictionary(d => d.Key, d => new[] { d.Value });
        var effective = OverrideApplier.Apply(raw, others).FindTable(info.Schema, info.Name);
        return new OverridePreview(effective, errors);
    }

    /// <summary>
    /// <para>
    /// Validates a candidate override WITHOUT writing: the same rules as the <c>PUT</c> —
    /// <c>OverrideApplier.Validate</c> and the declared actions — listed by field. So a solicitud
    /// that would not pass today is marked on the same fields as a preview, instead of whoever
    /// approves finding out.
    /// </para>
    /// </summary>
    public static async Task<Dictionary<string, string>> ValidateAsync(SchemaService schemas,
        string conn, TableInfo info, TableOverride value, CancellationToken ct)
    {
        var diagnostics = new Dictionary<string, string>();
        try
        {
            OverrideApplier.Validate(await schemas.GetRawSchemaAsync(conn, ct), info.Schema, info.Name, value);
        }
        catch (ValidationException ex)
        {
            foreach (var (k, v) in ex.Errors)
                diagnostics[k] = v;
        }

        // An action message overwrites a shape message with the same key, so each field carries
        // one message and the action one wins.
        if (value.Actions is { Count: > 0 } declaredActions)
        {
            var routines = await schemas.GetRoutinesAsync(conn, ct);
            foreach (var (k, v) in OverrideApplier.ValidateActions(declaredActions, routines))
                diagnostics[k] = v;
        }

        return diagnostics;
    }

    /// <summary>Crea una solicitud pendiente. No aplica nada: eso ocurre al aceptarla.</summary>
    public static async Task<OverrideProposal> ProposeAsync(SchemaService schemas,
        IProposalStore proposals, string conn, string schema, string table,
        TableOverride value, string? reason, string? user, CancellationToken ct)
    {
        var info = await RawTableAsync(schemas, conn, schema, table, ct);
        // All shape and action errors are collected first and thrown as one ValidationException,
        // so nothing is saved unless the list is empty.
        var errors = await ValidateAsync(schemas, conn, info, value, ct);
        if (errors.Count > 0)
            throw new ValidationException(errors);

        var proposal = new OverrideProposal
        {
            Id = Guid.NewGuid().ToString("N"),
            Connection = conn,
            Schema = info.Schema,
            Table = info.Name,
            Value = value,
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim()[..Math.Min(reason.Trim().Length, 4000)],
            CreatedBy = user,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        await proposals.SaveAsync(proposal, ct);
        return proposal;
    }

    /// <summary>
    /// <para>
    /// La tabla CRUDA (estructura de la base de datos sin anulaciones): la llave de una anulación es
    /// SIEMPRE el schema/tabla CRUDOS, incluso cuando la anulación corrige el nombre.
    /// </para>
    /// </summary>
    public static async Task<TableInfo> RawTableAsync(SchemaService schemas,
        string conn, string schema, string table, CancellationToken ct)
    {
        var raw = await schemas.GetRawSchemaAsync(conn, ct);
        // An unknown table throws NotFoundException instead of returning null, so callers can use
        // the result directly.
        return raw.FindTable(schema, table)
               ?? throw new NotFoundException($"La tabla '{schema}.{table}' no existe en '{conn}'.");
    }

    /// <summary>La anulación guardada de una tabla, si la hay, con la clave sin distinguir mayúsculas.</summary>
    public static async Task<TableOverride?> FindAsync(SchemaService schemas, string conn, TableInfo info, CancellationToken ct)
    {
        var all = await schemas.Overrides.ListAsync(conn, ct);
        return all.Where(kv => Same(kv.Key.Schema, info.Schema) && Same(kv.Key.Table, info.Name))
                  .Select(kv => kv.Value)
                  .FirstOrDefault();
    }

    /// <summary>
    /// Quita las anulaciones de esta tabla. Con identificadores sin comillas la base acepta el mismo
    /// objeto escrito distinto, y cada escritura usó la que llegó en la ruta: una ya guardada puede
    /// haber quedado con otra. Borra todas las que coinciden sin distinguir mayúsculas.
    /// </summary>
    static async Task<bool> RemoveVariantsAsync(SchemaService schemas, string conn, string schema, string table,
        CancellationToken ct)
    {
        var all = await schemas.Overrides.ListAsync(conn, ct);
        var removed = false;
        foreach (var key in all.Keys.Where(k => Same(k.Schema, schema) && Same(k.Table, table)))
            removed |= await schemas.Overrides.DeleteAsync(conn, key.Schema, key.Table, ct);
        return removed;
    }

    /// <summary>
    /// The comparison is ordinal and ignores case, with no culture rules, so 'ORDERS' and 'orders'
    /// match on any server locale.
    /// </summary>
    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Counts stand in for the full column and key lists, so the summary stays small, and the
    /// override warnings travel with it.
    /// </summary>
    public static SchemaSummary Summarize(DatabaseSchema s) => new(s.Hash, s.ReadAt,
        s.Tables.Select(t => new TableSummary(t.Schema, t.Name, t.Kind, t.IsEditable, t.HasPrimaryKey,
            t.DisplayColumn, t.Columns.Count, t.ForeignKeys.Count, t.ReferencedBy.Count,
            t.Label, t.Group, t.Hidden,
            // Lo que el papel puede hacer sobre cada tabla. La API lo hace cumplir por su cuenta;
            // esto es informarle a la interfaz, no autorizar.
            DataOperations.ToNames(t.Access), t.Labels))
            .ToList(), s.OverrideWarnings);

    public sealed record TableSummary(string Schema, string Name, TableKind Kind, bool Editable,
        bool HasPrimaryKey, string? DisplayColumn, int Columns, int ForeignKeys, int ReferencedBy,
        // La etiqueta, el grupo y si está oculta, según la anulación de la tabla.
        string? Label, string? Group, bool Hidden,
        // Lo que el usuario conectado puede hacer sobre esta tabla.
        IReadOnlyList<string> Access,
        // Las etiquetas que la anulación pone en los campos, nombre por nombre.
        IReadOnlyDictionary<string, string>? Labels = null);

    /// <summary>
    /// El resumen lleva los AVISOS de las anulaciones, junto a las tablas.
    /// </summary>
    public sealed record SchemaSummary(string Hash, DateTimeOffset ReadAt,
        IReadOnlyList<TableSummary> Tables, IReadOnlyList<string> Warnings);

    /// <summary>Qué se ha anulado en cada tabla, para el catálogo del administrador.</summary>
    public sealed record OverrideEntry(string Schema, string Table, TableOverride Settings);

    /// <summary>
    /// <para>Preview without writing: what will happen with the effective metadata and if it passes what <c>PUT</c> validates.</para>
    /// </summary>
    public sealed record OverridePreview(TableInfo Table, IReadOnlyDictionary<string, string[]> Errors);
}

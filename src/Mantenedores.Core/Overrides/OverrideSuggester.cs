using System.Text.RegularExpressions;
using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Overrides;

/// <summary>
/// Sugiere <i>overrides</i> a partir de la propia estructura de la base de datos
/// (metadata). Cada nivel escanea la estructura real sin nombres cableados:
///   nivel 1 — columna <c>...ID</c> sin FK declarada cuyo sufijo coincide con
///             una tabla por la PK (mismo tipo) ⇒ relación virtual;
///   nivel 2 — para cada relación sin filtro, cada columna de la tabla
///             referenciada que apunta a la misma tabla que otra relación de
///             esta entidad ⇒ filtro del lookup por esa otra columna;
///   nivel 3 (reglas fijas) — columnas técnicas de auditoría como de solo
///             lectura y ocultas en la grilla; columnas de correo con patrón
///             de e-mail.
/// Cada sugerencia se valida aplicándola individualmente; las inválidas y las
/// que exigen una relación que no resulta válida se descartan.
/// </summary>
public static partial class OverrideSuggester
{
    private static readonly HashSet<string> TechnicalNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "creationdate", "createdate", "createdat", "created", "createdon", "fechacreacion", "fechaalta", "fecharegistro",
        "modifieddate", "modifydate", "modifiedat", "updatedat", "updated", "updatedon", "modifiedon", "lastmodified", "fechamodificacion", "fechaactualizacion",
        "createdby", "creadopor", "usuariocreacion", "modifiedby", "updatedby", "modificadopor", "usuariomodificacion",
        "hostname", "host", "ipaddress", "ip", "terminal", "workstation", "equipo",
        "rowstatus", "rowversion", "timestamp", "rowguid", "syncstatus", "lastsync"
    };

    public const string EmailPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";

    public static IReadOnlyList<Suggestion> For(
        DatabaseSchema schema, TableInfo table, TableOverride? current)
    {
        // A null override is treated as empty.
        current ??= new TableOverride();
        var all = new List<Suggestion>();
        var fkColumns = table.ForeignKeys.SelectMany(f => f.Columns).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Nivel 1 — relaciones virtuales.
        var virtualTargets = new List<(ColumnInfo Col, TableInfo Target, ColumnInfo TargetCol)>();
        foreach (var column in table.Columns.Where(c => !fkColumns.Contains(c.Name) && !c.IsPrimaryKey && c.IsSelectable))
        {
            var target = FindTarget(schema, table, column);
            if (target is null) continue;
            virtualTargets.Add((column, target.Value.Table, target.Value.PkColumn));
            all.Add(new Suggestion(
                "relation:" + column.Name, SuggestionKind.Relation, column.Name,
                new TableOverride
                {
                    VirtualForeignKeys =
                    [
                        new VirtualForeignKey([column.Name], target.Value.Table.Schema, target.Value.Table.Name, [target.Value.PkColumn.Name])
                    ]
                }, target.Value.Table.Schema, target.Value.Table.Name, target.Value.PkColumn.Name));
        }

        // Nivel 2 — filtros por lookups de esta entidad (declarados o nuevos).
        var relations = table.ForeignKeys
            .Where(f => f.IsSingleColumn)
            .Select(f => (Column: f.Columns[0], RefSchema: f.RefSchema, RefTable: f.RefTable, Declared: f.LookupFilters.Count > 0, Virtual: false))
            .Concat(virtualTargets.Select(r => (Column: r.Col.Name, RefSchema: r.Target.Schema, RefTable: r.Target.Name, Declared: false, Virtual: true)))
            .ToList();
        // Skips relations that already have declared filters or a filter in the current override.
        foreach (var rel in relations.Where(r => !r.Declared
                     && !(current.LookupFilters?.Keys.Any(k => Same(k, r.Column)) ?? false)))
        {
            var peer = schema.FindTable(rel.RefSchema, rel.RefTable);
            if (peer is null) continue;
            foreach (var tc in peer.Columns.Where(c => !c.IsPrimaryKey))
            {
                // The peer column's declared FK is preferred; the same inference as level 1 is the
                // fallback.
                var targetFk = peer.ForeignKeys.FirstOrDefault(f => f.IsSingleColumn && Same(f.Columns[0], tc.Name));
                (string s, string t) pointsTo;
                if (targetFk is not null) pointsTo = (targetFk.RefSchema, targetFk.RefTable);
                else
                {
                    var r = FindTarget(schema, peer, tc);
                    if (r is null) continue;
                    pointsTo = (r.Value.Table.Schema, r.Value.Table.Name);
                }
                if (pointsTo.s is null && pointsTo.t is null) continue;
                // Looks for another relation of this entity aimed at the table the peer column
                // points to. Example: entity has RegionID and CiudadID, and Ciudades.RegionID
                // points to Regiones, so the Ciudad picker is filtered by the chosen RegionID.
                var outer = relations.FirstOrDefault(o =>
                    !Same(o.Column, rel.Column) && Same(o.RefSchema, pointsTo.s) && Same(o.RefTable, pointsTo.t));
                // No match leaves the default tuple, whose Column is null.
                if (outer.Column is null) continue;
                // Filters on a virtual relation require that relation's suggestion, so they stand
                // or fall with it.
                all.Add(new Suggestion(
                    "filter:" + rel.Column + ":" + tc.Name, SuggestionKind.LookupFilter, rel.Column,
                    new TableOverride
                    {
                        LookupFilters = new Dictionary<string, IReadOnlyDictionary<string, string>>
                        {
                            [rel.Column] = new Dictionary<string, string> { [tc.Name] = outer.Column }
                        }
                    }, peer.Schema, peer.Name,
                    tc.Name, outer.Column, rel.Virtual ? "relation:" + rel.Column : null));
            }
        }

        // Nivel 3 — columnas evidentes que no son FK.
        foreach (var column in table.Columns.Where(c => !c.IsPrimaryKey && !fkColumns.Contains(c.Name)))
        {
            // A missing key yields the default pair, whose Value is null.
            var columnOverride = current.Columns is null ? null
                : current.Columns.FirstOrDefault(kv => Same(kv.Key, column.Name)).Value;
            // Underscores and spaces are dropped, so "Fecha_Creacion" matches "fechacreacion".
            var name = Compact(column.Name);
            // Suggested only when the user set neither flag and the database does not already mark
            // the column read-only.
            if (TechnicalNames.Contains(name)
                && columnOverride?.ReadOnly == null && columnOverride?.ShowInGrid == null && !column.IsReadOnly)
            {
                all.Add(new Suggestion(
                    "technical:" + column.Name, SuggestionKind.Technical, column.Name,
                    new TableOverride
                    {
                        Columns = new Dictionary<string, ColumnOverride> { [column.Name] = new() { ReadOnly = true, ShowInGrid = false } }
                    }));
            }
            // The name is already lowercase, so the case-sensitive regex works. "email" and
            // "correo" match anywhere; "mail" matches only at the start.
            if (column.Type == LogicalType.String && EmailName().IsMatch(name)
                && columnOverride?.Pattern is null)
            {
                all.Add(new Suggestion(
                    "email:" + column.Name, SuggestionKind.Email, column.Name,
                    new TableOverride { Columns = new Dictionary<string, ColumnOverride> { [column.Name] = new() { Pattern = EmailPattern } } }));
            }
        }
        return all;
    }

    /// <summary>Match seguro para una columna <c>...ID</c> sin FK: el sufijo coincide con el nombre de una tabla (contenedor) y el tipo con el de su PK.</summary>
    private static (TableInfo Table, ColumnInfo PkColumn)? FindTarget(DatabaseSchema schema, TableInfo owner, ColumnInfo c)
    {
        // Only string, integer and uuid columns can be inferred as keys.
        if (c.Type is not (LogicalType.String or LogicalType.Integer or LogicalType.Uuid)) return null;
        var baseName = BaseName(c.Name);
        if (baseName is null) return null;
        var candidates = new List<(TableInfo Table, ColumnInfo PkCol, int Score)>();
        // Only base tables with a single-column PK can be targets.
        foreach (var t in schema.Tables.Where(t => t.Kind == TableKind.Table && t.PrimaryKey.Count == 1))
        {
            var pk = t.FindColumn(t.PrimaryKey[0]);
            if (pk is null || pk.Type != c.Type) continue;
            // A column is never inferred to point at its own table.
            if (ReferenceEquals(t, owner) || (Same(t.Schema, owner.Schema) && Same(t.Name, owner.Name))) continue;
            // Scoring: 3 when the PK name equals the column name (a bare "id" PK never counts), 2
            // when the singular table name equals the base name, or the table name is the base
            // name plus "s" (ClienteID and Clientes, whose "es" Singular drops), else no match.
            // Same-schema candidates get +1. Example: TipoID in dbo against dbo.Tipos with PK ID
            // gives "tipo" = Singular("tipos"), so 2 + 1 = 3.
            var score = Same(Compact(pk.Name), Compact(c.Name)) && Compact(pk.Name) != "id" ? 3
                      : Singular(Compact(t.Name)) == Singular(baseName) || Compact(t.Name) == baseName + "s" ? 2 : 0;
            if (score == 0) continue;
            if (Same(t.Schema, owner.Schema)) score++; // dentro del mismo contenedor se infiere primero
            candidates.Add((t, pk, score));
        }
        if (candidates.Count == 0) return null;
        var best = candidates.Max(x => x.Score);
        var top = candidates.Where(x => x.Score == best).ToList();
        // Ties at the top score are treated as ambiguous and yield no relation rather than a
        // guess.
        return top.Count == 1 ? (top[0].Table, top[0].PkCol) : null;
    }

    /// <summary>Base de una columna <c>...ID</c> con candidatos a tabla: <c>TipoID</c> ⇒ <c>Tipo</c>; <c>ID_Asistencia</c> ⇒ <c>Asistencia</c> (solo desde la forma _ID para no capturar el «id» de otras columnas).</summary>
    private static string? BaseName(string column)
    {
        var compact = Compact(column);
        // Examples: "TipoID" gives "tipo", "ID_Asistencia" gives "asistencia". A bare "ID" gives
        // null because it is only 2 chars long.
        if (compact.Length > 2 && compact.EndsWith("id"))
            return compact[..^2];
        // The leading "id" form needs an underscore, so names like "Idioma" are not split.
        if (compact.Length > 2 && compact.StartsWith("id") && column.Contains('_'))
            return compact[2..];
        return null;
    }

    /// <summary>Sugerencias que pasan la validación por si solas (cada una una decisión del usuario). Las que exigen una relación (por <see cref="Suggestion.Requires"/>) solo son válidas si se aceptan tras aplicar esa relación.</summary>
    public static IReadOnlyList<Suggestion> Valid(
        DatabaseSchema raw, string schema, string table, TableOverride? current,
        IReadOnlyList<Suggestion> all)
    {
        var valid = new List<Suggestion>();
        foreach (var s in all)
        {
            // Validation of a dependent filter is done with its required relation merged first, so
            // the filter sees the column as a lookup.
            var baseOverride = s.Requires is not null
                ? all.FirstOrDefault(x => x.Id == s.Requires) is { } req
                    ? Merge(current, req.Patch) : current
                : current;
            var merged = Merge(baseOverride, s.Patch);
            // Suggestions that fail validation are dropped silently.
            try { OverrideApplier.Validate(raw, schema, table, merged); valid.Add(s); }
            catch (Errors.ValidationException) { }
        }
        // Second pass: a suggestion that needs a relation survives only if that relation also
        // passed on its own.
        return valid.Where(sg => sg.Requires is null || valid.Any(x => x.Id == sg.Requires)).ToList();
    }

    /// <summary>Fusiona una sugerencia en el JSON actual (sin destruir lo ya elegido).</summary>
    public static TableOverride Merge(TableOverride? current, TableOverride patch)
    {
        var vfk = (current?.VirtualForeignKeys ?? []).ToList();
        foreach (var v in patch.VirtualForeignKeys ?? [])
            if (!vfk.Any(x => x.Columns.SequenceEqual(v.Columns, StringComparer.OrdinalIgnoreCase))) vfk.Add(v);

        var filters = (current?.LookupFilters ?? new Dictionary<string, IReadOnlyDictionary<string, string>>()).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var (column, f) in patch.LookupFilters ?? new Dictionary<string, IReadOnlyDictionary<string, string>>())
        {
            var merged = filters.TryGetValue(column, out var existing) ? existing.ToDictionary(x => x.Key, x => x.Value) : new Dictionary<string, string>();
            // Within one lookup, a patch entry replaces an existing entry with the same key.
            foreach (var (k, v) in f) merged[k] = v;
            filters[column] = merged;
        }

        var cols = (current?.Columns ?? new Dictionary<string, ColumnOverride>()).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, co) in patch.Columns ?? new Dictionary<string, ColumnOverride>())
        {
            var existing = cols.TryGetValue(name, out var e) ? e : new ColumnOverride();
            // Values already set win; the patch only fills nulls, so earlier choices are never
            // overwritten.
            cols[name] = existing with
            {
                ReadOnly = existing.ReadOnly ?? co.ReadOnly,
                ShowInGrid = existing.ShowInGrid ?? co.ShowInGrid,
                Hidden = existing.Hidden ?? co.Hidden,
                Pattern = existing.Pattern ?? co.Pattern,
                Label = existing.Label ?? co.Label,
                Labels = existing.Labels ?? co.Labels,
                Widget = existing.Widget ?? co.Widget
            };
        }
        // The result carries everything else from current unchanged; a null current counts as empty.
        return (current ?? new TableOverride()) with
        {
            // Empty collections are written back as null.
            VirtualForeignKeys = vfk.Count > 0 ? vfk : null,
            LookupFilters = filters.Count > 0 ? filters : null,
            Columns = cols.Count > 0 ? cols : null
        };
    }

    private static string Compact(string name) => name.Replace("_", "").Replace(" ", "").ToLowerInvariant();
    private static string Singular(string name) =>
        name.EndsWith("es") && name.Length > 4 && !name.EndsWith("ses") ? name[..^2]
        : name.EndsWith('s') && name.Length > 3 ? name[..^1] : name;
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"(email|correo|^mail)")]
    private static partial Regex EmailName();
}

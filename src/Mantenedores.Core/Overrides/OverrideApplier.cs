using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mantenedores.Core.Notifications;
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Audit;
using Mantenedores.Core.Errors;

namespace Mantenedores.Core.Overrides;

/// <summary>
/// Mezcla el esquema leído de la base con las personalizaciones: nombres, ayuda, grupos,
/// visibilidad y relaciones que la base no declara.
///
/// Todo lo que pida algo imposible se descarta y queda anotado.
/// </summary>
public static partial class OverrideApplier
{
    /// <summary>
    /// Los widgets que el admin puede pedir sobreescribiendo el control inferido.
    /// El widget solo cambia cómo se ve: el formulario sigue mandando columnas con
    /// nombre, así validación, filtros y FKs quedan intactos.
    /// </summary>
    public static readonly IReadOnlySet<string> Widgets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "textarea", "email", "url", "color", "money", "password", "image",
    };

    /// <summary>
    /// Las operaciones del historial que pueden disparar un aviso. Un valor que no
    /// está aquí se rechaza antes de guardar.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AuditOperation> NotifyOps =
        new Dictionary<string, AuditOperation>(StringComparer.OrdinalIgnoreCase)
        {
            ["create"] = AuditOperation.Create,
            ["update"] = AuditOperation.Update,
            ["delete"] = AuditOperation.Delete,
            ["import"] = AuditOperation.Import,
            ["links"] = AuditOperation.Links,
        };

    /// <summary>
    /// Tiempo máximo de un patrón por valor. `^(a+)+$` contra "aaaa…b" puede tardar
    /// años.
    /// </summary>
    public static readonly TimeSpan PatternTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Personalizaciones de tablas que ya no existen, ordenadas por esquema y tabla.
    /// </summary>
    public static IReadOnlyList<OverrideTable> Orphans(
        DatabaseSchema raw,
        IReadOnlyDictionary<(string, string), TableOverride> overrides) =>
        overrides.Keys
            .Where(k => raw.FindTable(k.Item1, k.Item2) == null)
            .Select(k => new OverrideTable(k.Item1, k.Item2))
            .OrderBy(t => t.Schema, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Table, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static DatabaseSchema Apply(
        DatabaseSchema raw,
        IReadOnlyDictionary<(string, string), TableOverride> overrides)
    {
        var byKey = overrides.ToDictionary(kv => Key(kv.Key.Item1, kv.Key.Item2), kv => kv.Value);
        var issues = new List<OverrideIssue>();

        // Una tabla sobreescrita que ya no existe no rompe nada: el esquema simplemente
        // la ignora en ApplyTable. Pero quien la tenía definida lo necesita saber.
        foreach (var kv in overrides.Where(kv => raw.FindTable(kv.Key.Item1, kv.Key.Item2) == null))
            issues.Add(new OverrideIssue(kv.Key.Item1, kv.Key.Item2, "", "la tabla no existe en la base"));
        var tables = raw.Tables.Select(t => byKey.TryGetValue(Key(t.Schema, t.Name), out var o) ? ApplyTable(raw, t, o, issues) : t).ToList();

        // Las entrantes se calculan aquí, con las FK virtuales de todas las tablas ya
        // añadidas: quedan todas, no solo una por tabla.
        var incoming = tables
            .SelectMany(t => t.ForeignKeys)
            .GroupBy(fk => Key(fk.RefSchema, fk.RefTable))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ForeignKeyInfo>)g.ToList());
        tables = tables.Select(t => t with
        {
            ReferencedBy = incoming.GetValueOrDefault(Key(t.Schema, t.Name)) ?? System.Array.Empty<ForeignKeyInfo>(),
        }).ToList();

        // Los puentes N:M se detectan sobre las tablas ya personalizadas.
        var links = ManyToManyDetector.Detect(tables);
        var bridges = tables.Where(ManyToManyDetector.IsBridge).Select(t => Key(t.Schema, t.Name)).ToHashSet();
        tables = tables.Select(t =>
        {
            var own = byKey.GetValueOrDefault(Key(t.Schema, t.Name));
            var tableLinks = (links.GetValueOrDefault(Key(t.Schema, t.Name)) ?? new List<ManyToManyLink>()).Select(l =>
            {
                var shown = own?.Links?.FirstOrDefault(kv => Same(kv.Key, l.Name)).Value;
                return shown != null && LinkDisplay.All.Contains(shown) ? l with { Display = shown.ToLowerInvariant() } : l;
            }).ToList();
            foreach (var name in own?.Links?.Keys.Where(n => !tableLinks.Any(l => Same(l.Name, n))) ?? System.Array.Empty<string>())
                issues.Add(new OverrideIssue(t.Schema, t.Name, "links", $"la relación N:M '{name}' no existe"));

            // Los hijos son las FK entrantes, sin los puentes N:M salvo los que se
            // muestran como pestaña. La personalización puede escogerlos por su nombre.
            var refs = incoming.TryGetValue(Key(t.Schema, t.Name), out var found) ? found : System.Array.Empty<ForeignKeyInfo>();
            var children = refs
                .Where(f => !bridges.Contains(Key(f.Schema, f.Table)) ||
                    tableLinks.Any(l => l.Display == LinkDisplay.Tab && Same(l.BridgeSchema, f.Schema) && Same(l.BridgeTable, f.Table) && Same(l.LocalColumn, f.Columns[0])))
                .ToList();
            if (byKey.TryGetValue(Key(t.Schema, t.Name), out var o) && o.Children != null)
            {
                children = o.Children.Select(n => refs.FirstOrDefault(f => Same(f.Name, n))).OfType<ForeignKeyInfo>().ToList();
                foreach (var n in o.Children.Where(n => !refs.Any(f => Same(f.Name, n))))
                    issues.Add(new OverrideIssue(t.Schema, t.Name, "children", $"la relación '{n}' ya no existe"));
            }

            var self = SelfReferences(t);
            var tp = own?.TreeParent;
            return t with
            {
                Children = children, ManyToMany = tableLinks,
                SelfReference = (tp != null && tp.Length > 0 ? self.FirstOrDefault(f => Same(f.Name, tp)) : null)
                ?? self.FirstOrDefault(),
                IsBridge = bridges.Contains(Key(t.Schema, t.Name)),
            };
        }).ToList();

        return raw with
        {
            Tables = tables,
            OverrideWarnings = issues.Select(i => i.ToString()).ToList(),
        };
    }

    /// <summary>
    /// Traducciones por código de idioma: los códigos mal formados se anotan y los
    /// textos vacíos se descartan.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? Languages(
        IReadOnlyDictionary<string, string>? values, string field, Action<string, string> issue)
    {
        if (values == null) return null;
        var clean = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (code, value) in values)
        {
            if (!LanguageCode().IsMatch(code ?? ""))
            {
                issue(field, $"'{code}' no es un código de idioma (p. ej. en o ru)");
                continue;
            }
            if (Blank(value) is { } translation) clean[code.ToLowerInvariant()] = translation;
        }
        return clean.Count > 0 ? clean : null;
    }

    [GeneratedRegex("^[a-z0-9_-]{1,50}$")]
    private static partial Regex ActionName();

    [GeneratedRegex("^[a-zA-Z]{2,3}(-[a-zA-Z]{2,4})?$")]
    private static partial Regex LanguageCode();

    /// <summary>
    /// Comprueba las acciones contra las rutinas que se pueden llamar: cada parámetro
    /// de la rutina tiene que estar configurado y no puede sobrar ninguno.
    /// </summary>
    public static Dictionary<string, string> ValidateActions(IReadOnlyList<TableAction> actions, IReadOnlyList<RoutineInfo> routines)
    {
        var issues = new Dictionary<string, string>();
        for (var i = 0; i < (actions?.Count ?? 0); i++)
        {
            var a = actions![i];
            var r = routines.FirstOrDefault(x => Same(x.FullName, a.Routine));
            if (r == null)
            {
                issues[$"actions.{i}"] = $"la rutina '{a.Routine}' no existe o no se puede llamar (sobrecargada o con parámetros de salida)";
                continue;
            }
            var given = a.Parameters ?? new Dictionary<string, ActionParameter>();
            // Un parámetro solo cuenta como configurado si dice de dónde sale el valor:
            // una columna, un valor fijo o un prompt.
            if (r.Parameters.FirstOrDefault(p => !given.Any(kv => Same(kv.Key, p.Name) &&
                    (kv.Value.Column is { Length: > 0 } || kv.Value.Value != null || kv.Value.Ask == true))) is { } missing)
            {
                issues[$"actions.{i}"] = $"falta indicar de dónde sale el parámetro '{missing.Name}'";
                continue;
            }
            if (given.Keys.FirstOrDefault(k => !r.Parameters.Any(p => Same(p.Name, k))) is { } extra)
                issues[$"actions.{i}"] = $"'{r.FullName}' no tiene el parámetro '{extra}'";
        }
        return issues;
    }

    public static IReadOnlyList<ForeignKeyInfo> SelfReferences(TableInfo t) =>
        t.PrimaryKey.Count == 1
            ? t.ForeignKeys.Where(f => f.IsSingleColumn &&
                  Same(f.RefSchema, t.Schema) && Same(f.RefTable, t.Name) && Same(f.RefColumns[0], t.PrimaryKey[0])).ToList()
            : new List<ForeignKeyInfo>();

    /// Las columnas por nombre, sin distinguir mayúsculas: el desplegable pide
    /// PLATAFORMA y SQL Server guarda Plataforma.
    private static bool Same(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rechaza lo que ApplyTable ignoraría en silencio.
    /// </summary>
    public static void Validate(DatabaseSchema raw, string schema, string table, TableOverride value)
    {
        var t = raw.FindTable(schema, table) ?? throw new NotFoundException($"La tabla '{schema}.{table}' no existe.");

        var issues = new List<OverrideIssue>();
        ApplyTable(raw, t, value, issues);
        if (issues.Count > 0)
            throw new ValidationException(issues
                .GroupBy(i => i.Field)
                .ToDictionary(g => g.Key, g => g.First().Message));
    }

    private static TableInfo ApplyTable(DatabaseSchema raw, TableInfo t, TableOverride o, List<OverrideIssue> issues)
    {
        void issue(string field, string message) => issues.Add(new OverrideIssue(t.Schema, t.Name, field, message));

        var columns = t.Columns.ToList();
        foreach (var (name, co) in o.Columns ?? new Dictionary<string, ColumnOverride>())
        {
            var idx = columns.FindIndex(c => Same(c.Name, name));
            if (idx < 0)
            {
                issue($"columns.{name}", "la columna no existe en la tabla");
                continue;
            }
            columns[idx] = ApplyColumn(columns[idx], co, $"columns.{name}", issue);
        }

        var pk = t.PrimaryKey;
        var virtualPk = false;
        if (o.VirtualPrimaryKey is { Count: > 0 } vpk)
        {
            if (t.HasPrimaryKey)
                issue("virtualPrimaryKey", "la tabla ya tiene PK declarada en la base");
            else if (vpk.FirstOrDefault(n => !columns.Any(c => Same(c.Name, n))) is { } missing)
                issue("virtualPrimaryKey", $"la columna '{missing}' no existe");
            else if (vpk.Select(n => columns.First(c => Same(c.Name, n))).FirstOrDefault(c => !CanBeKey(c)) is { } unsupported)
                issue("virtualPrimaryKey", $"'{unsupported.Name}' no puede ser clave (tipo no soportado o columna oculta)");
            else
            {
                pk = vpk.Select(n => columns.First(c => Same(c.Name, n)).Name).ToList();
                virtualPk = true;
                // El widget y el resto de la interfaz leen IsPrimaryKey, igual que en
                // las tablas con PK real.
                columns = columns.Select(c => pk.Contains(c.Name) ? c with { IsPrimaryKey = true } : c).ToList();
            }
        }

        // Las virtuales se añaden a la lista de FK de la tabla, igual que las reales.
        var fks = t.ForeignKeys.ToList();
        for (var n = 0; n < (o.VirtualForeignKeys?.Count ?? 0); n++)
        {
            var v = o.VirtualForeignKeys[n];
            var field = $"virtualForeignKeys.{n}";
            if (VirtualForeignKey(raw, t, columns, v) is { } problem) { issue(field, problem); continue; }

            var target = raw.FindTable(v.RefSchema!, v.RefTable!)!;
            var cols = v.Columns!.Select(c => columns.First(x => Same(x.Name, c)).Name).ToList();
            fks.Add(new ForeignKeyInfo
            {
                Name = string.IsNullOrWhiteSpace(v.Name) ? $"vfk_{t.Name}_{string.Join("_", cols)}" : v.Name!,
                Schema = t.Schema,
                Table = t.Name,
                Columns = cols,
                RefSchema = target.Schema,
                RefTable = target.Name,
                RefColumns = v.RefColumns!.Select(c => target.FindColumn(c)!.Name).ToList(),
            });
        }

        // Cada filtro del desplegable empareja una columna de la tabla referenciada
        // con una columna local de la misma fila.
        foreach (var (key, map) in o.LookupFilters ?? new Dictionary<string, IReadOnlyDictionary<string, string>>())
        {
            var field = $"lookupFilters.{key}";
            var cols = key.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var i = fks.FindIndex(f => f.Columns.SequenceEqual(cols, StringComparer.OrdinalIgnoreCase));
            if (i < 0) { issue(field, $"no hay una relación con las columnas '{key}'"); continue; }
            var fk = fks[i];
            var referenced = raw.FindTable(fk.RefSchema, fk.RefTable);
            var filters = new List<LookupFilter>();
            foreach (var (foreign, localName) in map ?? new Dictionary<string, string>())
            {
                var foreignColumn = referenced?.FindColumn(foreign ?? "");
                var localColumn = columns.FirstOrDefault(c => Same(c.Name, localName ?? ""));
                if (foreignColumn == null) { issue(field, $"la columna '{foreign}' no existe en {fk.RefSchema}.{fk.RefTable}"); continue; }
                if (localColumn == null) { issue(field, $"la columna '{localName}' no existe"); continue; }
                if (fk.Columns.Contains(localColumn.Name, StringComparer.OrdinalIgnoreCase))
                    { issue(field, $"'{localColumn.Name}' es la misma relación: no puede filtrarla"); continue; }
                var unfilterable = foreignColumn.Type is LogicalType.Json or LogicalType.Binary or LogicalType.Unsupported;
                if (unfilterable) { issue(field, $"no se puede filtrar por '{foreignColumn.Name}'"); continue; }
                filters.Add(new LookupFilter(foreignColumn.Name, localColumn.Name));
            }
            fks[i] = fk with { LookupFilters = filters };
        }

        var displayCol = Mantenedores.Core.Schema.DisplayColumnResolver.Resolve(
            columns, fks.SelectMany(f => f.Columns).ToHashSet(StringComparer.OrdinalIgnoreCase));
        if (o.DisplayColumn is { Length: > 0 } dc)
        {
            var col = columns.FirstOrDefault(c => Same(c.Name, dc));
            if (col == null) issue("displayColumn", $"la columna '{dc}' no existe");
            else if (!col.IsSelectable) issue("displayColumn", "la columna está oculta o su tipo no se puede mostrar");
            else displayCol = col.Name;
        }

        string? sort = null;
        if (o.DefaultSort is { Length: > 0 } ds)
        {
            var specs = SortSpec.ParseList(ds);
            if (specs.FirstOrDefault(s =>
                columns.FirstOrDefault(c => Same(c.Name, s.Column)) is not { IsSortable: true }) is { } bad)
                issue("defaultSort", $"no se puede ordenar por '{bad.Column}'");
            else
                sort = string.Join(",", specs.Select(s => (s.Descending ? "-" : "") + columns.First(c => Same(c.Name, s.Column)).Name));
        }

        // No basta con que el nombre exista: tiene que ser una relación de la propia
        // tabla consigo misma.
        var treeParent = o.TreeParent;
        if (treeParent is { Length: > 0 } &&
            !SelfReferences(t with { ForeignKeys = fks, PrimaryKey = pk }).Any(f => Same(f.Name, treeParent)))
            issue("treeParent", $"'{treeParent}' no es una relación de la tabla consigo misma");

        foreach (var (name, display) in o.Links ?? new Dictionary<string, string>())
        {
            if (!LinkDisplay.All.Contains(display ?? ""))
                issue("links", $"'{display}' no es válido para '{name}'; use selector, tab o none");
        }

        var actions = new List<TableAction>();
        foreach (var (a, n) in (o.Actions ?? System.Array.Empty<TableAction>()).Select((a, n) => (a, n)))
        {
            // El nombre de la acción: minúsculas, dígitos, _ y -; la rutina, como
            // esquema.nombre.
            var field = $"actions.{n}";
            if (!ActionName().IsMatch(a.Name ?? ""))
                issue(field, "");
            else if (actions.Any(x => Same(x.Name, a.Name)))
                issue(field, $"la acción '{a.Name}' está repetida");
            else if ((a.Routine ?? "").Split('.') is not [{ Length: > 0 }, { Length: > 0 }])
                issue(field, "");
            else if (a.Parameters is not null and var given
                     && given.FirstOrDefault(kv => kv.Value.Column is { Length: > 0 } c &&
                         !columns.Any(col => Same(col.Name, c))) is { Key: not null } broken)
                issue(field, $"la columna '{broken.Value.Column}' no existe");
            else
                actions.Add(a with { Labels = Languages(a.Labels, $"{field}.labels", issue) });
        }

        // Los correos se recortan y no se repiten; sin operaciones indicadas se avisa
        // al crear, editar y borrar.
        TableNotify? notify = null;
        if (o.Notify is { } notifyOverride)
        {
            var emails = (notifyOverride.Emails ?? System.Array.Empty<string>()).Select(e => e.Trim()).Where(e => e.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var on = new HashSet<AuditOperation>();
            foreach (var name in notifyOverride.On ?? System.Array.Empty<string>())
            {
                if (NotifyOps.TryGetValue(name.Trim(), out var op)) on.Add(op);
                else issue("notify.on", $"'{name}' no es válido; use create, update, delete, import o links");
            }
            if (emails.FirstOrDefault(e => !Email().IsMatch(e)) is { } bad) issue("notify.emails", $"'{bad}' no es un correo válido");
            else if (emails.Count > 0)
                notify = new TableNotify
                {
                    Emails = emails,
                    On = on.Count > 0 ? on : new HashSet<AuditOperation> { AuditOperation.Create, AuditOperation.Update, AuditOperation.Delete },
                    IncludeValues = notifyOverride.IncludeValues ?? true,
                };
        }

        return t with
        {
            Notify = notify,
            // Las columnas salen en el orden personalizado y, a igualdad, en el de la base.
            Columns = columns.OrderBy(c => c.Order).ThenBy(c => c.Ordinal).ToList(),
            PrimaryKey = pk,
            HasVirtualPrimaryKey = virtualPk,
            ForeignKeys = fks,
            DisplayColumn = displayCol,
            DefaultSort = sort,
            Label = Blank(o.Label),
            Labels = Languages(o.Labels, "labels", issue),
            Actions = actions,
            Group = Blank(o.Group),
            Hidden = o.Hidden ?? false,
            ForcedReadOnly = o.ReadOnly ?? false,
        };
    }

    /// <summary>
    /// Un correo sin espacios y con una sola @: una lista pegada como "a; b" se rechaza.
    /// </summary>
    [GeneratedRegex("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$")]
    private static partial Regex Email();

    private static ColumnInfo ApplyColumn(
        ColumnInfo c, ColumnOverride o, string field, Action<string, string> issue)
    {
        var isText = c.Type is LogicalType.String or LogicalType.Text or LogicalType.Json;
        var isNumber = c.Type is LogicalType.Integer or LogicalType.Decimal && !c.IsLargeNumber;

        var t = c with
        {
            Label = Blank(o.Label) ?? c.Label,
            HelpText = Blank(o.HelpText) ?? c.HelpText,
            Labels = Languages(o.Labels, $"{field}.labels", issue) ?? c.Labels,
            HelpTexts = Languages(o.HelpTexts, $"{field}.helpTexts", issue) ?? c.HelpTexts,
            Hidden = o.Hidden ?? c.Hidden,
            ShowInGrid = o.ShowInGrid ?? c.ShowInGrid,
            Order = o.Order ?? c.Order,
            ForcedReadOnly = o.ReadOnly ?? c.ForcedReadOnly,
        };

        // Ocultar una obligatoria dejaría el alta imposible: no se entraría el valor y
        // la base sí lo exige. La PK no cuenta.
        if (t.Hidden && !c.IsPrimaryKey && c.IsRequiredOnInsert)
            issue($"{field}.hidden", "es obligatoria y no tiene valor por defecto: al ocultarla no se podrán crear registros");

        if (o.Required == true)
        {
            if (c.IsReadOnly)
                issue($"{field}.required", "la columna es de solo lectura");
            else
                t = t with { IsNullable = false, ForcedRequired = true };
        }

        // El widget solo cambia el control: el formulario sigue mandando columnas con
        // nombre, así validación, filtros y FKs quedan intactos por igual.
        if (Blank(o.Widget) is { } widget)
        {
            if (!Widgets.Contains(widget))
                issue($"{field}.widget", $"control desconocido; use: {string.Join(", ", Widgets)}");
            else if (Same(widget, "image") && !c.IsFile)
                issue($"{field}.widget", "image solo se aplica a columnas de archivo");
            else
                t = t with { Widget = widget.ToLowerInvariant() };
        }

        if (Blank(o.Pattern) is { } pattern)
        {
            if (!isText) issue($"{field}.pattern", "solo se aplica a columnas de texto");
            else if (!IsValidPattern(pattern, out var err))
                issue($"{field}.pattern", $"expresión regular inválida: {err}");
            else
                t = t with { Pattern = pattern };
        }

        if (o.MaxLength is { } max)
        {
            if (!isText) issue($"{field}.maxLength", "solo se aplica a columnas de texto");
            else if (max < 1) issue($"{field}.maxLength", "debe ser mayor que cero");
            else t = t with { MaxLength = c.MaxLength is { } orig ? Math.Min(orig, max) : max };
        }

        if (o.Min != null || o.Max != null)
        {
            if (!isNumber) issue($"{field}.{(o.Min != null ? "min" : "max")}", "solo se aplica a columnas numéricas");
            else if (o.Min > o.Max) issue($"{field}.min", "el mínimo es mayor que el máximo");
            else t = t with { Min = o.Min, Max = o.Max };
        }

        if (o.Options is { Count: > 0 } options)
        {
            // Un desplegable solo tiene sentido si el valor sigue siendo texto.
            if (!isText) issue($"{field}.options", "solo se aplica a columnas de texto");
            else t = t with { Options = options.Distinct().ToList() };
        }

        return t;
    }

    /// <summary>
    /// Una FK virtual necesita las dos columnas emparejadas y sin chocar con una real
    /// existente: el admin puede pedir lo que quiera, aquí se decide qué entra.
    /// </summary>
    private static string? VirtualForeignKey(
        DatabaseSchema raw, TableInfo t, IReadOnlyList<ColumnInfo> columns, VirtualForeignKey v)
    {
        if (v.Columns is not { Count: > 0 } || v.RefColumns is not { Count: > 0 })
            return "faltan las columnas";
        if (v.Columns.Count != v.RefColumns.Count)
            return "las columnas locales y las referenciadas no son la misma cantidad";
        if (v.Columns.FirstOrDefault(n => !columns.Any(c => Same(c.Name, n))) is { } missing)
            return $"la columna '{missing}' no existe";

        var target = raw.FindTable(v.RefSchema ?? "", v.RefTable ?? "");
        if (target == null) return $"la tabla '{v.RefSchema}.{v.RefTable}' no existe";
        if (v.RefColumns.FirstOrDefault(n => target.FindColumn(n) == null) is { } missingRef)
            return $"la columna '{missingRef}' no existe en {target.FullName}";

        if (t.ForeignKeys.Any(fk => fk.Columns.SequenceEqual(v.Columns, StringComparer.OrdinalIgnoreCase)))
            return "esas columnas ya tienen una FK declarada en la base";

        return null;
    }

    /// <summary>
    /// Se prueba con el motor de verdad, no con una heurística.
    /// </summary>
    public static bool IsValidPattern(string pattern, out string? error)
    {
        try
        {
            _ = new Regex(pattern, RegexOptions.None, PatternTimeout);
            error = null;
            return true;
        }
        catch (ArgumentException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Comprueba un valor contra el patrón, con tope de tiempo.</summary>
    public static bool MatchesPattern(string value, string pattern) =>
        Regex.IsMatch(value, "^(?:" + pattern + ")$", RegexOptions.None, PatternTimeout);

    /// <summary>
    /// Texto, JSON, binarios, tipos no soportados y columnas ocultas no pueden ser clave.
    /// </summary>
    private static bool CanBeKey(ColumnInfo c) =>
        c.Type is not (LogicalType.Text or LogicalType.Json or LogicalType.Binary or LogicalType.Unsupported) && !c.Hidden;

    private static string Key(string schema, string table) => $"{schema}\u0001{table}".ToLowerInvariant();

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

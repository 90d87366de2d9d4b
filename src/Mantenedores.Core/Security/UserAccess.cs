using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Security;

/// <summary>
/// Permisos efectivos de un usuario para una sesión: unión de todos los perfiles
/// en los que figura (por su nombre o por alguno de sus roles).
///
/// Es la única fuente de verdad de las comprobaciones: el servidor filtra la
/// estructura y bloquea los datos con <see cref="Table"/> / <see cref="Column"/>, y
/// la interfaz usa los mismos métodos para ocultar o deshabilitar, de modo que lo
/// que se ve siempre coincide con lo que el servidor aceptará.
/// </summary>
public sealed class UserAccess
{
    private readonly IReadOnlyList<SecurityProfile> _profiles;

    private UserAccess(bool unrestricted, IReadOnlyList<SecurityProfile> profiles, bool open,
        string? username = null, bool admin = false)
    {
        Username = username;
        IsAdmin = admin;
        Unrestricted = unrestricted;
        _profiles = profiles;
        IsOpen = open;
    }

    public string? Username { get; }

    /// <summary>
    /// <c>true</c> cuando no hay —en la práctica— restricción: no hay perfiles,
    /// o el usuario es admin.
    /// </summary>
    public bool Unrestricted { get; }

    /// <summary>
    /// Rol admin: administra la configuración (conexiones, variables, seguridad)
    /// aunque tenga perfiles de datos.
    /// </summary>
    public bool IsAdmin { get; }

    /// <summary>
    /// <c>true</c> si no hay ningún perfil de datos definido y, por tanto, nadie
    /// está limitado: los mantenedores quedan abiertos.
    /// </summary>
    public bool IsOpen { get; }

    public IReadOnlyList<string> ProfileNames => _profiles.Select(p => p.Name).ToList();

    /// <summary>
    /// Alcance embebido de esta sesión, o <c>null</c> si es una sesión normal.
    /// </summary>
    public EmbedScope? Embed { get; private init; }

    /// <summary>Sesión embebida: sus permisos salen del perfil indicado, recortados por el alcance.</summary>
    public static UserAccess Embedded(string username, SecurityProfile? profile, EmbedScope scope)
        => new(false, profile is null ? Array.Empty<SecurityProfile>() : new[] { profile }, false, username)
            { Embed = scope };

    /// <summary>Acceso sin restricciones (administrador, sin seguridad o ruta abierta).</summary>
    public static readonly UserAccess All = new(true, Array.Empty<SecurityProfile>(), true, null, admin: true);

    /// <summary>
    /// Resuelve los permisos de un usuario a partir de su identidad y roles.
    /// <paramref name="allProfiles"/> es la lista de perfiles definidos; si está
    /// vacía, el acceso queda abierto y sin restricciones.
    /// </summary>
    public static UserAccess For(string? username, IEnumerable<string> roles, bool isAdmin,
        IReadOnlyList<SecurityProfile> allProfiles)
    {
        // With no profiles at all everyone is open, and IsAdmin still carries the given flag.
        if (allProfiles.Count == 0)
            return new UserAccess(true, Array.Empty<SecurityProfile>(), true, username, admin: isAdmin);

        // Roles match case-insensitively. A profile matching by both role and name is still
        // counted once.
        var roleSet = roles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var matched = allProfiles.Where(p =>
                p.Roles.Any(roleSet.Contains) ||
                (username is not null && p.Users.Contains(username, StringComparer.OrdinalIgnoreCase)))
            .ToList();
        // An admin is unrestricted but keeps the matched profiles for ProfileNames and ProfileIds.
        // A user matching no profile ends with an empty list and gets None everywhere.
        return new UserAccess(isAdmin, matched, false, username, admin: isAdmin);
    }

    /// <summary>Identificadores de los perfiles que aplican, para registrarlos en la auditoría.</summary>
    public IReadOnlySet<string> ProfileIds => _profiles.Select(p => p.Id)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Operaciones de los cuadros de mando. <b>No</b> se rigen por tablas: se suman
    /// las de todos los perfiles. En una sesión embebida solo queda <b>Ver</b>.
    /// </summary>
    public DataOperation Dashboards
    {
        // Embedded sessions are built with unrestricted false, so they always go through the mask.
        // Example: profiles granting View and Create give View|Create; embedded, only View
        // remains.
        get => Unrestricted
            ? DataOperation.DashboardAll
            : _profiles.Aggregate(DataOperation.None, (acc, p) => acc | DataOperations.Parse(p.Dashboards))
              & (Embed is null
                  ? DataOperation.DashboardAll
                  : DataOperation.View); // en un embebido solo «Ver»
    }

    /// <summary>Códigos de las pantallas de aplicación (<c>"*"</c> = todas). No se filtran por tablas.</summary>
    public IReadOnlyCollection<string> AppPermissions
        => Embed is null
            ? _profiles.SelectMany(p => p.AppPermissions).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();

    /// <summary>La conexión aparece en el directorio si algún perfil <i>toca</i> algo de ella: una operación o alguna de sus tablas.</summary>
    public bool CanSeeConnection(string connectionId)
        // En un embebido, además, la conexión tiene que figurar en el alcance.
        => Unrestricted
           || ((Embed is null || Embed.HasConnection(connectionId))
               && _profiles.Any(p => Rules(p, connectionId).Any(r =>
                   DataOperations.Parse(r.Operations) != DataOperation.None
                   || r.Tables.Values.Any(t => DataOperations.Parse(t.Operations) != DataOperation.None))));

    public DataOperation Table(string connectionId, string schema, string table)
    {
        if (Unrestricted) return DataOperation.All;
        // Embebido: una tabla fuera de la referencia no existe.
        if (Embed is not null && !Embed.HasTable(connectionId, schema, table)) return DataOperation.None;
        var ops = DataOperation.None;
        // Every matching rule of every profile adds its operations, and nothing subtracts. Within
        // one rule, a table rule replaces the connection's operations. A table rule with None
        // hides the table for that rule only, and a wildcard rule can still grant it.
        foreach (var p in _profiles)
            foreach (var rule in Rules(p, connectionId))
                ops |= TableRuleFor(rule, schema, table) is { } t
                    ? DataOperations.Parse(t.Operations)
                    : DataOperations.Parse(rule.Operations);
        return Embed is null ? ops : ops & Embed.Operations;
    }

    public DataOperation Column(string connectionId, string schema, string table, string column)
    {
        if (Unrestricted) return DataOperation.All;
        if (Embed is not null && !Embed.HasTable(connectionId, schema, table)) return DataOperation.None;
        var ops = DataOperation.None;
        foreach (var p in _profiles)
            foreach (var rule in Rules(p, connectionId))
            {
                var tableRule = TableRuleFor(rule, schema, table);
                // Tope de la tabla si tiene regla propia; si no, el de la conexión.
                var effective = tableRule is not null
                    ? DataOperations.Parse(tableRule.Operations) : DataOperations.Parse(rule.Operations);
                var columnRule = tableRule?.Columns.FirstOrDefault(kv =>
                    string.Equals(kv.Key, column, StringComparison.OrdinalIgnoreCase)).Value;
                // A column without its own rule takes the cap, and Create implies Update so new
                // rows can be filled in. Example: cap View|Create becomes View|Create|Update and
                // returns View|Update.
                ops |= columnRule is not null
                    ? DataOperations.Parse(columnRule.Operations)
                    : effective.HasFlag(DataOperation.Create) ? effective | DataOperation.Update : effective;
            }
        // Si el alcance embebido no permite escribir, se quitan la Create y la Update.
        if (Embed is not null && (Embed.Operations & (DataOperation.Create | DataOperation.Update)) == 0)
            ops &= ~(DataOperation.Create | DataOperation.Update);
        // Solo importan estas dos; el resto no se exige nunca en la columna.
        return ops & (DataOperation.View | DataOperation.Update);
    }

    /// <summary>
    /// Filtra la estructura devuelta al navegador: se sustituyen las tablas, se
    /// ocultan las columnas sin visibilidad, se marcan de solo lectura las que
    /// solo se pueden ver, se eliminan las relaciones hacia tablas no visibles y
    /// se vacían los warnings de sobrescritura.
    /// </summary>
    public DatabaseSchema Restrict(string connectionId, DatabaseSchema schema)
    {
        if (Unrestricted) return schema;

        var tables = new List<TableInfo>();
        foreach (var t in schema.Tables)
        {
            var ops = Table(connectionId, t.Schema, t.Name);
            // Tables without View are dropped, together with any relation that points to them
            // further down.
            if (!ops.HasFlag(DataOperation.View)) continue;

            // El acceso SIEMPRE sale de la función de arriba —la misma que usan la
            // escritura, el alcance y la interfaz—, nunca de t.Access: la estructura
            // del caché no sabe de perfiles.
            var scoped = t;
            if (Embed is { HasFilters: true })
            {
                var filtered = Embed.WithRowFilter(t, editing: true);
                if (filtered is null) continue;       // tabla confidencial: no existe
                scoped = filtered;
            }

            // Si el usuario puede escribir en esta tabla, las columnas obligatorias
            // (NOT NULL, sin valor por defecto) deben ser efectivamente editables.
            // La identity o con valor por defecto no entran en el INSERT; la
            // calculada o rowversion no se pueden escribir. Por eso solo se fuerza
            // en las obligatorias reales.
            // Se calcula una vez por tabla: la tabla destino no depende de la columna.
            var writesTable = (ops & (DataOperation.Create | DataOperation.Update)) != 0;

            // Cada columna se calcula una vez.
            var columns = scoped.Columns.Select(c =>
            {
                var colOps = Column(connectionId, scoped.Schema, scoped.Name, c.Name);
                // Forcing overrides the column's own rule, so an insert never lacks a required
                // value.
                if (writesTable && IsRequired(c))
                    colOps = DataOperation.View | DataOperation.Update;
                // Hidden and ForcedReadOnly are ORed with the cached values, so filtering can only
                // add restrictions.
                return c with
                {
                    Hidden = c.Hidden || !colOps.HasFlag(DataOperation.View),
                    ForcedReadOnly = c.ForcedReadOnly || !colOps.HasFlag(DataOperation.Update),
                };
            }).ToList();

            tables.Add(scoped with { Columns = columns, Access = ops });
        }

        // This is built after every table is filtered, so relations to tables dropped for lacking
        // View or by the row filter also go. The tuple comparison is case-sensitive.
        var visible = tables.Select(t => (t.Schema, t.Name)).ToHashSet();
        tables = tables.Select(t => t with
        {
            ReferencedBy = t.ReferencedBy.Where(f => visible.Contains((f.Schema, f.Table))).ToList(),
            Children = t.Children?.Where(f => visible.Contains((f.Schema, f.Table))).ToList(),
            ManyToMany = t.ManyToMany.Where(l => visible.Contains((l.BridgeSchema, l.BridgeTable))
                                                 && visible.Contains((l.TargetSchema, l.TargetTable))).ToList(),
        }).ToList();

        // Unrestricted users keep the warnings, since their schema is returned untouched above.
        return schema with { Tables = tables, OverrideWarnings = Array.Empty<string>() };
    }

    /// <summary>
    /// Tablas de las que se buscan etiquetas fuera de la rejilla. En un embebido con
    /// segmentos se les aplica el filtro de filas y, cuando una clave foránea de una
    /// tabla visible tiene un valor fijo, la columna referenciada queda con ese valor
    /// y de solo lectura.
    /// </summary>
    public IEnumerable<TableInfo> ScopeLabelTables(IReadOnlyList<TableInfo> visible, IEnumerable<TableInfo> others)
    {
        // Sin segmentos, las tablas se devuelven tal cual.
        if (Embed is not { HasFilters: true }) return others;
        return others.Select(o =>
        {
            // Unlike Restrict, a table the row filter rejects is kept here without a filter.
            var scoped = Embed.WithRowFilter(o, editing: false) ?? o;
            // El valor fijo de cada clave foránea de una sola columna que apunta
            // a esta tabla se traslada a la columna referenciada.
            foreach (var t in visible)
                foreach (var fk in t.ForeignKeys
                             .Where(f => f.Columns.Count == 1
                                 && string.Equals(f.RefSchema, o.Schema, StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(f.RefTable, o.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    var col = t.FindColumn(fk.Columns[0]);
                    // Only single-column keys with a fixed value apply. If several keys fix the
                    // same referenced column, the last one visited wins.
                    if (col?.FixedValue is not { } value || fk.RefColumns.Count != 1) continue;
                    scoped = scoped with
                    {
                        Columns = scoped.Columns.Select(c =>
                            string.Equals(c.Name, fk.RefColumns[0], StringComparison.OrdinalIgnoreCase)
                                ? c with { FixedValue = value, ForcedReadOnly = true }
                                : c).ToList(),
                    };
                }
            return scoped;
        }).ToList();
    }

    /// <summary>Reglas de una conexión: las de ese id y las comodín <c>*</c>, sumadas.</summary>
    private static IEnumerable<ConnectionRule> Rules(SecurityProfile p, string connectionId)
        => p.Connections.Where(kv => kv.Key == "*"
                                     || string.Equals(kv.Key, connectionId, StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Value);

    /// <summary>
    /// Keys have the form schema.table and are compared case-insensitively. The first match wins if
    /// several keys differ only in case.
    /// </summary>
    private static TableRule? TableRuleFor(ConnectionRule rule, string schema, string table)
        => rule.Tables.FirstOrDefault(kv => string.Equals(kv.Key, $"{schema}.{table}",
            StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Columna obligatoria en un INSERT: no admite nulos, no tiene valor por defecto
    /// y no es identity, calculada ni rowversion.
    /// </summary>
    public static bool IsRequired(ColumnInfo c) => !c.IsNullable && !c.HasDefault && !c.IsIdentity && !c.IsComputed && !c.IsRowVersion;
}

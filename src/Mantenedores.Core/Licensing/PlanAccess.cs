using Mantenedores.Core.Errors;

namespace Mantenedores.Core.Licensing;

/// <summary>
/// Lo que el plan deja alcanzar en esta petición: la conexión y las tablas permitidas. <c>null</c> en cualquiera
/// de los dos significa que no se restringe.
/// </summary>
public sealed record PlanAccess(string? Connection, IReadOnlySet<string>? Tables,
    Plan Plan)
{
    /// <summary>El que no restringe nada, con plan Business.</summary>
    public static readonly PlanAccess All = new(null, null, Plan.Business);

    /// <summary>
    /// Connection ids match ignoring case.
    /// </summary>
    public bool AllowsConnection(string id) =>
        Connection is null || string.Equals(Connection, id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The request is lower-cased through Key, so entries in Tables match only if they are stored
    /// in that same form.
    /// </summary>
    public bool AllowsTable(string schema, string table) =>
        Tables is null || Tables.Contains(Key(schema, table));

    /// <summary>Clave única y canónica de una tabla: <c>esquema.tabla</c> en minúsculas.</summary>
    public static string Key(string schema, string table) => (schema + "." + table).ToLowerInvariant();

    /// <summary>La conexión pedida pasa si el alcance no confina o si es esa.</summary>
    public void EnsureConnection(string id)
    {
        if (!AllowsConnection(id))
            throw new PlanLimitException(
                $"El plan Gratis permite usar 1 conexión ('{Connection}'). Pase a Pro para usar '{id}'.");
    }

    /// <summary>La tabla pedida pasa si el alcance no confina o si está entre las elegidas.</summary>
    public void EnsureTable(string schema, string table)
    {
        // Tables is non-null here because AllowsTable passes whenever it is null. An empty set
        // means no tables chosen yet, so every table is refused.
        if (!AllowsTable(schema, table))
            throw new PlanLimitException(
                Tables!.Count == 0
                    ? "Plan Gratis: elija primero sus 15 tablas en Plan."
                    : $"Plan Gratis: {schema}.{table} no está entre sus 15 tablas. Pase a Pro para usar todas.");
    }
}

using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Errors;

/// <summary>
/// Convierte un error de base de datos en el error de la app: de qué columna es, qué falta, y
/// con qué palabras se le muestra al usuario final. Pasa igual en SqlServer y en PostgreSQL,
/// así que la traducción es una sola.
/// </summary>
public static class DbErrorTranslator
{
    /// <summary>
    /// One shared empty map for every message that can name no column.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Empty =
        new Dictionary<string, string>();

    /// <param name="info">El error ya leído por el proveedor.</param>
    /// <param name="table">La tabla de la operación: nombra los constraints que son del CRUD.</param>
    /// <param name="operation">Lo que se intentó hacer: decide de qué lado está una referencia y con qué verbo se nombra un permiso.</param>
    /// <returns><see langword="null"/> si no es uno que la app traduzca y hay que mostrar la línea.</returns>
    public static MantenedorException? Translate(
        DbErrorInfo info, TableInfo table, DbOperation operation)
    {
        // Schema and permission errors don't depend on the constraint name, so they are answered
        // before any matching.
        if (info.Kind == DbErrorKind.SchemaMismatch)
        {
            return new SchemaChangedException(
                $"La estructura de {table.FullName} cambió en la base desde que se leyó. " +
                $"Ya se volvió a leer: recargue la página e intente de nuevo.");
        }

        if (info.Kind == DbErrorKind.PermissionDenied)
        {
            return new DbPermissionDeniedException(
                $"El usuario con que la app se conecta a la base no tiene permiso para " +
                $"{Verb(operation)} {table.FullName}. Pídale al administrador de la base que le dé ese permiso.");
        }

        var cmp = StringComparer.OrdinalIgnoreCase;
        // A null constraint matches nothing, so an unnamed error falls through to the generic
        // messages.
        bool IsConstraint(string? name) => info.Constraint is not null && cmp.Equals(info.Constraint, name);

        // Las FK y los CHECK pueden llegar sin distinguir: lo que cambia es quién los disparó.
        // Si el constraint es de alguna de las FK de esta tabla, fue la referencia; si no, un CHECK.
        if (info.Kind == DbErrorKind.ForeignKeyOrCheck)
        {
            // On delete, the key that fires belongs to another table pointing here (ReferencedBy).
            // On insert or update, it is one of this table's own ForeignKeys. An unknown name
            // counts as a CHECK.
            var isReference = operation == DbOperation.Delete
                ? table.ReferencedBy.Any(r => IsConstraint(r.Name))
                : table.ForeignKeys.Any(f => IsConstraint(f.Name));
            // Rewrites the kind so the switch and the exception's Kind carry the resolved kind,
            // never ForeignKeyOrCheck.
            info = info with { Kind = isReference ? DbErrorKind.ForeignKey : DbErrorKind.Check };
        }

        switch (info.Kind)
        {
            case DbErrorKind.Unique:
            {
                // The primary key is checked first. If neither it nor a unique key matches, cols
                // stays null and the message is generic. Example: unique key on Code gives "Ya
                // existe un registro con ese valor en Code." with the entry Code → message.
                var cols = IsConstraint(table.PrimaryKeyName)
                    ? table.PrimaryKey
                    : table.UniqueKeys.FirstOrDefault(u => IsConstraint(u.Name))?.Columns;

                return cols is null
                    ? new ConstraintViolationException(info.Kind, $"Ya existe un registro con esos valores.", Empty)
                    : new ConstraintViolationException(info.Kind, $"Ya existe un registro con ese valor en {string.Join(", ", cols)}.",
                        cols.ToDictionary(c => c, _ => "ya existe un registro con este valor"));
            }

            case DbErrorKind.ForeignKey:
            {
                if (operation == DbOperation.Delete)
                {
                    // Alguien más lo usa.
                    var referencing = table.ReferencedBy.FirstOrDefault(r => IsConstraint(r.Name));
                    return new ConstraintViolationException(info.Kind,
                        referencing is null ? "No se puede eliminar: otros registros lo usan." : $"No se puede eliminar: lo usan registros de {referencing.Table}.",
                        Empty);
                }

                // Insert/update: el valor que llega no existe en la tabla referenciada.
                var fk = table.ForeignKeys.FirstOrDefault(f => IsConstraint(f.Name));
                if (fk is null)
                    return new ConstraintViolationException(info.Kind, "Uno de los valores no existe en la tabla referenciada.", Empty);

                var cols = string.Join(", ", fk.Columns);
                return new ConstraintViolationException(info.Kind,
                    $"El valor de {cols} no existe en {fk.RefTable}.",
                    fk.Columns.ToDictionary(c => c, _ => $"no existe en {fk.RefTable}"));
            }

            case DbErrorKind.Check:
                return new ConstraintViolationException(info.Kind,
                    info.Constraint is null ? "Un valor no cumple una regla de la base de datos." : $"Un valor no cumple la regla {info.Constraint} de la base de datos.", Empty);

            case DbErrorKind.NotNull:
            {
                // Uses the Name of the column FindColumn returns, otherwise the raw name the error
                // reported.
                var name = info.Column is null ? null : table.FindColumn(info.Column)?.Name ?? info.Column;
                return name is null
                    ? new ConstraintViolationException(info.Kind, "Falta un valor obligatorio.", Empty)
                    : new ConstraintViolationException(info.Kind, $"{name} es obligatorio.",
                        new Dictionary<string, string> { [name] = "es obligatorio" });
            }

            // Unknown and any other kind return null, so the caller shows the database's own text.
            default:
                return null;
        }
    }

    /// <summary>"crear registros en dbo.X" / "borrar registros de dbo.X" / "leer dbo.X".</summary>
    private static string Verb(DbOperation op) => op switch
    {
        DbOperation.Insert => "crear registros en",
        DbOperation.Update => "editar registros de",
        DbOperation.Delete => "borrar registros de",
        _ => "leer"
    };
}

namespace Mantenedores.Core.Providers;

/// <summary>
/// Lo que cada motor hace distinto: espacios de nombres (MySQL database vs Postgres schema), desde qué INSERT se lee
/// la clave generada, y cómo se entrecomilla un identificador. La lógica de datos —todo el resto— es común: la escribe
/// el generador sobre SQL neutro.
/// </summary>
public interface ISqlDialect {
    /// <summary>Prefijo de parámetro; por defecto "@".</summary>
    string ParameterPrefix => "@";

    /// <summary>"orden"."familia" (PG/SQL Server) o `orden`.`familia` (MySQL: el espacio de nombres es la base).</summary>
    string Table(string schema, string table) => Quote(schema) + "." + Quote(table);

    /// <summary>Identificador entre las comillas del motor, escapadas.</summary>
    string Quote(string identifier);

    /// <summary>
    /// Returns only the paging clause. offsetParam and limitParam are parameter names, and each
    /// dialect places them in its own syntax and order.
    /// </summary>
    string Paging(string offsetParam, string limitParam);

    /// <summary>Predicado de búsqueda de texto sobre la columna.</summary>
    string Contains(string columnExpr, string param, bool isText = false);

    /// <summary>Búsqueda ignorando los acentos; por defecto, la misma que <see cref="Contains"/>.</summary>
    string ContainsIgnoringAccents(string columnExpr, string param, bool isText = false) => Contains(columnExpr, param, isText);

    /// <summary>Expresión del parámetro con el cast que haga falta para la columna; por defecto, el parámetro tal cual.</summary>
    string ParameterFor(Mantenedores.Core.Schema.ColumnInfo column, string param) => param;

    /// <summary>Bloquea la fila hasta el fin de la transacción; por defecto con <c>FOR UPDATE</c>.</summary>
    string LockRow(string table, string alias, string where) => $"SELECT 1 FROM {table} {alias} WHERE {where} FOR UPDATE";

    /// <summary>Llama a la rutina con los valores ya escritos: <c>SELECT * FROM</c> para una función, <c>CALL</c> para un procedimiento.</summary>
    string CallRoutine(string routine, Mantenedores.Core.Schema.RoutineKind kind, System.Collections.Generic.IReadOnlyList<(Mantenedores.Core.Schema.RoutineParameter Param, string ValueSql)> args) {
        // ValueSql is inserted verbatim, so each value must already be SQL the engine accepts,
        // such as a literal or a parameter reference. Param is not used here, so arguments bind by
        // position only. With no args this yields routine().
        string list = string.Join(", ", args.Select(a => a.ValueSql));
        // Every kind other than Function, procedures included, becomes CALL. A function is read as
        // a row set.
        return kind == Mantenedores.Core.Schema.RoutineKind.Function ? $"SELECT * FROM {routine}({list})" : $"CALL {routine}({list})";
    }

    /// <summary>
    /// columns and values pair by position. keyColumns are the generated keys to read back. Each
    /// engine decides which INSERT form returns them; Postgres uses RETURNING.
    /// </summary>
    string InsertReturningKeys(string table, IReadOnlyList<string> columns, IReadOnlyList<string> values, IReadOnlyList<Schema.ColumnInfo> keyColumns);

    /// <summary>Expresión con que se lee la columna en un SELECT; por defecto, la columna tal cual.</summary>
    string SelectExpression(Schema.ColumnInfo column, string columnExpr) => columnExpr;

    /// <summary>Sin columnas, inserta con <c>DEFAULT VALUES</c>.</summary>
    string Insert(string table, IReadOnlyList<string> columns, IReadOnlyList<string> values) => columns.Count == 0 ? $"INSERT INTO {table} DEFAULT VALUES" : $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";

    /// <summary>Tamaño de una columna blob en bytes, envolviendo la expresión de la columna. Por defecto, OCTET_LENGTH.</summary>
    string ByteLength(string columnExpr) => "OCTET_LENGTH(" + columnExpr + ")";

    /// <summary>Estimación del nº de filas de una tabla desde el catálogo, o null si el motor no la tiene.</summary>
    string? EstimatedRowCount(string schemaParam, string tableParam) => null;

    /// <summary>Conteo acotado a un límite de filas sobre un FROM ya hecho.</summary>
    string CappedCount(string fromWhere, string limitParam) => $"SELECT COUNT(*) FROM (SELECT 1 AS x FROM {fromWhere} LIMIT {limitParam}) c";

    /// <summary>Agrupa una columna de fecha/fecha-hora por día, mes o año, lanzando si el motor no lo sabe hacer.</summary>
    string DateTrunc(Schema.ColumnInfo column, string columnExpr, Mantenedores.Core.Query.DateBucket bucket) => throw new NotSupportedException("Este motor no agrupa por fecha.");

    /// <summary>Expresión SQL que devuelve el último PK autogenerado en la sesión actual, o null si el motor no la tiene
    /// así (Postgres usa RETURNING).</summary>
    string? LastInsertIdExpression => null;
}

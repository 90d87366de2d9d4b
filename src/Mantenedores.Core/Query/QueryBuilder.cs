using System;
using System.Collections.Generic;
using System.Linq;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Query;

/// <summary>Construye consultas parametrizadas sobre identificadores ya validados contra el catálogo.</summary>
public sealed partial class QueryBuilder
{
    private ISqlDialect _dialect;

    /// <summary>
    /// Sufijo que marca una columna auxiliar con el nombre de una fila relacionada. Indica qué columna se busca y lleva el
    /// nombre de la columna de origen antes del sufijo (<c>contract_id__label</c>); la columna real se llama igual, sin la marca.
    /// </summary>
    public const string LabelSuffix = "__label";

    /// <summary>Igual que <see cref="LabelSuffix"/>, para el tamaño en bytes de una columna de archivo.</summary>
    public const string SizeSuffix = "__size";

    /// <summary>Carácter de escape del <c>LIKE</c>; el patrón se arma con él, así que <c>!</c> en el texto buscado busca un <c>!</c>.</summary>
    public const char LikeEscape = '!';

    /// <summary>Alias de la tabla principal en la consulta.</summary>
    private const string Base = "t0";

    public QueryBuilder(ISqlDialect dialect) => _dialect = dialect;

    public (SqlQuery Query, SqlQuery CountQuery) BuildList(
        DatabaseSchema schema, TableInfo table, ListRequest request, int? maxPageSize = null)
    {
        var p = new ParamBag(_dialect.ParameterPrefix);
        var where = BuildWhere(schema, table, request, p);
        var from = _dialect.Table(table.Schema, table.Name) + " " + Base;
        // The count is built before the cursor condition is added to the WHERE, and from a
        // snapshot of the parameters taken at that point. So the total covers every matching row
        // regardless of 'after', and it carries none of the cursor or paging parameters.
        var countQuery = new SqlQuery("SELECT COUNT(*) FROM " + from + where, p.Snapshot());

        var (select, joins, labels) = BuildSelectWithLabels(schema, table);
        // The table's default sort skips the columns this user can't sort by (hidden to them), so
        // the listing still opens.
        var sort = request.Sort.Count > 0 ? request.Sort
            : SortSpec.ParseList(table.DefaultSort).Where(s => table.FindColumn(s.Column) is { IsSortable: true }).ToList();
        var orderBy = BuildOrderBy(table, sort);
        // Page size stays between 1 and maxPageSize, or 200 when none is given; a request for 0
        // rows yields 1.
        var pageSize = Math.Clamp(request.PageSize, 1, maxPageSize ?? ListRequest.MaxPageSize);
        var page = Math.Max(request.Page, 1);

        // Clave continua: con una clave de un solo campo ordenada por ella, 'after' es el último valor de la página
        // anterior y la consulta arranca después en la primaria, sin contar ni saltar.
        var keyset = KeysetColumn(table, sort, request.After);
        if (keyset is not null)
        {
            // The cursor text is converted with the key column's type, so 'after' must be written
            // as a value of that column.
            var cond = $"{Base}.{_dialect.Quote(keyset.Name)} > {_dialect.ParameterFor(keyset, p.Add(ValueConverter.FromString(keyset, request.After)))}";
            where = where.Length == 0 ? " WHERE " + cond : where + " AND " + cond;
            // Forcing the first page makes the page-derived offset zero, since the cursor already
            // skips the earlier rows; an explicit Skip still overrides it below.
            page = 1;
        }

        // Skip, when sent, wins over Page and is floored at zero. The product is taken in long so
        // a large page number can't overflow int: page 3 with 50 rows per page gives offset 100.
        var off = p.Add(request.Skip is { } skip ? Math.Max(0L, skip) : (long)(page - 1) * pageSize);
        var lim = p.Add((long)pageSize);
        var query = new SqlQuery(
            $"SELECT {select} FROM {from}{joins}{where} ORDER BY {orderBy} {_dialect.Paging(off, lim)}",
            p.Snapshot(), labels);

        return (query, countQuery);
    }

    /// <summary>
    /// La columna que sostiene la clave continua, o <c>null</c> si no hay. Es posible sólo con una clave de un campo, cuando
    /// 'after' viene y el ordenamiento es esa clave ascendente (o ninguno): entonces la clave y la primaria son la misma
    /// columna y basta una comparación indexada.
    /// </summary>
    public static ColumnInfo? KeysetColumn(TableInfo table, IReadOnlyList<SortSpec> sort, string? after)
    {
        if (string.IsNullOrEmpty(after) || table.PrimaryKey.Count != 1)
        {
            return null;
        }

        var key = table.FindColumn(table.PrimaryKey[0]);
        if (key is null || !key.IsSortable)
        {
            return null;
        }

        // An empty sort still qualifies because BuildOrderBy then orders by the primary key
        // ascending as its tie-break. A descending order is rejected because the cursor condition
        // is a strict greater-than.
        var ordenado = sort.Count == 0 ||
            (sort.Count == 1 && !sort[0].Descending &&
             string.Equals(sort[0].Column, key.Name, StringComparison.OrdinalIgnoreCase));
        return ordenado ? key : null;
    }

    /// <summary>
    /// El total estimado que el motor guarda de la tabla, sin recorrerla, o <c>null</c> si no sabe dar uno: vistas y motores
    /// que no guardan la cuenta.
    /// </summary>
    public SqlQuery? BuildEstimatedCount(TableInfo table)
    {
        if (table.Kind != TableKind.Table)
        {
            return null;
        }

        var p = new ParamBag(_dialect.ParameterPrefix);
        var schema = p.Add(table.Schema);
        var sql = _dialect.EstimatedRowCount(schema, p.Add(table.Name));
        // Schema and table name are passed as parameter values, not quoted into the SQL. Null from
        // the dialect means the engine gives no estimate.
        return sql is null ? null : new SqlQuery(sql, p.Snapshot());
    }

    /// <summary>
    /// El conteo <b>acotado</b>: cuenta hasta <paramref name="cap"/> + 1 filas y se detiene. Barato aun sobre tablas enormes.
    /// </summary>
    public SqlQuery BuildCappedCount(DatabaseSchema schema, TableInfo table, ListRequest request, long cap)
    {
        var p = new ParamBag(_dialect.ParameterPrefix);
        var where = BuildWhere(schema, table, request, p);
        var from = _dialect.Table(table.Schema, table.Name) + " " + Base;
        // Counting up to cap + 1 lets the caller tell "exactly cap" from "more than cap": with cap
        // 10000 the engine stops at 10001, and a result of 10001 means the real count is larger.
        return new SqlQuery(_dialect.CappedCount(from + where, p.Add(cap + 1)), p.Snapshot());
    }

    /// <summary>
    /// Calcula un valor (conteo, suma, mínimo...) de lo que respeta la búsqueda y el rango de fechas, agrupado por
    /// una o dos columnas o por fecha (día, semana, mes, trimestre o año): una fila por grupo, ordenadas según se pidió y
    /// acotadas. Cuando una columna de agrupación es una clave foránea, el nombre que la columna lleva se pide de la tabla
    /// relacionada con un <c>LEFT JOIN</c>, así una columna "vendedor_id" aparece con el nombre del vendedor.
    /// </summary>
    public SqlQuery BuildAggregate(DatabaseSchema schema, TableInfo table, AggregateRequest request)
    {
        if (request.GroupBy.Count > 2)
        {
            throw new ValidationException("groupBy", "se puede agrupar por dos columnas como máximo");
        }

        var p = new ParamBag(_dialect.ParameterPrefix);
        // Only the filters and exact matches are carried into the report WHERE; the fixed
        // connection filters enter through BuildWhere as in a listing.
        var where = BuildWhere(schema, table, new ListRequest { Filters = request.Filters, Exact = request.Exact }, p);

        // El rango de fechas conviene a las mismas columnas que la búsqueda y agrega al mismo WHERE.
        var rango = DateRange(table, request, p);
        if (rango is not null)
        {
            where = where.Length == 0 ? " WHERE " + rango : where + " AND " + rango;
        }

        var from = _dialect.Table(table.Schema, table.Name) + " " + Base;

        // La expresión de cálculo va en el SELECT con el alias "v"; el ORDER BY ordena por ese alias.
        var calculo = $"{AggregateExpression(table, request)} AS {_dialect.Quote("v")}";

        if (request.GroupBy.Count == 0)
        {
            return new SqlQuery($"SELECT {calculo} FROM {from}{where}", p.Snapshot());
        }

        // Las columnas de agrupación, su nombre y los LEFT JOIN que hagan falta.
        var selects = new List<string>();
        var agrupadores = new List<string>();
        var agrupadorOrden = new List<string>();
        var joins = new List<string>();
        for (var i = 0; i < request.GroupBy.Count; i++)
        {
            var campo = request.GroupBy[i];
            var agrupador = RequireColumn(table, campo.Column);
            if (!agrupador.IsSortable)
            {
                throw new ValidationException(agrupador.Name, "no se puede agrupar por esta columna");
            }

            // La fecha se agrupa por el intervalo que se pidió; el resto por su valor.
            var valorColumna = Base + "." + _dialect.Quote(agrupador.Name);
            string expr;
            if (campo.Bucket is { } grano)
            {
                if (agrupador.Type is not (LogicalType.Date or LogicalType.DateTime))
                {
                    throw new ValidationException(agrupador.Name, "solo una fecha se agrupa por día, semana, mes, trimestre o año");
                }

                expr = _dialect.DateTrunc(agrupador, valorColumna, grano);
            }
            else
            {
                // También el grupo "point" del mapa: el dialecto lee la columna espacial como texto (WKT: longitud y latitud).
                expr = _dialect.SelectExpression(agrupador, valorColumna);
            }

            selects.Add($"{expr} AS {_dialect.Quote($"g{i}")}");
            agrupadores.Add(expr);
            agrupadorOrden.Add(_dialect.Quote($"g{i}"));

            // Only a column grouped by value, not by date interval, gets a label join, and only
            // through a single-column key. The label goes into GROUP BY as well because every
            // non-aggregated select column must be grouped; it follows the key value, so it
            // doesn't split groups.
            if (campo.Bucket is null && LabelTarget(schema, table, agrupador) is (var fk, var tabla, var nombre))
            {
                var alias = $"a{i}";
                // LEFT JOIN keeps groups whose key points at no existing row; their label is null.
                joins.Add($" LEFT JOIN {_dialect.Table(tabla.Schema, tabla.Name)} {alias} ON {alias}.{_dialect.Quote(fk.RefColumns[0])} = {valorColumna}");
                var etiqueta = alias + "." + _dialect.Quote(nombre.Name);
                selects.Add($"{etiqueta} AS {_dialect.Quote($"g{i}l")}");
                agrupadores.Add(etiqueta);
            }
        }

        selects.Add(calculo);
        var valor = _dialect.Quote("v");
        // Ordering by value keeps the group columns after it as a tie-break, so equal values come
        // out in a fixed order; the default orders by the groups alone.
        List<string> orden = request.Order switch
        {
            AggregateOrder.ValueDesc => [valor + " DESC", .. agrupadorOrden],
            AggregateOrder.ValueAsc => [valor + " ASC", .. agrupadorOrden],
            _ => agrupadorOrden,
        };
        var grupoAgg = string.Join(", ", agrupadores);
        var ordenAgg = string.Join(", ", orden);
        var off = p.Add(0L);
        // The limit stays between 1 and 500 and one more group is fetched: with limit 20 the query
        // asks for 21, so a 21st row shows the report was cut. The offset is always zero.
        var limite = p.Add(Math.Clamp(request.Limit, 1, AggregateRequest.MaxLimit) + 1L);

        return new SqlQuery(
            $"SELECT {string.Join(", ", selects)} FROM {from}{string.Concat(joins)}{where} " +
            $"GROUP BY {grupoAgg} ORDER BY {ordenAgg} {_dialect.Paging(off, limite)}",
            p.Snapshot());
    }

    /// <summary>La expresión que calcula el valor de cada grupo: el conteo, o una función sobre una columna con valor.</summary>
    private string AggregateExpression(TableInfo table, AggregateRequest request)
    {
        if (request.Function == AggregateFunction.Count)
        {
            return "COUNT(*)";
        }

        if (string.IsNullOrWhiteSpace(request.Column))
        {
            throw new ValidationException("column", "elija la columna a calcular");
        }

        var column = RequireColumn(table, request.Column);
        var expresion = Base + "." + _dialect.Quote(column.Name);
        // Large numbers are excluded from sum and average even when typed as integer or decimal.
        var numerica = column.Type is LogicalType.Integer or LogicalType.Decimal && !column.IsLargeNumber;

        switch (request.Function)
        {
            case AggregateFunction.CountDistinct:
                if (!column.IsSortable)
                {
                    throw new ValidationException(column.Name, "no se pueden contar los distintos de esta columna");
                }

                return "COUNT(DISTINCT " + expresion + ")";

            case AggregateFunction.Sum:
            case AggregateFunction.Avg:

                // Los enteros pasan por decimal: la suma no desborda y el promedio no pierde la parte decimal.
                if (!numerica || !column.IsSelectable)
                {
                    throw new ValidationException(column.Name, "solo se suma o promedia una columna numérica");
                }

                return (request.Function == AggregateFunction.Sum ? "SUM" : "AVG") +
                    "(" + (column.Type == LogicalType.Integer ? "CAST(" + expresion + " AS DECIMAL(28, 6))" : expresion) + ")";

            default:
                // Min and max accept only sortable integers, decimals, dates, timestamps or times,
                // and never a large number.
                if (!column.IsSortable || column.Type is not (LogicalType.Integer or LogicalType.Decimal or LogicalType.Date or LogicalType.DateTime or LogicalType.Time) || column.IsLargeNumber)
                {
                    throw new ValidationException(column.Name, "el mínimo y el máximo son de números o fechas");
                }

                return (request.Function == AggregateFunction.Min ? "MIN" : "MAX") + "(" + expresion + ")";
        }
    }

    /// <summary>
    /// La condición del rango de fechas del informe, o <c>null</c> si no se pidió ninguna columna o ningún extremo. Con un
    /// extremo solo, el otro queda abierto. El extremo superior es exclusivo.
    /// </summary>
    private string? DateRange(TableInfo table, AggregateRequest request, ParamBag p)
    {
        // The range needs a date column and at least one bound; with only From or only To, the
        // other side stays open.
        if (string.IsNullOrWhiteSpace(request.DateColumn) ||
            (string.IsNullOrEmpty(request.From) && string.IsNullOrEmpty(request.To)))
        {
            return null;
        }

        var column = RequireColumn(table, request.DateColumn);
        if (!column.IsFilterable || column.Type is not (LogicalType.Date or LogicalType.DateTime))
        {
            throw new ValidationException(column.Name, "el rango de fechas necesita una columna de fecha");
        }

        var columna = Base + "." + _dialect.Quote(column.Name);
        var condiciones = new List<string>();
        if (!string.IsNullOrEmpty(request.From))
        {
            condiciones.Add(columna + " >= " + _dialect.ParameterFor(column, p.Add(ValueConverter.FromString(column, request.From))));
        }
        if (!string.IsNullOrEmpty(request.To))
        {
            // The upper bound is exclusive: From on the first day of a month and To on the first
            // day of the next covers the whole month, including timestamps late on its last day.
            condiciones.Add(columna + " < " + _dialect.ParameterFor(column, p.Add(ValueConverter.FromString(column, request.To))));
        }

        return string.Join(" AND ", condiciones);
    }

    /// <summary>
    /// Si la consulta no pide nada: ni búsqueda, ni filtro escrito, ni exacto.
    /// </summary>
    public static bool IsUnfiltered(ListRequest r) =>
        string.IsNullOrWhiteSpace(r.Search) && r.Filters.All(f => string.IsNullOrEmpty(f.Value)) && r.Exact.Count == 0;

    /// <summary>Llamada parametrizada a un procedimiento o función, con sus parámetros en el orden del catálogo.</summary>
    public SqlQuery BuildCall(RoutineInfo routine, IReadOnlyList<object?> values)
    {
        var p = new ParamBag(_dialect.ParameterPrefix);
        // Values are matched by position to the parameters in catalog order, so values must hold
        // one entry per routine parameter.
        var parameters = routine.Parameters
            .Select((param, i) => (param, placeholder: p.Add(values[i])))
            .ToList();
        var sql = _dialect.CallRoutine(_dialect.Table(routine.Schema, routine.Name), routine.Kind, parameters);
        return new SqlQuery(sql, p.Snapshot());
    }

    /// <summary>
    /// Bloquea la fila por su clave, con la sintaxis de bloqueo del motor.
    /// </summary>
    public SqlQuery BuildLockRow(TableInfo table, IReadOnlyDictionary<string, object?> key)
    {
        RequireKey(table);
        var p = new ParamBag(_dialect.ParameterPrefix);
        var where = KeyPredicate(table, key, p, Base + ".");
        // The lock predicate carries the fixed connection filters too, so a row outside them is
        // neither found nor locked.
        return new SqlQuery(_dialect.LockRow(_dialect.Table(table.Schema, table.Name), Base, where), p.Snapshot());
    }

    public SqlQuery BuildGetByKey(DatabaseSchema schema, TableInfo table, IReadOnlyDictionary<string, object?> key)
    {
        RequireKey(table);
        var p = new ParamBag(_dialect.ParameterPrefix);
        var (select, joins, labels) = BuildSelectWithLabels(schema, table);
        var where = KeyPredicate(table, key, p, Base + ".");
        return new SqlQuery($"SELECT {select} FROM {_dialect.Table(table.Schema, table.Name)} {Base}{joins} WHERE {where}", p.Snapshot(), labels);
    }

    public InsertQuery BuildInsert(TableInfo table, IReadOnlyDictionary<string, object?> values)
    {
        RequireEditable(table);
        var p = new ParamBag(_dialect.ParameterPrefix);
        var columns = new List<string>();
        var placeholders = new List<string>();

        // Las columnas fijas de la conexión entran con su valor; no se piden ni se aceptan del formulario (relación fija).
        // Se agregan aquí en vez de depender de quien llama, así la puerta sirve a cualquier camino de escritura. Un
        // valor que venga para ellas se descarta.
        var fixedCols = table.Columns.Where(c => c.FixedValue is not null).ToList();
        if (fixedCols.Count > 0)
        {
            // Fixed columns replace whatever came for them, matched without regard to case, so an
            // insert can't write a row outside the connection's fixed values.
            var merged = values
                .Where(v => !fixedCols.Any(f => string.Equals(f.Name, v.Key, StringComparison.OrdinalIgnoreCase)))
                .ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
            foreach (var f in fixedCols)
            {
                merged[f.Name] = f.FixedValue;
            }

            values = merged;
        }

        foreach (var (name, value) in values)
        {
            var column = RequireColumn(table, name);
            // Read-only columns are dropped silently, except fixed columns, which are always
            // written with their fixed value.
            if (column.IsReadOnly && column.FixedValue is null)
            {
                continue;
            }

            // Null se omite cuando la columna tiene un predeterminado de base de datos.
            if (value is null && column.HasDefault)
            {
                continue;
            }

            columns.Add(_dialect.Quote(column.Name));
            placeholders.Add(_dialect.ParameterFor(column, p.Add(value)));
        }

        // Una columna obligatoria al insertar que no vino se rechaza; las que genera la base (identidad, secuencia,
        // predeterminado) no son obligatorias.
        var missing = table.Columns
            .Where(c => c.IsRequiredOnInsert && !values.Keys.Contains(c.Name, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(c => c.Name, _ => "es obligatorio");
        // The check looks at the names that came in, so a column sent as null counts as present
        // here.
        if (missing.Count > 0)
        {
            throw new ValidationException(missing);
        }

        var tableName = _dialect.Table(table.Schema, table.Name);
        var keyColumns = table.PrimaryKey.Select(k => table.FindColumn(k)).ToList();
        var returningSql = _dialect.InsertReturningKeys(tableName, columns, placeholders, keyColumns);
        // When the dialect returns the keys from the insert itself, no keys are handed back here;
        // the statement's result carries them.
        if (returningSql is not null)
        {
            return new InsertQuery(new SqlQuery(returningSql, p.Snapshot()), null);
        }

        // A single identity key on an engine with a last-insert-id expression is read in the same
        // batch right after the insert. Composite or non-identity keys fall through.
        if (keyColumns is { Count: 1 } && keyColumns[0] is { IsIdentity: true } generated && _dialect.LastInsertIdExpression is { } last)
        {
            var sql = $"{_dialect.Insert(tableName, columns, placeholders)}; SELECT {last} AS {_dialect.Quote(generated.Name)}";
            return new InsertQuery(new SqlQuery(sql, p.Snapshot()), null);
        }

        // El motor no devuelve el valor que genera: lo da quien llama, o se avisa que hace falta.
        var provided = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in keyColumns)
        {
            var v = values.FirstOrDefault(kv => string.Equals(kv.Key, k!.Name, StringComparison.OrdinalIgnoreCase));
            if (v.Key is not null && v.Value is not null)
            {
                provided[k!.Name] = v.Value;
            }
            else if (k is { Type: LogicalType.Uuid, HasDefault: true, IsReadOnly: false })
            {
                // Una clave GUID con predeterminado que no vino se genera aquí, así su valor se conoce sin que el
                // motor lo devuelva.
                var guid = Guid.NewGuid();
                // A key sent as null for a column with a default was skipped above, so adding the
                // column here never repeats it in the insert list.
                provided[k.Name] = guid;
                columns.Add(_dialect.Quote(k.Name));
                placeholders.Add(_dialect.ParameterFor(k, p.Add(guid)));
            }
        }

        // A key value that is still unknown is refused before anything runs, since the new row
        // could not be found again without it.
        var faltantes = keyColumns.Where(k => !provided.ContainsKey(k!.Name)).ToList();
        if (faltantes.Count > 0)
        {
            throw new ValidationException(faltantes.ToDictionary(k => k!.Name, _ => "este motor no puede devolver la clave que genera: ingrese el valor"));
        }

        var insertSql = _dialect.Insert(tableName, columns, placeholders);
        // provided holds the key of the new row: the values sent plus any GUID made here.
        return new InsertQuery(new SqlQuery(insertSql, p.Snapshot()), provided);
    }

    public SqlQuery BuildUpdate(TableInfo table, IReadOnlyDictionary<string, object?> key, IReadOnlyDictionary<string, object?> values)
    {
        RequireEditable(table);
        var p = new ParamBag(_dialect.ParameterPrefix);

        var sets = new List<string>();
        foreach (var (name, value) in values)
        {
            var column = RequireColumn(table, name);
            // Key and read-only columns are never set, so an update can't move a row to another
            // key. Values sent for them are ignored rather than refused.
            if (column.IsReadOnly || column.IsPrimaryKey)
            {
                continue;
            }

            sets.Add(_dialect.Quote(column.Name) + " = " + _dialect.ParameterFor(column, p.Add(value)));
        }

        // If every value sent was ignored, the update is refused instead of running with an empty
        // SET.
        if (sets.Count == 0)
        {
            throw new ValidationException("_", "No hay columnas editables para actualizar.");
        }

        // No alias prefix, since UPDATE names the table without t0. The key parameters are
        // numbered after the SET ones.
        var where = KeyPredicate(table, key, p, string.Empty);
        var sql = $"UPDATE {_dialect.Table(table.Schema, table.Name)} SET {string.Join(", ", sets)} WHERE {where}";
        return new SqlQuery(sql, p.Snapshot());
    }

    /// <summary>
    /// Como la de tres argumentos, con los valores antes de la clave y sólo las columnas de <paramref name="writable"/>;
    /// las demás que vengan se ignoran.
    /// </summary>
    public SqlQuery BuildUpdate(TableInfo table, IReadOnlyDictionary<string, object?> values, IReadOnlyDictionary<string, object?> key, IReadOnlyList<ColumnInfo> writable) =>
        BuildUpdate(table, key, values
            .Where(v => writable.Any(c => string.Equals(c.Name, v.Key, StringComparison.OrdinalIgnoreCase)))
            .ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Todas las filas de la tabla, sin paginar: sus columnas seleccionables y los filtros fijos de la conexión.
    /// </summary>
    public SqlQuery BuildSelectAll(TableInfo table)
    {
        var selectable = table.Columns.Where(c => c.IsSelectable).ToList();
        if (selectable.Count == 0)
        {
            throw new OperationNotAllowedException(table.FullName + " no tiene columnas de tipos soportados.");
        }

        var p = new ParamBag(_dialect.ParameterPrefix);
        var predicates = FixedPredicates(table, p, Base + ".").ToList();
        var where = predicates.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", predicates);
        return new SqlQuery(
            $"SELECT {string.Join(", ", selectable.Select(c => SelectColumn(c, Base, c.Name)))} FROM {_dialect.Table(table.Schema, table.Name)} {Base}{where}",
            p.Snapshot());
    }

    public SqlQuery BuildDelete(TableInfo table, IReadOnlyDictionary<string, object?> key)
    {
        RequireEditable(table);
        var p = new ParamBag(_dialect.ParameterPrefix);
        var where = KeyPredicate(table, key, p, string.Empty);
        return new SqlQuery($"DELETE FROM {_dialect.Table(table.Schema, table.Name)} WHERE {where}", p.Snapshot());
    }

    /// <summary>
    /// Cuáles de varias claves ya existen, en una sola consulta.
    /// </summary>
    public SqlQuery BuildExistingKeys(TableInfo table, IReadOnlyList<IReadOnlyDictionary<string, object?>> keys)
    {
        RequireKey(table);
        var p = new ParamBag(_dialect.ParameterPrefix);
        var columns = string.Join(", ", table.PrimaryKey.Select(_dialect.Quote));
        // Each key gets its own parenthesised predicate and parameters, fixed filters included.
        // Three keys on a two-column key with one fixed filter add nine parameters.
        var where = string.Join(" OR ", keys.Select(k => "(" + KeyPredicate(table, k, p, string.Empty) + ")"));
        return new SqlQuery(
            $"SELECT {columns} FROM {_dialect.Table(table.Schema, table.Name)} WHERE {where}", p.Snapshot());
    }

    public SqlQuery BuildLookup(TableInfo table, string? search, int take, IReadOnlyDictionary<string, string>? equals = null)
    {
        RequireKey(table);
        var p = new ParamBag(_dialect.ParameterPrefix);
        var keyColumns = table.PrimaryKey.Select(k => table.FindColumn(k)!).ToList();
        var label = table.DisplayColumn is { } dc ? table.FindColumn(dc) : null;
        // Without a usable display column the label is the last key column, which is then also the
        // column searched.
        label ??= keyColumns[^1];
        var labelExpr = Base + "." + _dialect.Quote(label.Name);

        // Fixed filters and each equals entry are joined with AND; an empty equals value means IS
        // NULL, as in ExactPredicate.
        var predicates = FixedPredicates(table, p, Base + ".").Concat(
            (equals ?? new Dictionary<string, string>()).Select(kv => ExactPredicate(table, kv.Key, kv.Value, p))).ToList();
        if (!string.IsNullOrWhiteSpace(search))
        {
            predicates.Add(_dialect.ContainsIgnoringAccents(labelExpr, p.Add(LikePattern(search)), IsText(label)));
        }
        var where = predicates.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", predicates);

        // Se ordena por el nombre que se devuelve; si no se puede ordenar por él, por la clave.
        var order = label.IsSortable
            ? labelExpr
            : string.Join(", ", keyColumns.Select(k => Base + "." + _dialect.Quote(k.Name)));
        var off = p.Add(0L);
        // take is kept between 1 and 100.
        var lim = p.Add((long)Math.Clamp(take, 1, 100));
        // A single key comes back as "value"; a composite one comes back as __k0, __k1 in
        // primary-key order.
        var keyExprs = keyColumns.Count == 1
            ? _dialect.SelectExpression(keyColumns[0], Base + "." + _dialect.Quote(keyColumns[0].Name)) + " AS " + _dialect.Quote("value")
            : string.Join(", ", keyColumns.Select((k, i) => _dialect.SelectExpression(k, Base + "." + _dialect.Quote(k.Name)) + " AS " + _dialect.Quote($"__k{i}")));
        var sql =
            $"SELECT {keyExprs}, {_dialect.SelectExpression(label, labelExpr)} AS {_dialect.Quote("label")} " +
            $"FROM {_dialect.Table(table.Schema, table.Name)} {Base}{where} " +
            $"ORDER BY {order} {_dialect.Paging(off, lim)}";
        return new SqlQuery(sql, p.Snapshot());
    }

    /// <summary>
    /// Cuántas filas cumplen todas las condiciones por igualdad (las columnas se validan contra el catálogo) y las fijas de
    /// la conexión.
    /// </summary>
    public SqlQuery BuildCountWhere(TableInfo table, IEnumerable<(string Column, object? Value)> equals)
    {
        var p = new ParamBag(_dialect.ParameterPrefix);
        var predicates = equals.Select(e =>
        {
            var column = RequireColumn(table, e.Column);
            var expr = Base + "." + _dialect.Quote(column.Name);
            // A null value is compared with IS NULL, since = NULL never matches a row in SQL.
            return e.Value is null ? expr + " IS NULL" : expr + " = " + _dialect.ParameterFor(column, p.Add(e.Value));
        }).ToList();
        // At least one caller condition is required, and the fixed filters added after it don't
        // count toward that. A call with none can't turn into a count of every row the connection
        // sees.
        if (predicates.Count == 0)
        {
            throw new ArgumentException("Hace falta al menos una condición.", nameof(equals));
        }

        predicates.AddRange(FixedPredicates(table, p, Base + "."));
        return new SqlQuery(
            $"SELECT COUNT(*) FROM {_dialect.Table(table.Schema, table.Name)} {Base} WHERE {string.Join(" AND ", predicates)}",
            p.Snapshot());
    }

    /// <summary>
    /// Predicado de igualdad por valor en bruto. Un valor vacío es IS NULL: en la URL la única forma de pedir el nulo.
    /// Una columna oculta sólo se acepta si es parte de una relación o de la clave.
    /// </summary>
    private string ExactPredicate(TableInfo table, string name, string raw, ParamBag p)
    {
        var col = RequireColumn(table, name);
        var relacionada = table.ForeignKeys.Any(f => f.Columns.Contains(col.Name, StringComparer.OrdinalIgnoreCase));
        // JSON, binary and unsupported columns are never compared by equality. A hidden column is
        // accepted only when it belongs to a relation or to the primary key.
        if (col.Type is LogicalType.Json or LogicalType.Binary or LogicalType.Unsupported || col.Hidden && !relacionada && !col.IsPrimaryKey)
        {
            throw new ValidationException(col.Name, "no se puede filtrar por esta columna");
        }

        var expr = Base + "." + _dialect.Quote(col.Name);
        // Only a truly empty value means IS NULL; whitespace goes to the converter like any other
        // text.
        if (raw.Length == 0)
        {
            return expr + " IS NULL";
        }

        return expr + " = " + _dialect.ParameterFor(col, p.Add(ValueConverter.FromString(col, raw)));
    }

    /// <summary>
    /// Los nombres de una lista de valores de la columna, en una sola consulta; <c>null</c> si la tabla no tiene un nombre
    /// que mostrar o no hay valores.
    /// </summary>
    public SqlQuery? BuildLabels(TableInfo table, string keyColumn, IReadOnlyList<object?> values)
    {
        var key = table.FindColumn(keyColumn) ?? throw new ValidationException(keyColumn, "columna inexistente");
        ColumnInfo? label = table.DisplayColumn is { } dc ? table.FindColumn(dc) : null;
        // No labels are built when the display column is hidden or is the key itself, since it
        // would only repeat the value, or when there are no values to look up.
        if (label is null || label.Hidden || label.Name == key.Name || values.Count == 0)
        {
            return null;
        }

        var p = new ParamBag(_dialect.ParameterPrefix);
        var keyExpr = Base + "." + _dialect.Quote(key.Name);
        // Each value gets one parameter; duplicates simply repeat in the IN list.
        var inList = string.Join(", ", values.Select(p.Add));

        // Con filtros fijos de la conexión, la etiqueta también se busca dentro del mundo de la conexión: si no, una línea con clave
        // ajena se resolvería aunque no sea la del mundo.
        var scope = string.Concat(FixedPredicates(table, p, Base + ".").Select(f => " AND " + f));

        var sql =
            $"SELECT {_dialect.SelectExpression(key, keyExpr)} AS {_dialect.Quote("value")}, " +
            $"{_dialect.SelectExpression(label, Base + "." + _dialect.Quote(label.Name))} AS {_dialect.Quote("label")} " +
            $"FROM {_dialect.Table(table.Schema, table.Name)} {Base} WHERE {keyExpr} IN ({inList}){scope}";
        return new SqlQuery(sql, p.Snapshot());
    }

    /// <summary>
    /// Las filas de la tabla destino que un registro de la actual tiene asociadas por la tabla puente de una relación muchos a
    /// muchos. El destino se une con un LEFT JOIN para traer su nombre.
    /// </summary>
    public SqlQuery BuildLinkedValues(TableInfo bridge, TableInfo target, ManyToManyLink link, object localValue)
    {
        var p = new ParamBag(_dialect.ParameterPrefix);
        var local = bridge.FindColumn(link.LocalColumn)!;
        var foreign = bridge.FindColumn(link.ForeignColumn)!;
        var targetKey = target.FindColumn(link.TargetColumn)!;
        // Falls back to the target key when the display column is missing or not selectable.
        var label = target.DisplayColumn is { } dc && target.FindColumn(dc) is { IsSelectable: true } l ? l : targetKey;

        var foreignExpr = "b." + _dialect.Quote(foreign.Name);
        var labelExpr = "t." + _dialect.Quote(label.Name);
        // The LEFT JOIN keeps bridge rows whose target row is missing, with a null label. Rows are
        // ordered by label when it is sortable, else by the linked value.
        var sql =
            $"SELECT {_dialect.SelectExpression(foreign, foreignExpr)} AS {_dialect.Quote("value")}, " +
            $"{_dialect.SelectExpression(label, labelExpr)} AS {_dialect.Quote("label")} " +
            $"FROM {_dialect.Table(bridge.Schema, bridge.Name)} b " +
            $"LEFT JOIN {_dialect.Table(target.Schema, target.Name)} t ON t.{_dialect.Quote(targetKey.Name)} = b.{_dialect.Quote(foreign.Name)} " +
            $"WHERE b.{_dialect.Quote(local.Name)} = {_dialect.ParameterFor(local, p.Add(localValue))} " +
            $"ORDER BY {(label.IsSortable ? labelExpr : foreignExpr)}";
        return new SqlQuery(sql, p.Snapshot());
    }

    /// <summary>
    /// Las filas de un nivel del árbol por relación consigo misma. En la raíz se busca donde la referencia no
    /// apunta a nadie, o apunta a una fila que falta, para no perder registros sueltos.
    /// </summary>
    public SqlQuery BuildTreeLevel(TableInfo table, object? parent, int take)
    {
        var fk = table.SelfReference ?? throw new OperationNotAllowedException(table.FullName + " no tiene una relación consigo misma.");
        var p = new ParamBag(_dialect.ParameterPrefix);
        // Scope below adds fresh parameters on each call, so t0, p and c each carry their own copy
        // of the fixed values.
        string Col(string alias, ColumnInfo c) => alias + "." + _dialect.Quote(c.Name);

        // Con filtros fijos de la conexión, el árbol queda dentro del mundo de la conexión: las filas del nivel, las
        // del hijo que indican expansión y las del padre que corta la raíz, las tres se buscan sólo entre las que caben.
        string Scope(string alias) => string.Concat(FixedPredicates(table, p, alias + ".").Select(f => " AND " + f));

        // Only the first primary-key column and the first column of the self-reference are used.
        var key = table.FindColumn(table.PrimaryKey[0])!;
        var refCol = table.FindColumn(fk.Columns[0])!;
        var label = table.DisplayColumn is { } dc && table.FindColumn(dc) is { IsSelectable: true } l ? l : key;
        var from = _dialect.Table(table.Schema, table.Name);

        // Nivel raíz: el que no tiene padre, o tiene uno que falta (equivale a padre nulo).
        var filter = parent is null
            ? $"{Col(Base, refCol)} IS NULL OR NOT EXISTS (SELECT 1 FROM {from} p WHERE {Col("p", key)} = {Col(Base, refCol)}{Scope("p")})"
            : Col(Base, refCol) + " = " + _dialect.ParameterFor(refCol, p.Add(parent));

        // Con un filtro fijo también se acota la fila propia: una fila que no cumple no está en el mundo y no se lista.
        if (table.HasRowFilter)
        {
            // The parentheses keep the root filter's OR from absorbing the fixed conditions;
            // without them a row with a null parent would pass whatever the fixed filters say.
            filter = $"({filter}){Scope(Base)}";
        }

        // Si la fila tiene al menos un hijo: determina si se puede expandir.
        var children = $"CASE WHEN EXISTS (SELECT 1 FROM {from} c WHERE {Col("c", refCol)} = {Col(Base, key)}{Scope("c")}) THEN 1 ELSE 0 END";

        var orderCol = label.IsSortable ? Col(Base, label) : Col(Base, key);
        var off = p.Add(0L);
        // take is kept between 1 and 1000.
        var lim = p.Add((long)Math.Clamp(take, 1, 1000));
        var sql =
            $"SELECT {_dialect.SelectExpression(key, Col(Base, key))} AS {_dialect.Quote("value")}, " +
            $"{_dialect.SelectExpression(label, Col(Base, label))} AS {_dialect.Quote("label")}, " +
            $"{children} AS {_dialect.Quote("children")} " +
            $"FROM {from} {Base} WHERE {filter} ORDER BY {orderCol} {_dialect.Paging(off, lim)}";
        return new SqlQuery(sql, p.Snapshot());
    }

    public SqlQuery BuildGetFile(TableInfo table, IReadOnlyDictionary<string, object?> key, ColumnInfo column)
    {
        if (!column.IsFile)
        {
            throw new ValidationException(column.Name, "no es una columna de archivo");
        }

        var p = new ParamBag(_dialect.ParameterPrefix);
        // The file column is selected alone, without the size and label extras of a listing; the
        // fixed filters still apply through the key predicate.
        var where = KeyPredicate(table, key, p, string.Empty);
        return new SqlQuery($"SELECT {_dialect.Quote(column.Name)} FROM {_dialect.Table(table.Schema, table.Name)} WHERE {where}", p.Snapshot());
    }

    /// <summary>La clave del padre de la fila (autoreferencia), o nulo si no tiene.</summary>
    public SqlQuery BuildParentOf(TableInfo table, object key)
    {
        var fk = table.SelfReference!;
        var p = new ParamBag(_dialect.ParameterPrefix);
        var pk = table.FindColumn(table.PrimaryKey[0])!;
        var refCol = table.FindColumn(fk.Columns[0])!;
        // Returns one value, the parent key, which is null at the root; no row comes back when the
        // key doesn't exist or the row lies outside the connection's fixed filters.
        var scope = string.Concat(FixedPredicates(table, p, Base + ".").Select(f => " AND " + f));
        var sql =
            $"SELECT {_dialect.SelectExpression(refCol, Base + "." + _dialect.Quote(refCol.Name))} " +
            $"FROM {_dialect.Table(table.Schema, table.Name)} {Base} WHERE {Base}.{_dialect.Quote(pk.Name)} = {_dialect.ParameterFor(pk, p.Add(key))}{scope}";
        return new SqlQuery(sql, p.Snapshot());
    }

    /// <summary>
    /// "[" is escaped as well for engines that read it as the start of a character set in LIKE.
    /// </summary>
    public static string LikePattern(string search)
    {
        // El escape cuida los comodines y el propio escape, no las tildes: el texto sin acento o en mayúsculas lo resuelve
        // el dialecto al comparar.
        var escaped = search.Trim()
            .Replace(LikeEscape.ToString(), LikeEscape.ToString() + LikeEscape)
            .Replace("%", LikeEscape + "%")
            .Replace("_", LikeEscape + "_")
            .Replace("[", LikeEscape + "[");
        // The escape character is doubled first so the escapes added for the wildcards aren't
        // doubled again: "50%_!" becomes "%50!%!_!!%". Surrounding spaces are trimmed.
        return "%" + escaped + "%";
    }

    /// <summary>
    /// Must match the aliases BuildSelectWithLabels gives the label joins; i is the join's position
    /// in LabeledForeignKeys.
    /// </summary>
    public static string LabelAlias(int i) => $"__lbl{i}";

    /// <summary>
    /// SELECT de columnas reales más las descripciones de las relaciones, en orden determinista (uniones <c>j0..jN</c>,
    /// alias <c>__lbl0..N</c>), y el tamaño de las columnas de archivo. Devuelve a qué columna auxiliar corresponde cada alias.
    /// </summary>
    private (string select, string joins, IReadOnlyDictionary<string, string> labels) BuildSelectWithLabels(DatabaseSchema schema, TableInfo table)
    {
        var selectable = table.Columns.Where(c => c.IsSelectable).ToList();
        if (selectable.Count == 0)
        {
            throw new OperationNotAllowedException(table.FullName + " no tiene columnas de tipos soportados.");
        }

        var parts = selectable.Select(c => SelectColumn(c, Base, c.Name)).ToList();
        var joins = new List<string>();
        var labelColumns = new Dictionary<string, string>();
        var i = 0;

        // Join and alias numbers follow LabeledForeignKeys order, so the same schema always yields
        // the same aliases.
        foreach (var (fk, refTable, labelCol) in LabeledForeignKeys(schema, table))
        {
            var join = $"j{i}";
            var alias = LabelAlias(i++);
            var cond = string.Join(" AND ", fk.Columns.Select((c, n) =>
                $"{join}.{_dialect.Quote(fk.RefColumns[n])} = {Base}.{_dialect.Quote(c)}"));
            joins.Add($" LEFT JOIN {_dialect.Table(refTable.Schema, refTable.Name)} {join} ON {cond}");
            // La columna de la otra tabla lleva siempre su alias: no colisiona con las propias.
            parts.Add(SelectColumn(labelCol, join, alias, forceAlias: true));
            // The map goes from SQL alias to the name the row should carry: the key's label column
            // plus "__label", or the file column plus "__size".
            labelColumns[alias] = fk.LabelColumn + LabelSuffix;
        }

        // Columnas de archivos: se mide su tamaño sin traerlo.
        foreach (var col in table.Columns.Where(c => c.IsFile))
        {
            // The counter continues from the labels, so size aliases never clash with label ones.
            // Two labels and one file column give __lbl0, __lbl1 and __sz2.
            var alias = $"__sz{i++}";
            parts.Add(_dialect.ByteLength(Base + "." + _dialect.Quote(col.Name)) + " AS " + _dialect.Quote(alias));
            labelColumns[alias] = col.Name + SizeSuffix;
        }

        return (string.Join(", ", parts), string.Concat(joins), labelColumns);
    }

    /// <summary>
    /// Las claves foráneas cuya tabla de destino existe, tiene una descripción visible distinta de la columna referida y cuyas
    /// columnas locales son visibles. Orden determinista (alias j0..jN): por la cantidad de columnas de la clave; cuando varias
    /// relaciones piden la misma descripción, va la primera.
    /// </summary>
    public static IReadOnlyList<(ForeignKeyInfo Key, TableInfo Target, ColumnInfo Label)> LabeledForeignKeys(DatabaseSchema schema, TableInfo table)
    {
        var result = new List<(ForeignKeyInfo, TableInfo, ColumnInfo)>();
        var labeled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // OrderBy is stable, so keys with the same column count keep catalog order. That order
        // decides which key wins when two ask for the same label.
        foreach (var fk in table.ForeignKeys.OrderBy(f => f.Columns.Count))
        {
            var refTable = schema.FindTable(fk.RefSchema, fk.RefTable);
            var label = refTable?.DisplayColumn is { } disp ? refTable.FindColumn(disp) : null;
            if (refTable is null || label is null || !label.IsSelectable)
            {
                continue;
            }

            var localKeyVisible = fk.Columns.All(c => table.FindColumn(c) is { IsSelectable: true });
            // The label must differ from every referenced column, or it would only repeat the
            // local value, and all local columns must be selectable.
            if (localKeyVisible &&
                !fk.RefColumns.Contains(label.Name, StringComparer.OrdinalIgnoreCase) &&
                labeled.Add(fk.LabelColumn)) // Dos direcciones con las mismas columnas piden la misma descripción: va una.
            {
                result.Add((fk, refTable, label));
            }
        }

        return result;
    }

    /// <summary>
    /// El SELECT de una columna: lleva alias sólo si el dialecto la transforma o si se pide.
    /// </summary>
    private string SelectColumn(ColumnInfo column, string tableAlias, string alias, bool forceAlias = false)
    {
        var expr = tableAlias + "." + _dialect.Quote(column.Name);
        var selected = _dialect.SelectExpression(column, expr);
        // Plain columns keep their own name in the result. An alias is added only when the dialect
        // wraps the expression, or when forced for a joined table's column.
        return !forceAlias && selected == expr ? expr : selected + " AS " + _dialect.Quote(alias);
    }

    /// <summary>
    /// El WHERE de un listado: filtros fijos de la conexión, filtros escritos, exactos y la búsqueda. Un filtro escrito sobre
    /// una clave foránea también puede buscar en el nombre de la fila a la que la columna apunta.
    /// </summary>
    private string BuildWhere(DatabaseSchema schema, TableInfo table, ListRequest request, ParamBag p)
    {
        var predicates = new List<string>();

        // Los filtros fijos de la conexión primero: le entran a todo, y quien llama no puede quitarlos.
        predicates.AddRange(FixedPredicates(table, p, Base + "."));

        foreach (var (name, raw) in request.Filters)
        {
            // Empty filter values are skipped, matching IsUnfiltered, which treats them as no
            // filter.
            if (string.IsNullOrEmpty(raw))
            {
                continue;
            }

            var column = RequireColumn(table, name);
            if (!column.IsFilterable)
            {
                throw new ValidationException(column.Name, "no se puede filtrar por esta columna");
            }

            // Las columnas de texto se filtran por contenido; las demás por igualdad, o por la descripción de la fila
            // a la que apuntan.
            var expr = Base + "." + _dialect.Quote(column.Name);
            if (column.Type is LogicalType.String or LogicalType.Text or LogicalType.Uuid)
            {
                predicates.Add(_dialect.Contains(expr, p.Add(LikePattern(raw)), IsText(column)));
                continue;
            }

            var byLabel = CanFilterByLabel(schema, table, column);
            string? direct = null;
            // A conversion error is swallowed only when the label can be searched instead;
            // otherwise it reaches the caller.
            try
            {
                direct = expr + " = " + _dialect.ParameterFor(column, p.Add(ValueConverter.FromString(column, raw)));
            }
            catch (ValidationException) when (byLabel)
            {
                // Texto libre contra un número: no es igualdad, se busca por la descripción.
            }

            var viaLabel = byLabel ? LabelFilter(schema, table, column, expr, raw, p) : null;
            // The pair is wrapped in parentheses because predicates are joined with AND. A value
            // that both converts and appears in some label matches either way.
            predicates.Add(viaLabel is null ? direct! : (direct is null ? viaLabel : $"({direct} OR {viaLabel})"));
        }

        foreach (var (name, raw) in request.Exact)
        {
            predicates.Add(ExactPredicate(table, name, raw, p));
        }

        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            // Only selectable text and UUID columns are searched; a table with none ignores the
            // search.
            var searchable = table.Columns.Where(c => c.IsSelectable && c.Type is LogicalType.String or LogicalType.Text or LogicalType.Uuid).ToList();
            if (searchable.Count > 0)
            {
                // One parameter serves every searched column.
                var param = p.Add(LikePattern(request.Search));
                var conds = searchable.Select(c => _dialect.Contains(Base + "." + _dialect.Quote(c.Name), param, IsText(c)));
                predicates.Add("(" + string.Join(" OR ", conds) + ")");
            }
        }

        return predicates.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", predicates);
    }

    /// <summary>
    /// El filtro por la descripción de la fila a la que la columna apunta: el listado muestra las filas de esta tabla aunque
    /// el usuario escriba sobre la descripción de la que apunta, que es por lo que filtra. El <c>IN</c> con
    /// subconsulta no repite filas.
    /// </summary>
    private string? LabelFilter(DatabaseSchema schema, TableInfo table, ColumnInfo col, string colExpr, string raw, ParamBag p)
    {
        if (LabelTarget(schema, table, col) is not (var fk, var refTable, var refLabel))
        {
            return null;
        }

        return $"{colExpr} IN (SELECT lf.{_dialect.Quote(fk.RefColumns[0])} FROM {_dialect.Table(refTable.Schema, refTable.Name)} lf WHERE " +
               $"{_dialect.ContainsIgnoringAccents("lf." + _dialect.Quote(refLabel.Name), p.Add(LikePattern(raw)), IsText(refLabel))})";
    }

    private static (ForeignKeyInfo Key, TableInfo Table, ColumnInfo Label)? LabelTarget(DatabaseSchema schema, TableInfo table, ColumnInfo col)
    {
        // Only a single-column foreign key can be searched or grouped by its label; the first
        // matching key is used.
        var fk = table.ForeignKeys.FirstOrDefault(f => f.IsSingleColumn && string.Equals(f.Columns[0], col.Name, StringComparison.OrdinalIgnoreCase));
        if (fk is null || schema.FindTable(fk.RefSchema, fk.RefTable) is not { } refTable)
        {
            return null;
        }

        // The label must be a selectable text or UUID column, since it is matched with LIKE.
        if (refTable.DisplayColumn is not { } disp || refTable.FindColumn(disp) is not { IsSelectable: true, Type: LogicalType.String or LogicalType.Text or LogicalType.Uuid } refLabel)
        {
            return null;
        }

        // Si la columna referida es la misma descripción, no hay nada que unir.
        return string.Equals(refLabel.Name, fk.RefColumns[0], StringComparison.OrdinalIgnoreCase) ? null : (fk, refTable, refLabel);
    }

    /// <summary>Si un filtro escrito sobre la columna puede buscar también en la descripción de la fila a la que apunta.</summary>
    private static bool CanFilterByLabel(DatabaseSchema schema, TableInfo table, ColumnInfo col) => LabelTarget(schema, table, col) is not null;

    private string BuildOrderBy(TableInfo table, IReadOnlyList<SortSpec> sort)
    {
        var parts = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var spec in sort)
        {
            var column = RequireColumn(table, spec.Column);
            if (!column.IsSortable)
            {
                throw new ValidationException(column.Name, "no se puede ordenar por esta columna");
            }

            // A column repeated in the sort keeps its first direction; later repeats are dropped.
            if (seen.Add(column.Name))
            {
                parts.Add(Base + "." + _dialect.Quote(column.Name) + " " + (spec.Descending ? "DESC" : "ASC"));
            }
        }

        // Desempate total de respaldo: paginar sin un orden total repite o se salta filas entre páginas. Sin clave
        // primaria, la primera columna ordenable.
        IReadOnlyList<string> tieBreak = table.HasPrimaryKey
            ? table.PrimaryKey
            : table.Columns.Where(c => c.IsSortable).Select(c => c.Name).Take(1).ToList();

        // seen.Add as the filter skips tie-break columns the request already sorts by, so a key
        // asked for DESC keeps that direction instead of gaining a second ASC entry.
        foreach (var col in tieBreak.Where(seen.Add))
        {
            parts.Add(Base + "." + _dialect.Quote(col) + " ASC");
        }

        // Some engines accept OFFSET paging only with an ORDER BY. (SELECT NULL) fills the clause
        // when the table has no sortable column, leaving the row order unspecified.
        return parts.Count == 0 ? "(SELECT NULL)" : string.Join(", ", parts);
    }

    /// <summary>
    /// Las condiciones por igualdad de los filtros fijos de la conexión.
    /// </summary>
    private IEnumerable<string> FixedPredicates(TableInfo table, ParamBag p, string prefix) =>
        table.Columns
            .Where(c => c.FixedValue is not null)
            .Select(c => prefix + _dialect.Quote(c.Name) + " = " + _dialect.ParameterFor(c, p.Add(c.FixedValue)))
            .ToList();

    /// <summary>
    /// Condición AND de todas las columnas de la clave primaria. Los filtros fijos de la conexión se aplican siempre
    /// también: si la fila no está en el mundo, no se encuentra.
    /// </summary>
    private string KeyPredicate(TableInfo table, IReadOnlyDictionary<string, object?> key, ParamBag p, string prefix)
    {
        RequireKey(table);
        // The fixed filters come first, so a row outside the connection's scope is never matched
        // by key alone.
        var parts = new List<string>(FixedPredicates(table, p, prefix));
        foreach (var keyColumn in table.PrimaryKey)
        {
            // Key names match without regard to case; entries in key that aren't key columns are
            // ignored.
            var value = key.FirstOrDefault(kv => string.Equals(kv.Key, keyColumn, StringComparison.OrdinalIgnoreCase));
            // A missing or null key part is refused rather than compared, so every read, lock,
            // update or delete names one whole key.
            if (value.Key is null || value.Value is null)
            {
                throw new ValidationException(keyColumn, "falta el valor de la clave");
            }

            var column = table.FindColumn(keyColumn)!;
            parts.Add(prefix + _dialect.Quote(keyColumn) + " = " + _dialect.ParameterFor(column, p.Add(value.Value)));
        }

        return string.Join(" AND ", parts);
    }

    private static ColumnInfo RequireColumn(TableInfo table, string name) =>
        table.FindColumn(name) ?? throw new ValidationException(name, "la columna no existe");

    private static void RequireKey(TableInfo table)
    {
        if (!table.HasPrimaryKey)
        {
            throw new OperationNotAllowedException(table.FullName + " no tiene clave primaria; solo se puede listar.");
        }
    }

    private static void RequireEditable(TableInfo table)
    {
        if (!table.IsEditable)
        {
            throw new OperationNotAllowedException(
                table.Kind == TableKind.View
                    ? table.FullName + " es una vista; solo se puede listar."
                    : table.FullName + " no tiene clave primaria; solo se puede listar.");
        }
    }

    private static bool IsText(ColumnInfo c) => c.Type is LogicalType.String or LogicalType.Text && !c.TextCast;

    /// <summary>Acumula parámetros con nombres únicos (p0, p1...).</summary>
    private sealed class ParamBag(string prefix)
    {
        private readonly Dictionary<string, object?> _values = [];

        public string Add(object? value)
        {
            // Names come from the current count and nothing is ever removed, so each Add yields a
            // new name: p0, p1, p2 in call order.
            var name = $"p{_values.Count}";
            _values[name] = value;
            return prefix + name;
        }

        /// <summary>
        /// Returns a copy, so parameters added after a snapshot (cursor, offset, limit) never reach
        /// a query built from an earlier snapshot.
        /// </summary>
        public IReadOnlyDictionary<string, object?> Snapshot() => new Dictionary<string, object?>(_values);
    }
}

/*
 * Pins the exact SQL text and parameter sets that QueryBuilder emits for PostgreSQL, MySQL and SQL
 * Server. Builder picks the ISqlDialect, and every test runs the same TableInfo through listing,
 * insert, update, delete, row locking and parent lookup. Values always travel as @pN parameters
 * numbered in the order the builder adds them. The assertions compare whole strings, so any change
 * in spacing, quoting or the t0 alias breaks them. Refused writes surface as a ValidationException
 * keyed by column, or as an OperationNotAllowedException for views.
 */
using Mantenedores.Core.Errors;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;
using Mantenedores.Providers.MySql;
using Mantenedores.Providers.Postgres;
using Mantenedores.Providers.SqlServer;

namespace Mantenedores.Tests.Core;

public class QueryBuilderTests
{
    /// <summary>ventas.productos: clave de identidad, un varchar y un numérico.</summary>
    internal static readonly TableInfo Productos = new()
    {
        Schema = "ventas",
        Name = "productos",
        PrimaryKey = ["id"],
        Columns =
        [
            new() { Name = "id", NativeType = "int", Type = LogicalType.Integer, IsPrimaryKey = true, IsIdentity = true, HasDefault = true },
            new() { Name = "codigo", NativeType = "varchar", Type = LogicalType.String, MaxLength = 20 },
            new() { Name = "precio", NativeType = "numeric", Type = LogicalType.Decimal, Precision = 12, Scale = 2, IsNullable = true },
        ],
    };

    /// <summary>
    /// The schema holds just this table; the Hash value plays no part in these assertions.
    /// </summary>
    private static readonly DatabaseSchema Schema = new() { Tables = [Productos], Hash = "h" };

    /// <summary>
    /// Any engine name other than postgres or mysql falls through to SQL Server; the cast gives the
    /// switch arms a common type.
    /// </summary>
    private static QueryBuilder Builder(string engine) => new(engine switch
    {
        "postgres" => new PostgresDialect(),
        "mysql" => new MySqlDialect(),
        _ => (ISqlDialect)new SqlServerDialect(),
    });

    /// <summary>
    /// Builds a row or an expected parameter set from name/value pairs; a repeated name would make
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, object?> Row(params (string, object?)[] values) =>
        values.ToDictionary(v => v.Item1, v => v.Item2);

    [Theory]
    [InlineData("postgres", """SELECT t0."id", t0."codigo", t0."precio" FROM "ventas"."productos" t0 WHERE t0."codigo" ILIKE @p0 ESCAPE '!' AND (t0."codigo" ILIKE @p1 ESCAPE '!') ORDER BY t0."precio" DESC, t0."id" ASC LIMIT @p3 OFFSET @p2""")]
    [InlineData("mysql", """SELECT t0.`id`, t0.`codigo`, t0.`precio` FROM `ventas`.`productos` t0 WHERE t0.`codigo` LIKE @p0 ESCAPE '!' AND (t0.`codigo` LIKE @p1 ESCAPE '!') ORDER BY t0.`precio` DESC, t0.`id` ASC LIMIT @p3 OFFSET @p2""")]
    [InlineData("sqlserver", """SELECT t0.[id], t0.[codigo], t0.[precio] FROM [ventas].[productos] t0 WHERE t0.[codigo] LIKE @p0 ESCAPE '!' AND (t0.[codigo] LIKE @p1 ESCAPE '!') ORDER BY t0.[precio] DESC, t0.[id] ASC OFFSET @p2 ROWS FETCH NEXT @p3 ROWS ONLY""")]
    public void BuildList_FiltersSearchesSortsAndPages(string engine, string expected)
    {
        var request = new ListRequest
        {
            Page = 3,
            PageSize = 10,
            Sort = [new SortSpec("precio", Descending: true)],
            Filters = new Dictionary<string, string> { ["codigo"] = "ab" },
            Search = "x%",
        };

        var (list, count) = Builder(engine).BuildList(Schema, Productos, request);

        // La búsqueda cubre sólo la columna de texto; el comodín buscado va escapado y todo va en parámetros.
        Assert.Equal(expected, list.Sql);
        Assert.Equal(Row(("p0", "%ab%"), ("p1", "%x!%%"), ("p2", 20L), ("p3", 10L)), list.Parameters);
        // El total cuenta lo mismo que el listado, sin orden ni paginación.
        var fromWhere = list.Sql[list.Sql.IndexOf(" FROM ", StringComparison.Ordinal)..list.Sql.IndexOf(" ORDER BY", StringComparison.Ordinal)];
        // Slicing from FROM up to ORDER BY extracts the shared FROM and WHERE text. The count must
        // carry only the two filter parameters, because the paging values are not used there.
        Assert.Equal("SELECT COUNT(*)" + fromWhere, count.Sql);
        Assert.Equal(["p0", "p1"], count.Parameters.Keys);
    }

    /// <summary>
    /// On SQL Server, hierarchyid and spatial columns are wrapped in ToString() and STAsText() so
    /// they are read as text, while an int column passes through unchanged.
    /// </summary>
    [Theory]
    [InlineData("hierarchyid", "t0.[c].ToString()")]
    [InlineData("geography", "t0.[c].STAsText()")]
    [InlineData("int", "t0.[c]")]
    public void SqlServer_SelectsHierarchyidAndSpatialColumnsAsText(string nativeType, string expected)
    {
        // El tipo lógico es el que le da el lector de esquema de SQL Server.
        var column = new ColumnInfo { Name = "c", NativeType = nativeType, Type = SqlServerTypeMapper.Map(nativeType, null).LogicalType };

        Assert.Equal(expected, new SqlServerDialect().SelectExpression(column, "t0.[c]"));
    }

    [Theory]
    [InlineData("postgres", "INSERT INTO \"ventas\".\"productos\" (\"codigo\", \"precio\") VALUES (@p0, @p1) RETURNING \"id\"")]
    [InlineData("mysql", """INSERT INTO `ventas`.`productos` (`codigo`, `precio`) VALUES (@p0, @p1); SELECT LAST_INSERT_ID() AS `id`""")]
    [InlineData("sqlserver", """DECLARE @__keys TABLE ([id] int); INSERT INTO [ventas].[productos] ([codigo], [precio]) OUTPUT INSERTED.[id] INTO @__keys VALUES (@p0, @p1); SELECT * FROM @__keys;""")]
    public void BuildInsert_SkipsIdentityAndReadsBackTheGeneratedKey(string engine, string expected)
    {
        var insert = Builder(engine).BuildInsert(Productos, Row(("id", 99), ("codigo", "A-1"), ("precio", 9.5m)));

        Assert.Equal(expected, insert.Query.Sql);
        Assert.Equal(Row(("p0", "A-1"), ("p1", 9.5m)), insert.Query.Parameters);
        // La clave la devuelve la propia sentencia, no quien llama.
        Assert.Null(insert.ProvidedKeys);
    }

    [Theory]
    [InlineData("postgres", """UPDATE "ventas"."productos" SET "codigo" = @p0, "precio" = @p1 WHERE "id" = @p2""")]
    [InlineData("mysql", """UPDATE `ventas`.`productos` SET `codigo` = @p0, `precio` = @p1 WHERE `id` = @p2""")]
    [InlineData("sqlserver", """UPDATE [ventas].[productos] SET [codigo] = @p0, [precio] = @p1 WHERE [id] = @p2""")]
    public void BuildUpdate_SetsValuesButNeverTheKey(string engine, string expected)
    {
        var update = Builder(engine).BuildUpdate(Productos, Row(("id", 7)), Row(("id", 8), ("codigo", "B"), ("precio", null)));

        Assert.Equal(expected, update.Sql);
        Assert.Equal(Row(("p0", "B"), ("p1", null), ("p2", 7)), update.Parameters);
    }

    [Theory]
    [InlineData("postgres", """DELETE FROM "ventas"."productos" WHERE "id" = @p0""", """SELECT 1 FROM "ventas"."productos" t0 WHERE t0."id" = @p0 FOR UPDATE""")]
    [InlineData("mysql", """DELETE FROM `ventas`.`productos` WHERE `id` = @p0""", """SELECT 1 FROM `ventas`.`productos` t0 WHERE t0.`id` = @p0 FOR UPDATE""")]
    [InlineData("sqlserver", """DELETE FROM [ventas].[productos] WHERE [id] = @p0""", """SELECT 1 FROM [ventas].[productos] t0 WITH (UPDLOCK, ROWLOCK, HOLDLOCK) WHERE t0.[id] = @p0""")]
    public void BuildDeleteAndLockRow_MatchTheRowByKey(string engine, string expectedDelete, string expectedLock)
    {
        var builder = Builder(engine);

        var delete = builder.BuildDelete(Productos, Row(("id", 7)));
        var lockRow = builder.BuildLockRow(Productos, Row(("id", 7)));

        Assert.Equal(expectedDelete, delete.Sql);
        Assert.Equal(expectedLock, lockRow.Sql);
        Assert.Equal(Row(("p0", 7)), delete.Parameters);
        Assert.Equal(Row(("p0", 7)), lockRow.Parameters);
    }

    [Fact]
    public void BuildParentOf_KeepsToTheFixedFiltersOfTheConnection()
    {
        // Un árbol por padre_id dentro del mundo de la conexión: la empresa fija es la 7.
        var nodos = new TableInfo
        {
            Schema = "ventas", Name = "nodos", PrimaryKey = ["id"],
            Columns =
            [
                new() { Name = "id", NativeType = "int", Type = LogicalType.Integer, IsPrimaryKey = true },
                new() { Name = "padre_id", NativeType = "int", Type = LogicalType.Integer, IsNullable = true },
                new() { Name = "empresa", NativeType = "int", Type = LogicalType.Integer, FixedValue = 7 },
            ],
            SelfReference = new() { Name = "fk_padre", Schema = "ventas", Table = "nodos", Columns = ["padre_id"],
                RefSchema = "ventas", RefTable = "nodos", RefColumns = ["id"] },
        };

        var parent = Builder("postgres").BuildParentOf(nodos, 5);

        Assert.Equal("""SELECT t0."padre_id" FROM "ventas"."nodos" t0 WHERE t0."id" = @p1 AND t0."empresa" = @p0""", parent.Sql);
        Assert.Equal(Row(("p0", 7), ("p1", 5)), parent.Parameters);
    }

    /// <summary>
    /// Each refusal is thrown by the builder itself, so no SQL is produced for these inputs.
    /// </summary>
    [Fact]
    public void Writes_AreRefusedWhenTheyCannotBeBuilt()
    {
        var builder = Builder("postgres");

        // Falta una columna obligatoria.
        var insert = Assert.Throws<ValidationException>(() => builder.BuildInsert(Productos, Row(("precio", 1m))));
        // Only codigo is reported: it is not nullable and has no default, precio was supplied, and
        // id is an identity.
        Assert.Equal(["codigo"], insert.Errors.Keys);
        // Sólo vino la clave: no queda nada que actualizar.
        Assert.Throws<ValidationException>(() => builder.BuildUpdate(Productos, Row(("id", 7)), Row(("id", 8))));
        // Sin el valor de la clave no se borra nada.
        var delete = Assert.Throws<ValidationException>(() => builder.BuildDelete(Productos, Row(("id", null))));
        // A null key value is reported against the key column instead of yielding a delete that
        // matches on NULL.
        Assert.Equal(["id"], delete.Errors.Keys);
        // Una vista sólo se lista.
        Assert.Throws<OperationNotAllowedException>(() => builder.BuildDelete(Productos with { Kind = TableKind.View }, Row(("id", 7))));
    }
}

/*
 * Checks that database errors become a ConstraintViolationException carrying a Kind, a Spanish
 * message and, for unique keys, errors keyed by column. A PostgresException is first classified by
 * PostgresProvider.ClassifyError into a DbErrorInfo. DbErrorTranslator.Translate then resolves the
 * constraint name against the keys of the table. For the ambiguous ForeignKeyOrCheck kind, the
 * constraint name and the operation together decide which case applies.
 */
using Mantenedores.Core.Errors;
using Mantenedores.Core.Schema;
using Mantenedores.Providers.Postgres;
using Npgsql;

namespace Mantenedores.Tests.Core;

public class DbErrorTranslatorTests
{
    /// <summary>
    /// Extends the shared productos table with named constraints so the translator has names to
    /// look up: one unique key on codigo, one outgoing foreign key to familias and one incoming key
    /// from lineas.
    /// </summary>
    private static readonly TableInfo Productos = QueryBuilderTests.Productos with
    {
        PrimaryKeyName = "pk_productos",
        UniqueKeys = [new UniqueKeyInfo("uq_productos_codigo", ["codigo"])],
        ForeignKeys = [Fk("fk_productos_familia", "productos", ["familia_id"], "familias")],
        ReferencedBy = [Fk("fk_lineas_producto", "lineas", ["producto_id"], "productos")],
    };

    /// <summary>
    /// Builds a foreign key in schema ventas whose target column is always id; only the name,
    /// owning table, columns and target table vary.
    /// </summary>
    private static ForeignKeyInfo Fk(string name, string table, IReadOnlyList<string> columns, string refTable) => new()
    {
        Name = name, Schema = "ventas", Table = table, Columns = columns,
        RefSchema = "ventas", RefTable = refTable, RefColumns = ["id"],
    };

    [Fact]
    public void PostgresUniqueViolation_NamesTheColumnOfTheKey()
    {
        // SQLSTATE 23505 is PostgreSQL's unique-violation code; the constraint name is what ties
        // the error to uq_productos_codigo and so to the codigo column.
        var pg = new PostgresException("duplicate key value violates unique constraint", "ERROR", "ERROR", "23505",
            constraintName: "uq_productos_codigo");

        var error = DbErrorTranslator.Translate(new PostgresProvider().ClassifyError(pg), Productos, DbOperation.Insert);

        var violation = Assert.IsType<ConstraintViolationException>(error);
        Assert.Equal(DbErrorKind.Unique, violation.Kind);
        Assert.Equal("Ya existe un registro con ese valor en codigo.", violation.Message);
        // Errors are keyed by column, so a form can place the message beside codigo.
        Assert.Equal(["codigo"], violation.Errors.Keys);
    }

    /// <summary>
    /// The three rows trace how one ForeignKeyOrCheck kind splits. On insert, fk_productos_familia
    /// matches an outgoing key and names its column and target table. ck_precio_positivo matches no
    /// key, so it becomes a check message quoting the raw name. On delete, fk_lineas_producto
    /// matches a key in ReferencedBy and names the referencing table.
    /// </summary>
    [Theory]
    [InlineData(DbOperation.Insert, "fk_productos_familia", DbErrorKind.ForeignKey, "El valor de familia_id no existe en familias.")]
    [InlineData(DbOperation.Insert, "ck_precio_positivo", DbErrorKind.Check, "Un valor no cumple la regla ck_precio_positivo de la base de datos.")]
    [InlineData(DbOperation.Delete, "fk_lineas_producto", DbErrorKind.ForeignKey, "No se puede eliminar: lo usan registros de lineas.")]
    public void ForeignKeyOrCheck_IsResolvedByTheConstraintName(DbOperation operation, string constraint, DbErrorKind kind, string message)
    {
        var error = DbErrorTranslator.Translate(new DbErrorInfo(DbErrorKind.ForeignKeyOrCheck, constraint), Productos, operation);

        var violation = Assert.IsType<ConstraintViolationException>(error);
        Assert.Equal(kind, violation.Kind);
        Assert.Equal(message, violation.Message);
    }
}

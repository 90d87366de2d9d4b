namespace Mantenedores.Core.Errors;

/// <summary>
/// Un error de base de datos ya leído: si fue de integridad, sobre qué constraint, y si fue de
/// permiso o de estructura. Lo arma cada proveedor a su manera — en su
/// <see cref="Providers.IDatabaseProvider.ClassifyError"/> — y de acá en más es uno solo.
/// </summary>
public sealed record DbErrorInfo(DbErrorKind Kind, string? Constraint = null, string? Column = null)
{
    /// <summary>Sin diagnóstico: lo que hay que mostrar sigue siendo la línea de la base.</summary>
    public static readonly DbErrorInfo Unknown = new(DbErrorKind.Unknown);
}

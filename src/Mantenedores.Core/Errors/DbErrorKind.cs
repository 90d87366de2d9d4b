namespace Mantenedores.Core.Errors;

/// <summary>Constraint family of a provider error, independent of the message language.</summary>
public enum DbErrorKind
{
    /// <summary>
    /// Unknown is member zero, so default(DbErrorKind) means unclassified.
    /// </summary>
    Unknown,
    Unique,
    ForeignKey,
    Check,
    NotNull,
    ForeignKeyOrCheck,
    PermissionDenied,
    SchemaMismatch,
}

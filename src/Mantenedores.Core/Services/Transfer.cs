/*
 * Holds two plain enums: an import mode and an override copy status.
 */
namespace Mantenedores.Core.Services;

public enum ImportMode
{
    Insert,
    Upsert
}

public enum OverrideCopyStatus
{
    New,
    Replace,
    MissingTable,
    Invalid,
    Removed
}

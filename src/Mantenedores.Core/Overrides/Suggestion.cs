namespace Mantenedores.Core.Overrides;

/// <summary>
/// Immutable suggestion: a column patch with optional reference metadata.
/// </summary>
public sealed record Suggestion(
    string Id,
    SuggestionKind Kind,
    string Column,
    TableOverride Patch,
    string? RefSchema = null,
    string? RefTable = null,
    string? RefColumn = null,
    string? LocalColumn = null,
    string? Requires = null);

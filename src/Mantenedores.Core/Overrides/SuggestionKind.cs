namespace Mantenedores.Core.Overrides;

/// <summary>What a suggestion proposes.</summary>
public enum SuggestionKind
{
    /// <summary>
    /// Members carry implicit values 0 to 3, so Relation is the default.
    /// </summary>
    Relation,
    LookupFilter,
    Technical,
    Email,
}

namespace Mantenedores.Core.Services;

/// <summary>Orquestrador de operações CRUD sobre uma tabela, com limites de linhas.</summary>
public sealed partial class CrudService
{
    public sealed record FileContent(byte[] Content, string FileName, string ContentType);

    /// <summary>Nó de árvore de lookup.</summary>
    public sealed record TreeNode(object Value, string Label, bool HasChildren);

    /// <summary>Resultado de uma ação: linhas retornadas e se a lista foi truncada.</summary>
    public sealed record ActionResult(IReadOnlyList<IDictionary<string, object?>> Rows, bool Truncated);

    /// <summary>
    /// One imported row; Exists is false unless passed as true, and Key and Values are separate
    /// parameters holding their own dictionaries.
    /// </summary>
    private sealed record ImportRow(int Line, Dictionary<string, object?> Values, Dictionary<string, object?>? Key, bool Exists = false);
}

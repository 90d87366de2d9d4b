namespace Mantenedores.Api.Mcp;

/// <summary>Configuración del servidor MCP (sección <c>Mcp</c>).</summary>
public sealed class McpOptions
{
    public const string Section = "Mcp";

    public bool Enabled { get; set; }
}

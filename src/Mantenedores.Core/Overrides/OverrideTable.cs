namespace Mantenedores.Core.Overrides;

/// <summary>Tabla (esquema y nombre) de un override.</summary>
public sealed record OverrideTable(string Schema, string Table);

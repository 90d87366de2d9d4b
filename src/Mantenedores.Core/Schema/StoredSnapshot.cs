namespace Mantenedores.Core.Schema;

/// <summary>
/// Una fotografía del esquema más quién la guardó y cuándo.
/// </summary>
/// <param name="Snapshot"> La estructura: tablas, columnas, claves, relaciones. </param>
/// <param name="TakenAt"> Cuándo se tomó. </param>
/// <param name="TakenBy"> Quién la guardó. </param>
public sealed record StoredSnapshot(SchemaSnapshot Snapshot, DateTimeOffset TakenAt, string? TakenBy);

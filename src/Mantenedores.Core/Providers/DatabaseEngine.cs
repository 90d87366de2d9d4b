using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mantenedores.Core.Providers;

/// <summary>
/// Identifica un motor de datos. Es un valor abierto (envoltorio de nombre):
/// agregar un motor no obliga a cambiar este tipo.
/// </summary>
[JsonConverter(typeof(DatabaseEngineJsonConverter))]
public readonly partial struct DatabaseEngine : IEquatable<DatabaseEngine>
{
    /// <summary>
    /// Names are compared ignoring case, so "postgres" equals Postgres.
    /// </summary>
    public static readonly DatabaseEngine SqlServer = new("SqlServer");
    public static readonly DatabaseEngine Postgres = new("Postgres");
    public static readonly DatabaseEngine MySql = new("MySql");

    /// <summary>
    /// Null only in default(DatabaseEngine), which never passes through the constructor.
    /// </summary>
    private readonly string _name;

    /// <summary>
    /// Nombre no vacío: empieza con una letra y sigue con letras, dígitos o
    /// guion bajo, hasta 40 caracteres.
    /// </summary>
    public DatabaseEngine(string name)
    {
        if (!IsValidName(name))
            throw new ArgumentException($"Nombre de motor inválido: '{name}'.", nameof(name));
        _name = name;
    }

    /// <summary>
    /// Texto del nombre: en el struct por defecto (sin pasar por el
    /// constructor) vuelve "", nunca null.
    /// </summary>
    public string Name => _name ?? "";

    /// <inheritdoc cref="DatabaseEngine(string)"/>
    public static bool IsValidName([NotNullWhen(true)] string? name)
        => name != null && ValidName().IsMatch(name);

    /// <summary>Parsea un nombre de motor (el texto que usa el protocolo).</summary>
    public static DatabaseEngine Parse(string name) => new(name);

    /// <summary>
    /// Equality and hash code use the same case-insensitive comparison, so the type works as a
    /// dictionary key. Two default values are equal, both named "".
    /// </summary>
    public bool Equals(DatabaseEngine other) => string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object? obj) => obj is DatabaseEngine other && Equals(other);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
    public override string ToString() => Name;

    public static bool operator ==(DatabaseEngine a, DatabaseEngine b) => a.Equals(b);
    public static bool operator !=(DatabaseEngine a, DatabaseEngine b) => !a.Equals(b);

    /// <summary>
    /// One letter plus up to 39 more gives the 40-character limit.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_]{0,39}$")]
    private static partial System.Text.RegularExpressions.Regex ValidName();
}

/// <summary>
/// El motor viaja por el protocolo como su <b>nombre</b> (texto). Compat: un
/// número que cae en el rango conocido se acepta según el orden legado
/// SqlServer=0, Postgres=1, MySql=2.
/// </summary>
public sealed class DatabaseEngineJsonConverter : JsonConverter<DatabaseEngine>
{
    /// <summary>Orden legado: SqlServer=0, Postgres=1, MySql=2.</summary>
    private static readonly DatabaseEngine[] Legacy =
    [
        DatabaseEngine.SqlServer, DatabaseEngine.Postgres, DatabaseEngine.MySql,
    ];

    public override DatabaseEngine Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only 0, 1 and 2 map to legacy engines. Any other number falls through with no name and
        // is rejected as "Motor inválido: ''".
        if (reader.TokenType == JsonTokenType.Number
            && reader.TryGetInt32(out var index)
            && index >= 0 && index < Legacy.Length)
        {
            return Legacy[index];
        }
        // The name is kept as written, but comparisons still ignore case.
        var name = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        return DatabaseEngine.IsValidName(name)
            ? new DatabaseEngine(name!)
            : throw new JsonException($"Motor inválido: '{name}'.");
    }

    /// <summary>
    /// Always written as the name, so a legacy number read in goes back out as text.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer, DatabaseEngine value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.Name);
}

using System.Data.Common;

namespace Mantenedores.Core.Providers;

/// <summary>
/// Parámetros del pool de conexiones: cuántas conexiones vivas permite y, sobre todo, cuándo da por muerta una ociosa.
/// </summary>
public sealed class PoolOptions {
    public const string Section = "Database:Pool";
    public int MaxSize { get; set; } = 20;
    public int IdleSeconds { get; set; } = 300;

    /// <summary>No toca el parámetro si ya viene en la cadena (ConnectionStrings manda si comparten clave).</summary>
    public static void SetIfMissing(DbConnectionStringBuilder b, int value, params string[] keys) {
        // A value of zero or less leaves the driver default. Any alias already in the string wins.
        if (value <= 0 || keys.Any(b.ContainsKey)) return;
        // Writes under the first key only. An empty keys array throws here.
        b[keys[0]] = value;
    }
}

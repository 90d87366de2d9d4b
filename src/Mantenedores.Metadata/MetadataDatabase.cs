using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace Mantenedores.Metadata;

/// <summary>
/// Una base de datos de metadatos por el proveedor que se configure.
/// <list type="bullet">
///   <item>SQLite sin cadena de conexión usa <c>mantenedores.db</c> en el directorio de datos.</item>
///   <item>Postgres y SQL Server exigen una cadena de conexión y toman un bloqueo de sesión
///         mientras migran, para que varias aplicaciones no ejecuten el mismo script.</item>
/// </list>
/// </summary>
public sealed class MetadataDatabase
{
    public MetadataProvider Provider { get; }
    public string ConnectionString { get; }

    /// <summary>
    /// Postgres and SQL Server throw here without a connection string. SQLite falls back to
    /// mantenedores.db under dataDirectory.
    /// </summary>
    public MetadataDatabase(MetadataOptions options, string dataDirectory)
    {
        Provider = options.Provider;
        ConnectionString = Provider switch
        {
            MetadataProvider.Sqlite when options.ConnectionString.Length == 0 =>
                new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataDirectory, "mantenedores.db") }.ToString(),
            MetadataProvider.Postgres or MetadataProvider.SqlServer when options.ConnectionString.Length == 0 =>
                throw new InvalidOperationException($"Metadata:Provider={options.Provider}: configure Metadata:ConnectionString (variable de entorno Metadata__ConnectionString)."),
            _ => options.ConnectionString
        };

        // SQLite creates the database file but not its folder, so the folder of the resolved data
        // source is created first.
        if (Provider == MetadataProvider.Sqlite)
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(new SqliteConnectionStringBuilder(ConnectionString).DataSource))!);
    }

    /// <summary>
    /// Returns a new, unopened connection that the caller owns and disposes.
    /// </summary>
    public DbConnection CreateConnection() => Provider switch
    {
        MetadataProvider.Sqlite => new SqliteConnection(ConnectionString),
        MetadataProvider.Postgres => new NpgsqlConnection(ConnectionString),
        MetadataProvider.SqlServer => new SqlConnection(ConnectionString),
        _ => throw new NotSupportedException($"Metadata:Provider={Provider} no usa base de datos.")
    };

    /// <summary>
    /// Returns an open connection that the caller must dispose.
    /// </summary>
    public async Task<DbConnection> OpenAsync(CancellationToken ct)
    {
        var conn = CreateConnection();
        await conn.OpenAsync(ct);
        return conn;
    }

    /// <summary>
    /// Sentencia para tomar el bloqueo de migraciones (sesión, servidor compartido).
    /// null en SQLite.
    /// </summary>
    internal string? AcquireMigrationLockSql => Provider switch
    {
        // Identificador propio para este bloqueo.
        MetadataProvider.Postgres => "SELECT pg_advisory_lock(7246001)",
        MetadataProvider.SqlServer => "DECLARE @r int; EXEC @r = sp_getapplock @Resource = 'mantenedores-migraciones', "
                                      + "@LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 120000; IF @r < 0 THROW 50001, 'No se obtuvo el bloqueo de migraciones', 1;",
        _ => null
    };

    /// <summary>
    /// Must name the same key (7246001) or resource as the acquire statement and run on the same
    /// connection, because both locks belong to the session.
    /// </summary>
    internal string? ReleaseMigrationLockSql => Provider switch
    {
        MetadataProvider.Postgres => "SELECT pg_advisory_unlock(7246001)",
        MetadataProvider.SqlServer => "EXEC sp_releaseapplock @Resource = 'mantenedores-migraciones', @LockOwner = 'Session'",
        _ => null
    };

    /// <summary>
    /// The folder is the enum member name, e.g. Migrations/SqlServer/. Renaming a member leaves its
    /// scripts unmatched.
    /// </summary>
    internal string MigrationsFolder => Provider.ToString();

    /// <summary>Tabla de migraciones: compatible con los tres motores. Clave de 100 porque
    /// en SQL Server una varchar(max) no admite PRIMARY KEY.</summary>
    internal string CreateMigrationTableSql => Provider switch
    {
        MetadataProvider.SqlServer => "IF OBJECT_ID(N'mnt_migration', N'U') IS NULL CREATE TABLE mnt_migration (id nvarchar(100) NOT NULL PRIMARY KEY, applied_at datetimeoffset NOT NULL)",
        MetadataProvider.Postgres => "CREATE TABLE IF NOT EXISTS mnt_migration (id varchar(100) NOT NULL PRIMARY KEY, applied_at timestamptz NOT NULL)",
        _ => "CREATE TABLE IF NOT EXISTS mnt_migration (id VARCHAR(100) NOT NULL PRIMARY KEY, applied_at VARCHAR(40) NOT NULL)"
    };
}

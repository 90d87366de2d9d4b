namespace Mantenedores.Core.Licensing;

/// <summary>Plan-gated features.</summary>
public enum Feature
{
    /// <summary>Saved data profiles (prefiltered faces of tables, report delivery).</summary>
    Profiles,
    /// <summary>Data formats beyond CSV/xlsx/json — parquet, avro, orc.</summary>
    AllFormats,
    /// <summary>Database + CSV sources in row imports; upsert reconciliation.</summary>
    ImportUpsert,
    /// <summary>Row-change notifications (email, webhooks).</summary>
    Notifications,
    /// <summary>Operational actions (saved, parameterised, pre-authorised commands).</summary>
    Actions,
    /// <summary>Cross-database COPY SETTINGS view.</summary>
    CopySettings,
    /// <summary>AI assist advisor.</summary>
    Ai,
    /// <summary>OpenID Connect single sign-on.</summary>
    Sso,
    /// <summary>Embed apps — embeddable table windows.</summary>
    Embed,
    /// <summary>Managed-infrastructure fleet view.</summary>
    Infrastructure,
}

/// <summary>Host-provided persistence for named service settings.</summary>
public interface IServiceSettings
{
    /// <summary>
    /// The result is nullable, so callers must handle a name with no stored value.
    /// </summary>
    Task<string?> GetAsync(string name, CancellationToken ct);

    /// <summary>
    /// The value is nullable, so a setting can be stored as null. Names are the only key; nothing
    /// here scopes them per connection.
    /// </summary>
    Task SetAsync(string name, string? value, CancellationToken ct);
}

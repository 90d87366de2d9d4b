using System.Collections.Generic;

namespace Mantenedores.Core.Schema;

/// <summary>
/// Record equality compares every instance field, including the private _order, so a record with
/// Order set explicitly differs from one that only falls back to the same Ordinal.
/// </summary>
public sealed record ColumnInfo
{
    public required string Name { get; init; }

    /// <summary>
    /// Raw type name as reported by the provider, e.g. "numeric(12,2)",
    /// "nvarchar", "uuid", "geometry". Used by the frontend to choose a
    /// specialized input (date picker, UUID field, etc.) and for certain
    /// backend decisions.
    /// </summary>
    public required string NativeType { get; init; }

    /// <summary>
    /// Database/user-defined type schema when the provider exposes it
    /// separately from <see cref="NativeType"/>. Used to distinguish PostGIS
    /// <c>public.geometry</c>/<c>public.geography</c> from user-defined types
    /// with the same unqualified name living in another namespace.
    /// </summary>
    public string? NativeTypeSchema { get; init; }

    public LogicalType Type { get; init; }

    public int Ordinal { get; init; }

    // ---------- database-intrinsic flags (from catalog) ----------

    public bool IsNullable { get; init; }
    /// <summary>
    /// A primary key overrides Hidden in IsSelectable, IsFile, IsReadOnly and BlocksInsert.
    /// </summary>
    public bool IsPrimaryKey { get; init; }
    /// <summary>
    /// Identity, computed and rowversion columns are always read-only and never block an insert.
    /// </summary>
    public bool IsIdentity { get; init; }
    public bool IsComputed { get; init; }
    public bool IsRowVersion { get; init; }
    /// <summary>
    /// A default lets the column be left out of inserts, both for IsRequiredOnInsert and for
    /// BlocksInsert.
    /// </summary>
    public bool HasDefault { get; init; }

    /// <summary>
    /// True if the date/time column preserves timezone semantics
    /// (PostgreSQL timestamptz, SQL Server datetimeoffset, MySQL 8 TIMESTAMP
    /// which coerces to UTC storage, etc.).
    /// </summary>
    public bool HasTimeZone { get; init; }

    public int? MaxLength { get; init; }
    public int? Precision { get; init; }
    public int? Scale { get; init; }

    /// <summary>
    /// For <see cref="LogicalType.Enum"/>: unqualified allowed labels. Qualified
    /// <c>schema.value</c> tokens are also accepted by the write validator
    /// when they exactly match an allowed qualified label.
    /// </summary>
    public IReadOnlyList<string>? EnumValues { get; init; }

    /// <summary>
    /// True if a numeric column cannot be losslessly represented as JSON
    /// double (e.g. Int64, Decimal with precision &gt; 17). The frontend should
    /// receive these as strings to avoid precision loss.
    /// </summary>
    public bool IsLargeNumber { get; init; }

    // ---------- presentation hints ----------

    public bool Sortable { get; init; } = true;
    /// <summary>
    /// Setting this to false does not stop filtering on String or Text columns; IsFilterable
    /// still allows those.
    /// </summary>
    public bool Filterable { get; init; } = true;

    /// <summary>
    /// Default label, inferred from Name when not explicitly provided.
    /// Always present after schema extraction.
    /// </summary>
    public string? Label { get; init; }

    public string? HelpText { get; init; }

    /// <summary>
    /// Localized labels keyed by culture name/tag (e.g. "en", "es", "pt-BR").
    /// The optional metadata transform applies the active culture to Label.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Labels { get; init; }

    /// <summary>
    /// Localized help texts keyed by culture name/tag.
    /// The optional metadata transform applies the active culture to HelpText.
    /// </summary>
    public IReadOnlyDictionary<string, string>? HelpTexts { get; init; }

    /// <summary>
    /// Hiding a non-key column removes it from selection and file endpoints, makes it read-only,
    /// and can make BlocksInsert true. A hidden primary key keeps all of these.
    /// </summary>
    public bool Hidden { get; init; }

    /// <summary>
    /// IsSelectable does not consult this. Whether a column can be listed depends only on its type
    /// and Hidden.
    /// </summary>
    public bool ShowInGrid { get; init; } = true;

    /// <summary>
    /// Falls back to Ordinal only while no explicit value was given. For example, with Ordinal 4
    /// and nothing set, Order is 4. An explicit Order of 0 stays 0.
    /// </summary>
    public int Order
    {
        get => _order ?? Ordinal;
        init => _order = value;
    }

    /// <summary>
    /// Nullable so that an explicit 0 can be told apart from "not set". A with-expression that
    /// changes Ordinal moves Order too, unless Order was set explicitly.
    /// </summary>
    private readonly int? _order;

    /// <summary>
    /// Column has been made read-only because the session fixes its value (FixedValue).
    /// Even if the DB column is writable, the OpenAPI surface excludes it from
    /// create/update payloads and the frontend receives a read-only widget hint.
    /// </summary>
    public bool ForcedReadOnly { get; init; }

    /// <summary>
    /// A constant value injected by advanced endpoint/custom generation (e.g.
    /// from the row filters of an embed token). Neither client
    /// payloads nor the DB default can override it.
    /// </summary>
    public object? FixedValue { get; init; }

    /// <summary>
    /// A nullable column has been forced mandatory by a metadata transformation.
    /// The OpenAPI contract requires it.
    /// </summary>
    public bool ForcedRequired { get; init; }

    // ---------- frontend widget hints (native PaaS metadata transform) ----------

    /// <summary>
    /// Web component/input hint consumed by the CRUD frontend transform.
    /// Text, number, currency, boolean, dateTime, enumerated, foreignKeyPicker, extendedEnumerated,
    /// password, file, textarea, richText, hidden, auditUser. May be null
    /// when the column type defines an unambiguous default (e.g. boolean).
    /// </summary>
    public string? Widget { get; init; }

    /// <summary>
    /// Regex pattern for client-side validation when the type doesn't carry
    /// the constraint on its own (e.g. UUID format).
    /// </summary>
    public string? Pattern { get; init; }

    /// <summary>
    /// Numeric min/max. Populated from CHECK constraints when parseable;
    /// otherwise null.
    /// </summary>
    public decimal? Min { get; init; }
    public decimal? Max { get; init; }

    /// <summary>
    /// For <see cref="LogicalType.Enum"/> columns, the allowed word labels
    /// (CHECK constraint values like 'male','female'). Qualified
    /// <c>schema.value</c> tokens are accepted for non-public enum schemas
    /// when both schema and value match an allowed label.
    /// </summary>
    public IReadOnlyList<string>? Options { get; init; }

    /// <summary>
    /// Logical type of the elements of an array column; null when the column
    /// is not an array or its element type is not known.
    /// </summary>
    public LogicalType? ElementType { get; init; }

    /// <summary>
    /// Native type name of the elements of an array column, when known.
    /// </summary>
    public string? ElementNativeType { get; init; }

    /// <summary>
    /// Schema of the type named by <see cref="ElementNativeType"/>, when the
    /// provider exposes it.
    /// </summary>
    public string? ElementNativeTypeSchema { get; init; }

    // ---------- computed/derived helpers ----------

    /// <summary>
    /// Column can appear in the "relevantProperties" / grid list.
    /// Excludes binary columns (those need the file endpoints), hidden
    /// non-PK columns, and Unsupported columns (which have no usable CLR
    /// representation).
    /// </summary>
    public bool IsSelectable =>
        Type is not (LogicalType.Binary or LogicalType.Unsupported)
        && (!Hidden || IsPrimaryKey);

    /// <summary>
    /// Column's generated select/filter expression needs an explicit text cast
    /// (currently only Postgres ltree, which has no stable implicit cast to
    /// varchar).
    /// </summary>
    public bool TextCast { get; init; }

    /// <summary>
    /// Declared SRID constraint if the provider exposes one. Used purely
    /// as a frontend hint (e.g. default map projection).
    /// </summary>
    public int? Srid { get; init; }

    /// <summary>
    /// Column is eligible for file upload/download endpoints:
    /// binary (Postgres bytea, SQL Server varbinary/image, MySQL blob family),
    /// not auto-managed rowversion, and accessible through its id endpoint.
    /// </summary>
    public bool IsFile =>
        Type == LogicalType.Binary && !IsRowVersion && (!Hidden || IsPrimaryKey);

    /// <summary>
    /// Column can be used for ORDER BY / sorting in list endpoints.
    /// Composite/opaque types are excluded because the provider cannot order them.
    /// </summary>
    public bool IsSortable =>
        IsSelectable && Sortable && Type is not (LogicalType.Binary or LogicalType.Json or LogicalType.Array);

    /// <summary>
    /// Column can be used in WHERE clauses for filtering/search.
    /// Composite/opaque types need provider-specific operator mapping.
    /// </summary>
    public bool IsFilterable =>
        IsSelectable
        && Type is not (LogicalType.Binary or LogicalType.Json or LogicalType.Array)
        && (Filterable || Type is LogicalType.String or LogicalType.Text);

    /// <summary>
    /// A hidden primary key stays writable so it can still be supplied, while any other hidden
    /// column is read-only. ReadOnlyText and Unsupported types are read-only whatever the catalog
    /// flags say.
    /// </summary>
    public bool IsReadOnly =>
        IsIdentity || IsComputed || IsRowVersion || ForcedReadOnly
        || Type is LogicalType.ReadOnlyText or LogicalType.Unsupported
        || (Hidden && !IsPrimaryKey);

    /// <summary>
    /// Because this excludes read-only columns, a NOT NULL column with no default that is hidden or
    /// forced read-only is never reported as required. BlocksInsert covers that case instead.
    /// </summary>
    public bool IsRequiredOnInsert =>
        !IsNullable && !HasDefault && !IsReadOnly;

    /// <summary>
    /// True when the column cannot be omitted from an insert payload because
    /// the database or metadata contract requires an explicit value. Hidden
    /// non-identity columns are also blocking because multiple CRUD creates
    /// cannot rely on a hidden form field to supply the scoped owner value.
    /// </summary>
    public bool BlocksInsert =>
        !IsNullable && !HasDefault && !IsIdentity
        && !IsComputed && !IsRowVersion
        && FixedValue == null
        && (ForcedReadOnly || (Hidden && !IsPrimaryKey));
}

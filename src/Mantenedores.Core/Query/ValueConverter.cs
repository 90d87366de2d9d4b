using System.Text.Json;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Transfer;

namespace Mantenedores.Core.Query;

/// <summary>
/// Convierte el valor que llega del cliente al objeto que entiende el driver.
/// Toda la validación de entrada vive aquí para que sea la misma en todos los
/// motores.
/// </summary>
public static partial class ValueConverter
{
    /// <summary>
    /// Accepts an optional sign, digits and an optional fraction after a dot, with no exponent or
    /// thousands separators. A matching value is passed on as trimmed text, so it is never
    /// converted to decimal.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[+-]?\d+(\.\d+)?$")]
    private static partial System.Text.RegularExpressions.Regex LargeNumber();

    /// <summary>
    /// Convierte el valor con <see cref="FromJson"/> y aplica las reglas
    /// configuradas de la columna: obligatorio, opciones, patrón y rango.
    /// </summary>
    public static object? ForWrite(ColumnInfo column, JsonElement value)
    {
        // The rules below apply only to a string in a String or Text column, or to a number. A
        // null never reaches them, since CheckNull has already decided it. Large numbers stay
        // strings in a Decimal column, so they skip the range check.
        var converted = FromJson(column, value);
        if (converted is string text && column.Type is LogicalType.String or LogicalType.Text)
        {
            // Only spaces count as empty here, so "   " is rejected as required. It still takes
            // part in the options and pattern checks below.
            if (column.ForcedRequired && text.Trim().Length == 0)
                throw Invalid(column, "es obligatorio");
            // An empty string skips the options and pattern checks. Only ForcedRequired can reject
            // it.
            if (text.Length > 0)
            {
                if (column.Options is { Count: > 0 } options && !options.Contains(text))
                    throw Invalid(column, "valor permitido: " + string.Join(", ", options));
                if (column.Pattern is { } pattern && !Matches(text, pattern))
                    throw Invalid(column, "no tiene el formato esperado");
            }
        }
        else if (converted is byte or short or int or long or decimal or double
                 && (column.Min != null || column.Max != null))
        {
            // Min and Max are compared as decimal for every numeric type. A double from a float
            // column is widened back to decimal for this.
            var number = Convert.ToDecimal(converted, System.Globalization.CultureInfo.InvariantCulture);
            if (column.Min is { } min && number < min)
                throw Invalid(column, "mínimo " + min.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (column.Max is { } max && number > max)
                throw Invalid(column, "máximo " + max.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return converted;
    }

    /// <summary>
    /// A match that times out counts as a mismatch. The user then sees "no tiene el formato
    /// esperado" instead of an exception.
    /// </summary>
    private static bool Matches(string value, string pattern)
    {
        try
        {
            return Overrides.OverrideApplier.MatchesPattern(value, pattern);
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            return false;
        }
    }

    public static object? FromJson(ColumnInfo column, JsonElement value)
    {
        switch (value.ValueKind)
        {
            // A missing value (Undefined) is handled the same as an explicit null.
            case JsonValueKind.Null or JsonValueKind.Undefined:
                return CheckNull(column);

            case JsonValueKind.String:
                return FromString(column, value.GetString());

            // Numbers and booleans go through FromString as their raw JSON text, so 5 and "5"
            // convert the same way. The raw text keeps every digit for large-number columns. Json
            // columns are excluded here so they fall to the default branch and keep the raw value.
            case JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
                when column.Type != LogicalType.Json:
            {
                var text = value.ValueKind == JsonValueKind.True ? "true"
                    : value.ValueKind == JsonValueKind.False ? "false"
                    : value.GetRawText();
                return FromString(column, text);
            }

            // An array is accepted only on Array columns. On any other non-Json column it ends in
            // "formato no soportado".
            case JsonValueKind.Array when column.Type == LogicalType.Array:
                return FromArray(column, value);

            default:
                // Array, objeto o un escalar sobre una columna JSON: se envía
                // crudo y el motor valida el formato.
                if (column.Type == LogicalType.Json)
                    return value.GetRawText();
                throw Invalid(column, "formato no soportado");
        }
    }

    /// <summary>
    /// Convierte el texto del formulario al tipo de la columna.
    /// </summary>
    public static object? FromString(ColumnInfo column, string? raw)
    {
        // Null text follows the same null rules as a JSON null.
        if (raw == null)
            return CheckNull(column);
        // Un texto vacío es el NULL explícito, salvo en columnas de texto.
        if (raw.Length == 0 && column.Type is not (LogicalType.String or LogicalType.Text))
            return CheckNull(column);

        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // Arms are tried in order. For Decimal, the large-number arms come first, so those columns
        // never reach decimal.TryParse. Integer text with a decimal point, like "1.0", is
        // rejected. Decimal accepts exponents, so "1e3" becomes 1000, but no thousands separator,
        // so "1,5" is refused instead of read as 15. Booleans are trimmed and lower-cased first.
        // Date drops any time part. With a time zone, text without an offset is read as UTC, and
        // an offset of -03:00 adds three hours.
        return column.Type switch
        {
            LogicalType.String or LogicalType.Text => column.MaxLength is int max && raw.Length > max
                ? throw Invalid(column, $"máximo {max} caracteres")
                : raw,

            LogicalType.Integer when long.TryParse(raw, System.Globalization.NumberStyles.Integer, culture, out var number)
                => NarrowInteger(column, number),

            LogicalType.Integer => throw Invalid(column, "debe ser un número entero"),

            LogicalType.Decimal when column.IsLargeNumber && LargeNumber().IsMatch(raw.Trim())
                => raw.Trim(),

            LogicalType.Decimal when column.IsLargeNumber => throw Invalid(column, "debe ser un número (use punto como separador decimal)"),

            LogicalType.Decimal when decimal.TryParse(raw, (System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands) | System.Globalization.NumberStyles.AllowExponent, culture, out var number)
                => IsFloat(column) ? (double)number : number,

            LogicalType.Decimal => throw Invalid(column, "debe ser un número"),

            LogicalType.Boolean => raw.Trim().ToLowerInvariant() switch
            {
                "true" or "si" or "sí" or "1" => true,
                "no" or "false" or "0" => false,
                _ => throw Invalid(column, "debe ser verdadero o falso"),
            },

            LogicalType.Date when DateTime.TryParse(raw, culture, System.Globalization.DateTimeStyles.None, out var date)
                => date.Date,

            LogicalType.Date => throw Invalid(column, "fecha inválida (use AAAA-MM-DD)"),

            LogicalType.DateTime when column.HasTimeZone
                => DateTimeOffset.TryParse(raw, culture, System.Globalization.DateTimeStyles.AssumeUniversal, out var offset)
                    ? offset.ToUniversalTime()
                    : throw Invalid(column, "fecha y hora inválida"),

            // Sin zona horaria se usa tal cual.
            LogicalType.DateTime when DateTime.TryParse(raw, culture, System.Globalization.DateTimeStyles.None, out var date)
                => DateTime.SpecifyKind(date, DateTimeKind.Unspecified),

            LogicalType.DateTime => throw Invalid(column, "fecha y hora inválida"),

            LogicalType.Time when TimeSpan.TryParse(raw, culture, out var time) => time,

            LogicalType.Time => throw Invalid(column, "hora inválida (use HH:MM)"),

            LogicalType.Uuid when Guid.TryParse(raw, out var guid) => guid,

            LogicalType.Uuid => throw Invalid(column, "UUID inválido"),

            LogicalType.Json => ValidateJson(column, raw),

            LogicalType.Binary => ParseFile(column, raw),

            LogicalType.Array => ParseArray(column, raw),

            // Un valor de la lista, si la columna la define.
            LogicalType.Enum => column.EnumValues is { Count: > 0 } values && !values.Contains(raw)
                ? throw Invalid(column, "valor permitido: " + string.Join(", ", values))
                : raw,

            // Texto WKT; solo espacios es el NULL explícito.
            LogicalType.Spatial when raw.Trim() is { Length: 0 } => CheckNull(column),
            LogicalType.Spatial when Wkt().IsMatch(raw.Trim()) => raw.Trim(),
            LogicalType.Spatial => throw Invalid(column, "debe estar en formato WKT, p. ej. POINT (-70.66 -33.45)"),

            _ => throw Invalid(column, "tipo de columna no editable"),
        };
    }

    /// <summary>
    /// Geometría en formato WKT.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(POINT|LINESTRING|POLYGON|MULTIPOINT|MULTILINESTRING|MULTIPOLYGON|GEOMETRYCOLLECTION|CIRCULARSTRING|COMPOUNDCURVE|CURVEPOLYGON)\s*(Z|M|ZM)?\s*(\(.*\)|EMPTY)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline)]
    private static partial System.Text.RegularExpressions.Regex Wkt();

    /// <summary>Valor JSON de una columna array → los literales que el proveedor espera.</summary>
    private static string[] FromArray(ColumnInfo column, JsonElement array)
    {
        // Only the name, native type and logical type carry over to elements. Length, enum values,
        // time zone and large-number settings of the column are not applied per element.
        // IsNullable is true, so a null element is allowed.
        var element = new ColumnInfo
        {
            Name = column.Name, NativeType = column.ElementNativeType ?? "text",
            Type = column.ElementType.GetValueOrDefault(), IsNullable = true,
        };
        var items = new List<string>();
        var index = 0;
        foreach (var json in array.EnumerateArray())
        {
            // The position is 1-based, so the first element is reported as "elemento 1".
            index++;
            try
            {
                var value = json.ValueKind == JsonValueKind.Null ? null : FromJson(element, json);
                // Dates are written as yyyy-MM-dd. Every other value goes through
                // TransferFormats.ToText.
                items.Add(value is DateTime date && element.Type == LogicalType.Date
                    ? date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                    : TransferFormats.ToText(value));
            }
            catch (ValidationException exception)
            {
                // Only the first message of the element error is kept. It is reported under the
                // array column's name, e.g. "elemento 3: debe ser un número entero".
                throw Invalid(column, $"elemento {index}: {exception.Errors.Values.First()}");
            }
        }
        return [.. items];
    }

    /// <summary>
    /// NULL: se rechaza con un mensaje propio solo cuando la columna no acepta
    /// nulos ni tiene valor por defecto; en cualquier otro caso el motor lo
    /// resuelve (NULL o el default configurado).
    /// </summary>
    private static object? CheckNull(ColumnInfo column)
    {
        // Read-only columns also let null through, along with nullable columns and columns with a
        // default.
        if (!column.IsNullable && !column.HasDefault && !column.IsReadOnly)
            throw Invalid(column, "es obligatorio");
        return null;
    }

    /// <summary>
    /// Ajusta el entero al ancho real de la columna nativa; un valor fuera de
    /// rango se rechaza aquí con un mensaje propio en vez de llegar al motor
    /// como error técnico.
    /// </summary>
    private static object NarrowInteger(ColumnInfo column, long value)
    {
        try
        {
            // The native type must match one of these names exactly after lower-casing. Any other
            // name, including one with a size suffix, keeps the long. tinyint maps to byte, so -1
            // and 300 are both out of range.
            return column.NativeType.ToLowerInvariant() switch
            {
                "tinyint" => checked((byte)value),
                "smallint" or "int2" => checked((short)value),
                "int" or "int4" or "integer" => checked((int)value),
                _ => value,
            };
        }
        catch (OverflowException)
        {
            throw Invalid(column, "número fuera de rango");
        }
    }

    /// <summary>
    /// Tipos nativos de coma flotante: el valor se entrega como double.
    /// </summary>
    private static bool IsFloat(ColumnInfo column) =>
        column.NativeType.ToLowerInvariant() is "float" or "real" or "float4" or "float8" or "double precision" or "double";

    /// <summary>
    /// El JSON viaja como texto; se comprueba que sea válido antes de ir al
    /// motor.
    /// </summary>
    private static string ValidateJson(ColumnInfo column, string raw)
    {
        try
        {
            // The document is only parsed to prove it is valid. The original text is returned
            // unchanged, formatting included.
            using var _ = JsonDocument.Parse(raw);
            return raw;
        }
        catch (JsonException)
        {
            throw Invalid(column, "JSON inválido");
        }
    }

    /// <summary>
    /// Valor (data-URL o base64 crudo) → bytes.
    /// </summary>
    private static object ParseFile(ColumnInfo column, string raw)
    {
        // For a data-URL, everything after the first comma is decoded and the media type is
        // ignored. Text without the "data:" prefix is decoded whole.
        var comma = raw.StartsWith("data:", StringComparison.Ordinal) ? raw.IndexOf(',') : -1;
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(comma < 0 ? raw : raw[(comma + 1)..]);
        }
        catch (FormatException)
        {
            throw Invalid(column, "archivo inválido (se esperaba base64)");
        }
        return bytes;
    }

    private static string[] ParseArray(ColumnInfo column, string raw)
    {
        try
        {
            // An Invalid thrown inside here is a ValidationException, not a JsonException. It
            // passes through the catch with its own message.
            using var document = JsonDocument.Parse(raw);
            return document.RootElement.ValueKind != JsonValueKind.Array
                ? throw Invalid(column, "se esperaba una lista de valores")
                : FromArray(column, document.RootElement);
        }
        catch (JsonException)
        {
            throw Invalid(column, "se esperaba una lista de valores, p. ej. [\"a\", \"b\"]");
        }
    }

    /// <summary>
    /// The error is keyed by the column name, so each message lands on its own field.
    /// </summary>
    private static ValidationException Invalid(ColumnInfo column, string message) =>
        new(column.Name, message);
}

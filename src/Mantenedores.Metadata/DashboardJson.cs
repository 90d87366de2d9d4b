using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mantenedores.Metadata;

/// <summary>Serializer options for dashboard widget configuration stored as JSON.</summary>
internal static class DashboardJson
{
    /// <summary>
    /// Web defaults, with nulls left out on write and enums written as names.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };
}

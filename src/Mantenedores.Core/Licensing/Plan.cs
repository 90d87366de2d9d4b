using System.Text.Json.Serialization;

namespace Mantenedores.Core.Licensing;

/// <summary>Commercial tier. Enum order is rank order — never reorder members.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Plan { Free, Pro, Business }

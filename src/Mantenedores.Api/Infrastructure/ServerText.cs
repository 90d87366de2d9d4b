using Mantenedores.Core.Audit;

namespace Mantenedores.Api.Infrastructure;

/// <summary>Textos que arma el servidor (exportaciones, correos) en los idiomas de la app: es, en y ru.</summary>
public static class ServerText
{
    /// <summary>
    /// "es", "en" o "ru" a partir de un valor como Accept-Language ("en-US,en;q=0.9"): el primero
    /// de la lista que sea uno de esos tres. Sin ninguno, "es".
    /// </summary>
    public static string Language(string? value)
    {
        foreach (var part in (value ?? "").Split(','))
        {
            var tag = part.Split(';')[0].Trim();
            var primary = tag.Split('-')[0].ToLowerInvariant();
            if (primary is "es" or "en" or "ru") return primary;
        }
        return "es";
    }

    public static string Pick(string lang, string es, string en, string ru) => lang switch
    {
        "en" => en,
        "ru" => ru,
        _ => es,
    };

    /// <summary>El nombre de la operación en ese idioma.</summary>
    public static string Operation(AuditOperation operation, string lang) => operation switch
    {
        AuditOperation.Create => Pick(lang, "Creación", "Creation", "Создание"),
        AuditOperation.Update => Pick(lang, "Edición", "Update", "Изменение"),
        AuditOperation.Delete => Pick(lang, "Eliminación", "Deletion", "Удаление"),
        AuditOperation.Import => Pick(lang, "Importación", "Import", "Импорт"),
        AuditOperation.Links => Pick(lang, "Vínculos", "Links", "Связи"),
        AuditOperation.Action => Pick(lang, "Acción", "Action", "Действие"),
        _ => operation.ToString(),
    };
}

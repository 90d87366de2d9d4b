namespace Mantenedores.Api.Notifications;

/// <summary>Configuración de los avisos por email (sección <c>Notifications</c>).</summary>
public sealed class NotificationOptions
{
    public const string Section = "Notifications";

    public bool Enabled { get; set; }

    public SmtpSettings Smtp { get; set; } = new();

    /// <summary>Dirección del remitente.</summary>
    public string From { get; set; } = "";

    /// <summary>Prefijo del asunto, p. ej. <c>[Celdo]</c>.</summary>
    public string SubjectPrefix { get; set; } = "[Celdo]";

    /// <summary>Url base del panel; da enlace directo al registro. Vacío = sin enlace.</summary>
    public string AppUrl { get; set; } = "";

    /// <summary>Máximo de filas detalladas por mensaje; más se resumen.</summary>
    public int MaxRowsPerMessage { get; set; } = 20;

    /// <summary>Idioma del asunto y cuerpo: "es" | "en" | "ru".</summary>
    public string Language { get; set; } = "es";
}

public sealed class SmtpSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    public bool EnableSsl { get; set; } = true;
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 30;
}

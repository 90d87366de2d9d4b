/*
 * Sends change notices by email in the background, so the audited write never waits for SMTP.
 * Enqueue drops each notice while Enabled is false and otherwise writes it to a bounded in-memory
 * channel. ExecuteAsync reads that channel one notice at a time, builds the message with Compose
 * and sends it through a new SmtpClient. SMTP, IO and InvalidOperation failures are retried, and
 * any other failure is logged so the queue keeps moving. Compose writes a summary line, the UTC
 * date, a capped list of rows with optional edit links and values, and a subject localized with
 * ServerText.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using Mantenedores.Api.Infrastructure;
using System.Text.Json;
using System.Threading.Channels;
using Mantenedores.Core.Audit;
using Mantenedores.Core.Notifications;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Mantenedores.Api.Notifications;

/// <summary>
/// Envía avisos por SMTP desde una cola en memoria, en segundo plano: la escritura que
/// se auditó no espera al correo. Si la cola se desborda o el servidor no responde, se
/// pierde el aviso (se registra): es un canal informativo, no garantizado.
/// </summary>
public sealed class SmtpChangeNotifier : BackgroundService, IChangeNotifier
{
    private readonly NotificationOptions _options;
    private readonly ILogger<SmtpChangeNotifier> _logger;
    private readonly Func<bool>? _planAllows;
    /// <summary>
    /// Holds up to 1000 pending notices; in DropWrite mode a write to a full channel discards the
    /// new notice instead of blocking the caller.
    /// </summary>
    private readonly Channel<ChangeNotice> _queue = Channel.CreateBounded<ChangeNotice>(
        new BoundedChannelOptions(1000) { FullMode = BoundedChannelFullMode.DropWrite });

    /// <summary>
    /// planAllows is optional; when it is null, Enabled treats the plan check as passed.
    /// </summary>
    public SmtpChangeNotifier(NotificationOptions options, ILogger<SmtpChangeNotifier> logger, Func<bool>? planAllows = null)
    {
        _options = options;
        _logger = logger;
        _planAllows = planAllows;
    }

    /// <summary>
    /// Configurado (sección Notifications + SMTP) y —si hay inventario de planes— con
    /// la funcionalidad "Avisos por email" disponible.
    /// </summary>
    public bool Enabled => _options.Enabled && _options.Smtp.Host.Length > 0 && _options.From.Length > 0
        && (_planAllows?.Invoke() ?? true);

    public void Enqueue(ChangeNotice notice)
    {
        if (!Enabled)
        {
            return;
        }
        if (!_queue.Writer.TryWrite(notice))
        {
            _logger.LogWarning("Cola de avisos llena: no se avisará el cambio en {Table}", notice.Schema + "." + notice.Table);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (ChangeNotice notice in _queue.Reader.ReadAllAsync(stoppingToken))
        {
            // The first catch filter allows two retries, so each notice gets at most three
            // attempts, waiting 5 s and then 10 s between them.
            int attempt = 1;
            while (true)
            {
                try
                {
                    // Compuesto dentro del try: un aviso que no se puede armar (dirección inválida,
                    // valores ilegibles) se registra abajo y no detiene la cola.
                    using MailMessage message = Compose(notice);
                    await SendAsync(message, stoppingToken);
                    break;
                }
                catch (Exception e) when ((e is SmtpException or IOException or InvalidOperationException) && attempt < 3)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5 * attempt), stoppingToken);
                    attempt++;
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _logger.LogError(e, "No se pudo enviar el aviso de {Table} a {Recipients}",
                        notice.Schema + "." + notice.Table, string.Join(", ", notice.Notify.Emails));
                    break;
                }
            }
        }
    }

    private async Task SendAsync(MailMessage message, CancellationToken ct)
    {
        SmtpSettings s = _options.Smtp;
        // A client is created and disposed per message, so no connection is kept between sends.
        using var client = new SmtpClient(s.Host, s.Port)
        {
            EnableSsl = s.EnableSsl,
            Timeout = s.TimeoutSeconds * 1000 // SmtpClient acepta milisegundos
        };
        // Credentials are set only when User is non-empty; otherwise the client sends without
        // them.
        if (s.User.Length > 0)
        {
            client.Credentials = new NetworkCredential(s.User, s.Password);
        }
        await client.SendMailAsync(message, ct);
    }

    /// <summary>Compone el aviso: una línea, filas detalladas acotadas y enlace directo.</summary>
    public MailMessage Compose(ChangeNotice n)
    {
        string lang = ServerText.Language(_options.Language);
        string L(string es, string en, string p) => ServerText.Pick(lang, es, en, p);

        string table = n.TableLabel is { Length: > 0 } label
            ? $"{label} ({n.Schema}.{n.Table})"
            : n.Schema + "." + n.Table;
        // The first entry alone supplies the user, verb, date and subject, so an import of many
        // rows is reported under its first row's author and time.
        AuditEntry first = n.Entries[0];
        string who = first.User ?? L("alguien", "someone", "кто-то");
        int total = n.Entries.Count;
        // The fallback branch covers every operation not listed, including Links.
        string verb = first.Operation switch
        {
            AuditOperation.Create => L("creó un registro en", "created a record in", "создал(а) запись в"),
            AuditOperation.Update => L("editó un registro de", "edited a record of", "изменил(а) запись в"),
            AuditOperation.Import => L($"importó {total} filas en", $"imported {total} rows into", $"импортировал(а) строк: {total} в"),
            AuditOperation.Action => L("ejecutó una acción en", "ran an action on", "выполнил(а) действие в"),
            AuditOperation.Delete => L("eliminó un registro de", "deleted a record of", "удалил(а) запись из"),
            _ => L("cambió los vínculos de un registro de", "changed the links of a record of", "изменил(а) связи записи в")
        };

        var body = new StringBuilder();
        body.AppendLine($"{who} {verb} {table}, {L("conexión", "connection", "подключение")} {n.Connection}.");
        body.AppendLine($"{L("Fecha", "Date", "Дата")}: {first.At.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)} UTC");

        // Math.Max keeps at least one detailed row even when MaxRowsPerMessage is zero or
        // negative.
        foreach (AuditEntry e in n.Entries.Take(Math.Max(1, _options.MaxRowsPerMessage)))
        {
            body.AppendLine();
            if (e.RowKey is { } key)
            {
                // RowKey is a query string, so "Id=5&Name=a%20b" is shown as "Id=5, Name=a b".
                body.AppendLine($"{L("Registro", "Record", "Запись")}: {Uri.UnescapeDataString(key.Replace("&", ", "))}");
            }
            // Links are skipped for deletions and when AppUrl is empty; the raw, still-escaped key
            // becomes the query of the edit URL.
            if (_options.AppUrl.Length > 0 && e.RowKey is { } link && e.Operation != AuditOperation.Delete)
            {
                // A trailing slash on AppUrl is trimmed to avoid "//". Connection, schema and
                // table are escaped separately, so a connection "a b" appears as "a%20b".
                body.AppendLine($"{_options.AppUrl.TrimEnd('/')}/c/{Uri.EscapeDataString(n.Connection)}/t"
                    + $"/{Uri.EscapeDataString(n.Schema)}/{Uri.EscapeDataString(n.Table)}/edit?{link}");
            }
            if (n.Notify.IncludeValues)
            {
                AppendValues(body, e, L("(vacío)", "(empty)", "(пусто)"));
            }
        }
        // With 25 entries and a limit of 20, the body ends with "… and 5 more rows".
        if (total > _options.MaxRowsPerMessage)
        {
            int rest = total - _options.MaxRowsPerMessage;
            body.AppendLine().AppendLine(L($"… y {rest} filas más (ver la auditoría).", $"… and {rest} more rows (see the audit log).", $"… и ещё строк: {rest} (см. журнал аудита)."));
        }

        var message = new MailMessage
        {
            From = new MailAddress(_options.From),
            Subject = $"{_options.SubjectPrefix} {table}: {LowerFirst(ServerText.Operation(first.Operation, lang))} {L("por", "by", "—")} {who}".Trim(),
            Body = body.ToString(),
            BodyEncoding = Encoding.UTF8,
            SubjectEncoding = Encoding.UTF8
        };
        foreach (string to in n.Notify.Emails)
        {
            message.To.Add(to);
        }
        return message;
    }

    private static string LowerFirst(string s) => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];

    /// <summary>Valores crudos (sin enmascarar: el destinatario tiene acceso al panel).</summary>
    private static void AppendValues(StringBuilder body, AuditEntry e, string empty)
    {
        Dictionary<string, string?> oldVals = Parse(e.OldValues, empty);
        Dictionary<string, string?> newVals = Parse(e.NewValues, empty);
        // Union lists each column once: old-value columns first, then columns present only in the
        // new values.
        IEnumerable<string> shown = oldVals.Keys.Union(newVals.Keys);
        foreach (string col in shown)
        {
            // A column missing from one side gives null, which interpolates as nothing, so an
            // added column reads "col:  → x".
            oldVals.TryGetValue(col, out string? from);
            newVals.TryGetValue(col, out string? to);
            body.AppendLine(e.Operation switch
            {
                AuditOperation.Update or AuditOperation.Links => $"  {col}: {from} → {to}",
                AuditOperation.Delete => $"  {col}: {from}",
                _ => $"  {col}: {to}"
            });
        }
    }

    /// <summary>
    /// A null json yields no columns. A JSON null becomes the localized empty label, strings lose
    /// their quotes, and numbers, booleans, arrays and objects keep their raw JSON text.
    /// </summary>
    private static Dictionary<string, string?> Parse(string? json, string empty)
    {
        if (json is null)
        {
            return new Dictionary<string, string?>();
        }
        using JsonDocument doc = JsonDocument.Parse(json);
        return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind switch
        {
            JsonValueKind.Null => empty,
            JsonValueKind.String => p.Value.GetString(),
            _ => p.Value.GetRawText()
        });
    }
}

using System.Text.Json;
using Mantenedores.Core.Audit;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Services;

namespace Mantenedores.Api.Endpoints;

/// <summary>Página del log de auditoría: entradas, total y paginación.</summary>
public sealed record AuditPageResponse(IReadOnlyList<AuditEntryResponse> Entries, long Total, int Page, int PageSize);

/// <summary>
/// Purga del log de auditoría tras la ventana de retención (<see cref="AuditOptions.RetentionDays"/>):
/// llama a <see cref="AuditService.PurgeExpiredAsync"/> al arrancar y cada
/// <see cref="AuditOptions.PurgeIntervalHours"/>. Con retención 0 no corre.
/// </summary>
public sealed class AuditPurgeService(
    AuditService audit,
    AuditOptions options,
    Microsoft.Extensions.Logging.ILogger<AuditPurgeService> logger) : Microsoft.Extensions.Hosting.BackgroundService
{
    protected override async Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
    {
        // A retention of zero or less ends the service at once, so nothing is ever purged.
        if (options.RetentionDays <= 0) return;
        // An interval of zero or less becomes one hour, so the loop never runs back to back
        // without a wait.
        var every = TimeSpan.FromHours(Math.Max(1, options.PurgeIntervalHours));
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The first purge runs at startup, before any delay.
                var removed = await audit.PurgeExpiredAsync(stoppingToken);
                if (removed > 0)
                    logger.LogInformation("Auditoría: {Count} entradas de más de {Days} días borradas",
                        removed, options.RetentionDays);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // No tumbar el host por un fallo puntual: se reintenta en el próximo ciclo.
                logger.LogError(ex, "No se pudo limpiar la auditoría vencida; se reintenta en el próximo ciclo");
            }
            // Cancellation during the wait ends the loop quietly instead of throwing out of
            // ExecuteAsync.
            try { await Task.Delay(every, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}

/// <summary>
/// Re-etiquetado de claves en el listado y el CSV de la consulta de auditoría. Cada
/// clave foránea de una sola columna y cada pareja de muchos a muchos
/// (<see cref="ManyToManyLink"/>) se resuelven mediante <see cref="CrudService.LabelsAsync"/>.
/// Tolerante a fallos: si una tabla o conexión no se puede consultar, o la tabla destino
/// no devuelve una etiqueta, el log muestra la clave cruda.
/// </summary>
public static class AuditLabels
{
    /// <summary>
    /// Etiquetas de las claves del listado: recorre los valores de cada entrada
    /// (<see cref="AuditEntry.OldValues"/> y <see cref="AuditEntry.NewValues"/> son JSON
    /// de columna → valor), y por cada campo cuyo nombre coincida con una clave foránea o
    /// pareja conocida pide a la tabla destino la etiqueta de sus ids, una consulta por
    /// tabla destino. Devuelve dos niveles: entry id → (campo → (id → etiqueta)).
    /// </summary>
    public static async Task<Dictionary<long, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>>> ForAsync(
        IReadOnlyList<AuditEntry> entries, CrudService crud, SchemaService schemas,
        CancellationToken ct)
    {
        // 1) Qué (tabla destino, campo) aparece en cuáles entradas, con sus ids.
        var wanted = new Dictionary<Target, Dictionary<string, JsonElement>>();
        var uses = new List<(long Id, string Field, Target Target, string RawId)>();
        foreach (var group in entries.GroupBy(e => (e.Connection, e.Schema, e.Table)))
        {
            TableInfo table;
            try
            {
                (_, table) = await schemas.GetTableAsync(group.Key.Connection, group.Key.Schema!, group.Key.Table!, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // If the table's schema can't be read, its entries keep their raw keys.
                continue;
            }

            // Mapa campo → destino de etiquetado (FK única o pareja N↔M) de esta tabla.
            var byField = new Dictionary<string, Target>(StringComparer.OrdinalIgnoreCase);
            // Only single-column keys qualify, because each field holds one value that is matched
            // against one target column.
            foreach (var fk in table.ForeignKeys.Where(f => f.IsSingleColumn))
                byField.TryAdd(fk.Columns[0],
                    new Target(group.Key.Connection!, fk.RefSchema, fk.RefTable, fk.RefColumns[0]));
            foreach (var link in table.ManyToMany)
                byField.TryAdd(link.Name, new Target(group.Key.Connection!, link.TargetSchema, link.TargetTable, link.TargetColumn));
            if (byField.Count == 0) continue;

            foreach (var e in group)
            foreach (var json in new[] { e.OldValues, e.NewValues })
            {
                if (json is null) continue;
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    if (!byField.TryGetValue(property.Name, out var target)) continue;
                    // An array holds many-to-many ids, and a scalar is treated as a one-element
                    // list. Nulls, booleans and objects are never labelled.
                    var ids = property.Value.ValueKind == JsonValueKind.Array
                        ? property.Value.EnumerateArray().ToList()
                        : [property.Value];
                    foreach (var raw in ids.Where(v => v.ValueKind is JsonValueKind.Number or JsonValueKind.String))
                    {
                        // Ids are keyed by their text, so 5 and "5" collapse to the same key "5".
                        // ValuesText looks labels up with the same form.
                        var rawId = Text(raw);
                        if (!wanted.TryGetValue(target, out var targetIds))
                            wanted[target] = targetIds = new Dictionary<string, JsonElement>();
                        // Clone is required because the document is disposed at the end of each
                        // iteration, while these elements are read later by LabelsAsync. TryAdd
                        // keeps the first element seen for each textual id.
                        targetIds.TryAdd(rawId, raw.Clone());
                        // Repeats are possible here; later writes to the same field and id store
                        // the same label.
                        uses.Add((e.Id, property.Name, target, rawId));
                    }
                }
            }
        }

        // 2) Una consulta de etiquetas por tabla destino.
        var found = new Dictionary<Target, IReadOnlyDictionary<string, string>>();
        foreach (var (target, ids) in wanted)
        {
            try
            {
                found[target] = await crud.LabelsAsync(
                    target.Connection, target.Schema, target.Table, target.Column, ids.Values, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Conexión/tabla momentáneamente caída o fuera de alcance: las claves
                // quedan en su valor crudo.
            }
        }

        // 3) Índice entry → campo → crudo id → etiqueta para leer después sin rehacer.
        var result = new Dictionary<long, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>>();
        foreach (var byEntry in uses.GroupBy(u => u.Id))
        {
            var byField = new Dictionary<string, IReadOnlyDictionary<string, string>>();
            foreach (var fieldUses in byEntry.GroupBy(u => u.Field))
            {
                var labels = new Dictionary<string, string>();
                foreach (var u in fieldUses)
                {
                    // A target whose query failed is missing from found, so its ids stay raw.
                    if (!found.TryGetValue(u.Target, out var f)) continue;
                    if (f.TryGetValue(u.RawId, out var label)) labels[u.RawId] = label;
                }
                // Fields and entries with no label are left out, so callers must handle a missing
                // entry or field.
                if (labels.Count > 0) byField[fieldUses.Key] = labels;
            }
            if (byField.Count > 0) result[byEntry.Key] = byField;
        }
        return result;
    }

    /// <summary>
    /// Renderiza el JSON de las columnas (<see cref="AuditEntry.OldValues"/> /
    /// <see cref="AuditEntry.NewValues"/>): cada valor con etiqueta conocida se muestra
    /// con el formato "etiqueta (id)"; si no la hay, queda el id crudo.
    /// </summary>
    public static string? ValuesText(string? json, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? labels)
    {
        if (json is null) return null;
        using var doc = JsonDocument.Parse(json);
        // JSON that isn't an object is returned unchanged.
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return json;

        string Format(string field, JsonElement v)
        {
            // Null shows as "∅" and never matches a label.
            var id = v.ValueKind == JsonValueKind.Null ? "∅" : Text(v);
            var label = labels?.GetValueOrDefault(field)?.GetValueOrDefault(id);
            return label is null ? id : $"{label} ({id})";
        }

        // {"Cliente":5,"Tags":[1,2]} with label "Norte" for Cliente 5 gives "Cliente: Norte (5);
        // Tags: [1, 2]".
        return string.Join("; ", doc.RootElement.EnumerateObject().Select(p =>
            p.Name + ": " + (p.Value.ValueKind == JsonValueKind.Array
                ? "[" + string.Join(", ", p.Value.EnumerateArray().Select(v => Format(p.Name, v))) + "]"
                : Format(p.Name, p.Value))));
    }

    /// <summary>
    /// Renderiza la clave compuesta de <see cref="AuditEntry.RowKey"/> ("Col=valor&amp;Col2=v2",
    /// codificada como x-www-form-urlencoded) separando las partes por comas.
    /// </summary>
    public static string KeyText(string rowKey)
        => string.Join(", ", rowKey.Split('&').Select(kv => Uri.UnescapeDataString(kv.Replace('+', ' '))));

    /// <summary>
    /// Cabeceras del CSV según el idioma de la petición; español si el idioma no es
    /// inglés ni ruso.
    /// </summary>
    public static IReadOnlyList<string> Headers(string? language) => language switch
    {
        "en" => ["Date (UTC)", "User", "Operation", "Connection", "Schema", "Table", "Record", "Before", "After"],
        "ru" => ["Дата (UTC)", "Пользователь", "Операция", "Подключение", "Схема", "Таблица", "Запись", "До", "После"],
        _ => ["Fecha (UTC)", "Usuario", "Operación", "Conexión", "Esquema", "Tabla", "Registro", "Antes", "Después"],
    };

    /// <summary>
    /// Strings come without quotes; numbers keep their raw JSON text, for example 5.0 stays "5.0".
    /// </summary>
    private static string Text(JsonElement v)
        => v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText();

    /// <summary>
    /// Value equality lets one record serve as the dictionary key for each (connection, schema,
    /// table, column).
    /// </summary>
    private sealed record Target(string Connection, string Schema, string Table, string Column);
}

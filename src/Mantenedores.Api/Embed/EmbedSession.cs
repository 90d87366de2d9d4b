namespace Mantenedores.Api.Embed;

/// <summary>
/// Contrato del token de embed — el panel padre firma un JWT (HS256) con el
/// secreto compartido de la app. Mapea 1:1 al claim <c>m_embed</c>: las
/// restricciones las dicta el app, el panel solo renderiza.
///
/// Seguridad: firma por secreto entrante + <c>iat</c> frente al
/// <c>secret_set_at</c> del app (revocación al rotar) + proveniencia de la
/// conexión (panel de control para pulses de plataforma, origen permitido para
/// los iframes de cliente). Tablas, dashboards y filtros se re-validan en cada
/// request.
/// </summary>
public sealed record EmbedSessionPayload(
    string App,
    long SecretSetAt,
    string Sub,
    string Name,
    int Operations,
    IReadOnlyList<string> Tables,
    IReadOnlyList<string> Dashboards,
    IReadOnlyDictionary<string, string>? Filters = null);

/// <summary>
/// Datos semánticos de las tablas embebidas que la plataforma no puede
/// derivar por sí sola:
///  · <c>FilterColumns</c> — préstamo declarado de un filtro por una columna
///    de OTRA tabla (el atributo <c>relation</c> de <c>m_filter</c>).
///  · <c>Unfiltered</c> — tablas cuyas filas no se filtran por el tenant: son
///    referencias globales (p.ej. <c>plataforma_m_regions</c>, las comunas
///    chilenas), no datos del cliente. En embed se leen siempre como regla
///    institucional. Hace falta declararlas porque <c>tenant_id IS NULL</c> no
///    es discriminador fiable: la fuente de verdad de un catálogo local es el
///    padre institucional que anidan, y nace poblada para sus huérfanos igual
///    que lo estaría en origen.
/// Ambos campos vienen del config del comando (<c>EmbedRowConfig</c>).
/// </summary>
public sealed record EmbedRowConfig(
    IReadOnlyDictionary<string, string> FilterColumns,
    IReadOnlyList<string> Unfiltered);

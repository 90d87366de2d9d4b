namespace Mantenedores.Api.Endpoints;

/// <summary>
/// "Copiar personalización": aplica el override registrado en <c>From</c> sobre la sesión
/// actual (esquema origen) copiándolo con cada nombre origen reemplazado por su destino según
/// <c>SchemaMap</c> ("<c>origen</c>" → "<c>destino</c>"). Vacío = un solo destino (la base
/// actual) y se copia tal cual. ReplaceAll conserva la ausencia de flags (modo total) en lugar de
/// fusionar con el override ya registrado.
///
/// Por defecto el copiado es GRANULAR: solo se copian las partes elegidas: <c>Parts</c> es un
/// subconjunto de las partes soportadas para el modo (fuente: /api/schema/parts). Un modo interno
/// restringe qué partes existen (visible y solo en Display; el input y los catts son de core).
/// Partes (routing): label | roleBindings.
/// Partes (runtime, Crud): tplList | tplDetail | dtApp | icon | displayable.
/// Partes (EF, EF): convention | indexes | sequences.
/// "all" desde otro modo se convierte en las partes de ese modo.
///
/// <c>Apply</c> = false (previsualización): no persiste nada; devuelve el diff que se aplicaría
/// (campos resultantes que difieren del override registrado → override resultante, motivo y número
/// de túneles renombrados incluyendo los renombrados arrastrados por el mapa). true = escribe el
/// override de destino, recalcula huellas, túneles y sella el catálogo.
/// </summary>
/// <param name="Parts">Partes a copiar (durante el modo actual). Por defecto {"label"} (solo renombre clásico).</param>
/// <param name="Tables">"srcSchema.RELACION" incluidas en las partes indexes/sequences. Vacío = todas
/// las personalizadas de esas partes en esta tabla (modo clásico y Display). Ignoradas si la parte no
/// está soportada (p. ej. database-* en Crud). Todas las columnas de cada tabla elegida.</param>
public sealed record OverrideCopyRequest(
    string From, Dictionary<string, string> SchemaMap,
    bool ReplaceAll = false, bool Apply = false,
    List<string>? Parts = null, List<string>? Tables = null);

using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Services;

/// <summary>
/// Un campo destino al que se puede mapear la columna de un Excel: una columna
/// de la tabla, el identificador virtual de un atributo (extended property) o,
/// en importaciones de configuración, el identificador virtual del carrusel.
/// El nombre es el identificador interno que viaja al resolver el mapeo; la
/// etiqueta, el que se muestra en el asistente.
/// </summary>
public sealed record ImportTarget(string Name, string Label, LogicalType Type, bool Required, bool IsKey = false);

/// <summary>
/// Resultado de leer y validar un archivo para importar. Todo ocurre sobre el
/// archivo leído: no se ha tocado la base de datos.
/// </summary>
public sealed record ImportResult(
    IReadOnlyList<string> Headers,
    /// <summary>Mapeo resuelto: campo destino → columna del Excel.</summary>
    IReadOnlyDictionary<string, string> Mapping,
    /// <summary>Campos destino disponibles, con su tipo: para que la interfaz arme el asistente.</summary>
    IReadOnlyList<ImportTarget> Targets,
    int TotalRows,
    /// <summary>Filas válidas: las que quedarán en estado seleccionado.</summary>
    int ValidRows,
    IReadOnlyList<ImportError> Errors,
    /// <summary>Las primeras filas arregladas, para la vista previa.</summary>
    IReadOnlyList<IReadOnlyDictionary<string, string>> Sample,
    /// <summary>Filas insertadas o actualizadas. Cero hasta que se aplique.</summary>
    int Imported,
    /// <summary>Filas nuevas insertadas (claves que no existían). Cero hasta que se aplique.</summary>
    int Created = 0,
    /// <summary>Filas ya existentes actualizadas (su clave ya estaba). Cero hasta que se aplique.</summary>
    int Updated = 0);

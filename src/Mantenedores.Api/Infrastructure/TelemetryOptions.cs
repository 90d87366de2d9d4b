namespace Mantenedores.Api.Infrastructure;

/// <summary>Telemetría OpenTelemetry del API (sección <c>Telemetry</c>). Sin OtlpEndpoint no se registra nada: las
/// trazas y métricas salen por OTLP hacia el backend elegido; el proceso sigue funcionando igual.</summary>
/// <remarks>Por variable de entorno: <c>Telemetry__OtlpEndpoint</c>, <c>__OtlpProtocol</c> (Grpc/HttpProtobuf),
/// <c>__OtlpHeaders</c> (pares clave=valor separados por coma, p.ej. autorización de Grafana Cloud) y
/// <c>__SlowRequestMilliseconds</c>. La identidad del servicio la fija el despliegue: <c>OTEL_SERVICE_NAME</c>,
/// <c>OTEL_SERVICE_VERSION</c> y <c>OTEL_RESOURCE_ATTRIBUTES</c> (p.ej. deployment.environment=...) sobrescriben lo de aquí.</remarks>
public sealed class TelemetryOptions
{
    /// <summary>
    /// Any OtlpProtocol other than "HttpProtobuf" (case-insensitive) is sent as gRPC. A
    /// SlowRequestMilliseconds of zero or less disables the slow request log. An empty OtlpEndpoint
    /// turns off OTLP only; the slow log still works.
    /// </summary>
    public const string Section = "Telemetry";

    /// <summary>URL base OTLP (p.ej. http://localhost:4317 gRPC, o .../4318 cuando el protocolo es HttpProtobuf); los
    /// paths /v1/traces y /v1/metrics se añaden solos en HTTP. Vacío = telemetría desactivada.</summary>
    public string OtlpEndpoint { get; set; } = "";

    /// <summary>"Grpc" o "HttpProtobuf".</summary>
    public string OtlpProtocol { get; set; } = "Grpc";

    /// <summary>Cabeceras OTLP extra para bases hospedados (p.ej. Grafana Cloud): "Authorization=Basic &lt;token&gt;,X-Scope-OrgID=...".</summary>
    public string OtlpHeaders { get; set; } = "";

    /// <summary>Nombre del servicio en las trazas y las métricas (service.name). Sobrescribible con OTEL_SERVICE_NAME.</summary>
    public string ServiceName { get; set; } = "celdo";

    /// <summary>Umbral, en ms, a partir del cual una solicitud queda registrada como lenta (Warning con método, ruta y usuario). 0 lo desactiva.</summary>
    public int SlowRequestMilliseconds { get; set; } = 2000;
}

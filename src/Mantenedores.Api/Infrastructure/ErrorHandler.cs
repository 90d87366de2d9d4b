using System.Diagnostics;
using Mantenedores.Core.Errors;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;

namespace Mantenedores.Api.Infrastructure;

/// <summary>
/// Errores unificados: cada excepción se registra con su id de correlación (el mismo traceId que
/// viaja en la respuesta) y se responde como ProblemDetails con el código que le corresponde.
/// </summary>
public sealed class ErrorHandler(IProblemDetailsService problems, ILogger<ErrorHandler> log) : IExceptionHandler
{
    public async ValueTask<bool> TryHandleAsync(HttpContext http, Exception exception, CancellationToken ct)
    {
        var correlation = Activity.Current?.Id ?? http.TraceIdentifier;
        var status = exception switch
        {
            NotFoundException => StatusCodes.Status404NotFound,
            ForbiddenException => StatusCodes.Status403Forbidden,
            OperationNotAllowedException => StatusCodes.Status405MethodNotAllowed,
            ValidationException => StatusCodes.Status422UnprocessableEntity,
            UnsupportedServerException => StatusCodes.Status501NotImplemented,
            ConcurrencyException => StatusCodes.Status409Conflict,
            PlanLimitException => StatusCodes.Status403Forbidden,
            // La base rechazó el cambio por una regla de integridad: el dato choca con lo guardado.
            ConstraintViolationException => StatusCodes.Status409Conflict,
            // Al usuario de la conexión le falta un permiso en la base.
            DbPermissionDeniedException => StatusCodes.Status403Forbidden,
            // La tabla cambió y ya se releyó: reintentar funciona.
            SchemaChangedException => StatusCodes.Status409Conflict,
            // Transitorio: la base está ocupada.
            BusyException => StatusCodes.Status503ServiceUnavailable,
            _ => StatusCodes.Status500InternalServerError,
        };

        if (status == StatusCodes.Status500InternalServerError)
            log.LogError(exception, "Error no controlado en {Method} {Path} (correlación {Correlation})",
                http.Request.Method, http.Request.Path, correlation);
        else
            log.LogWarning("{Status} en {Method} {Path} (correlación {Correlation}): {Message}",
                status, http.Request.Method, http.Request.Path, correlation, exception.Message);

        var problem = new ProblemDetails
        {
            Status = status,
            Detail = status == StatusCodes.Status500InternalServerError
                ? $"Error interno del servidor. Indique al administrador la correlación {correlation}."
                : exception.Message,
        };
        problem.Extensions["traceId"] = correlation;
        switch (exception)
        {
            case ValidationException v: problem.Extensions["errors"] = v.Errors; break;
            case ConstraintViolationException c: problem.Extensions["errors"] = c.Errors; break;
            case ConcurrencyException c: problem.Extensions["current"] = c.Current; break;
        }

        http.Response.StatusCode = status;
        return await problems.TryWriteAsync(new ProblemDetailsContext
        {
            HttpContext = http,
            ProblemDetails = problem,
            Exception = exception,
        });
    }
}

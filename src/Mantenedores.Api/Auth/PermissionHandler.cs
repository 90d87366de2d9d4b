using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace Mantenedores.Api.Auth;

/// <summary>Requisito de un permiso.</summary>
public sealed record PermissionRequirement(string Permission) : IAuthorizationRequirement;

/// <summary>
/// Otorga el requisito si el permiso está entre los del request
/// (HttpAccessContext). Sin usuario autenticado no hace nada.
/// </summary>
public sealed class PermissionHandler(HttpAccessContext access) : AuthorizationHandler<PermissionRequirement>
{
    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
    {
        // For an anonymous user the requirement is neither met nor failed, and the policy's
        // RequireAuthenticatedUser denies the request.
        if (context.User.Identity?.IsAuthenticated != true) return;
        // When Resource is not an HttpContext, there is no per-request cache and no cancellation.
        var ctx = context.Resource as HttpContext;
        if (await access.HasAsync(context.User, ctx, requirement.Permission, ctx?.RequestAborted ?? default))
            context.Succeed(requirement);
    }
}

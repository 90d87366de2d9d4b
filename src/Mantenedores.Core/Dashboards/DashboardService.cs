using Mantenedores.Core.Errors;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Query;
using Mantenedores.Core.Security;
using Mantenedores.Core.Services;
using System.Security.Cryptography;
using System.Text;

namespace Mantenedores.Core.Dashboards;

/// <summary>
/// Casos de uso de dashboards: controla qué puede ver y hacer cada usuario, aplica los
/// límites del plan (la cuota de dashboards y de tarjetas) y delega en <see cref="IDashboardStore"/>
/// el guardado.
/// </summary>
public sealed class DashboardService(IDashboardStore store, SchemaService schemas, CrudService crud, IPlanScope plan)
{
    private IDashboardStore store = store;
    private SchemaService schemas = schemas;
    private CrudService crud = crud;
    private IPlanScope plan = plan;

    /// <summary>
    /// Largo máximo del <b>nombre</b> de un dashboard y del <b>título</b> de una tarjeta.
    /// </summary>
    public const int MaxNameLength = 100;

    /// <summary>Los dashboards que el usuario puede ver y los límites de su plan.</summary>
    public async Task<DashboardList> ListAsync(CancellationToken ct)
    {
        var access = await schemas.AccessAsync(ct);
        var limits = await LimitsAsync(ct);
        var all = await store.ListAsync(ct);
        var unlocked = Unlocked(all, limits);
        // Without View the list is empty, but the total count and plan limits are still returned.
        var views = access.Dashboards.HasFlag(DataOperation.View)
            ? all.Where(d => CanSee(access, d)).Select(d => View(access, d, unlocked)).ToList()
            : [];
        return new DashboardList(
            views, access.Dashboards.HasFlag(DataOperation.Create), all.Count, limits.Dashboards, limits.Widgets);
    }

    /// <summary>Un dashboard, accesible solo si el usuario puede verlo y el plan no lo bloquea.</summary>
    public async Task<DashboardView> GetAsync(string id, CancellationToken ct)
    {
        var (_, _, view) = await LoadAsync(id, ct);
        // Visibility is checked first inside LoadAsync, so a locked dashboard the user cannot see
        // is reported as not found.
        if (view.Locked) throw Locked(await LimitsAsync(ct));
        return view;
    }

    /// <summary>
    /// Crea un dashboard. Antes de tocar el store comprueba el permiso de crear, que el
    /// plan deje uno más y que cada tarjeta sea válida.
    /// </summary>
    public async Task<DashboardView> CreateAsync(DashboardInput input, CancellationToken ct)
    {
        var access = await schemas.AccessAsync(ct);
        if (!access.Dashboards.HasFlag(DataOperation.Create))
            throw new ForbiddenException("No tiene permiso para crear dashboards.");

        var limits = await LimitsAsync(ct);
        var dashboardQuota = limits.Dashboards;
        var existing = await store.ListAsync(ct);
        // This counts every stored dashboard, not only the user's own. The message wording is
        // chosen by whether the cap is 1.
        if (dashboardQuota is { } max && existing.Count >= max)
            throw new PlanLimitException(max == 1
                ? $"El plan Gratis permite {max} dashboard. Pase a Pro para tener hasta {5}."
                : $"El plan Pro permite {max} dashboards. Pase a Empresa para tenerlos sin tope.");

        var now = DateTimeOffset.UtcNow;
        // A session without a username fails while building the dashboard, before anything is
        // saved.
        var dashboard = new Dashboard
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = Name(input.Name),
            Description = Description(input.Description),
            Owner = access.Username
                ?? throw new OperationNotAllowedException("La sesión no tiene un nombre de usuario."),
            Widgets = await WidgetsAsync(input.Widgets, limits, ct),
            Shares = Shares(input.Shares),
            CreatedAt = now,
            UpdatedAt = now,
            UpdatedBy = access.Username
        };
        await store.SaveAsync(dashboard, ct);
        return View(access, dashboard);
    }

    /// <summary>Cambia un dashboard. Solo quien lo puede editar.</summary>
    public async Task<DashboardView> UpdateAsync(string id, DashboardInput input, CancellationToken ct)
    {
        var (access, dashboard, view) = await LoadAsync(id, ct);
        // Antes de validar: una tarjeta inválida no es excusa para esconder el Locked.
        if (view.Locked) throw Locked(await LimitsAsync(ct));
        if (!view.CanEdit)
            throw new ForbiddenException(
                $"No tiene permiso para editar el dashboard '{dashboard.Name}'.");

        var limits = await LimitsAsync(ct);
        // A null share list keeps the current shares and an empty one clears them. Users who edit
        // only through a profile cannot change shares.
        dashboard = dashboard with
        {
            Name = Name(input.Name),
            Description = Description(input.Description),
            Widgets = await WidgetsAsync(input.Widgets, limits, ct),
            Shares = view.CanShare && input.Shares != null
                ? Shares(input.Shares)
                : dashboard.Shares,
            UpdatedAt = DateTimeOffset.UtcNow,
            UpdatedBy = access.Username
        };
        await store.SaveAsync(dashboard, ct);
        return View(access, dashboard);
    }

    /// <summary>Borra un dashboard. Solo quien lo puede borrar.</summary>
    public async Task DeleteAsync(string id, CancellationToken ct)
    {
        var (_, dashboard, view) = await LoadAsync(id, ct);
        if (!view.CanDelete)
            throw new ForbiddenException(
                $"No tiene permiso para borrar el dashboard '{dashboard.Name}'.");

        // There is no lock check here: a locked dashboard can still be deleted, which lowers the
        // count the quota uses.
        await store.DeleteAsync(id, ct);
    }

    /// <summary>
    /// Pone o quita la <b>publicación</b> de un dashboard. Publicarlo genera un token con
    /// el que se lee sin sesión. Solo lo hace el dueño o un administrador.
    /// </summary>
    /// <param name="ownerRoles">
    /// Los roles del <b>dueño</b>, que quedan en el enlace. Si publica otro, el enlace
    /// conserva los roles del enlace anterior.
    /// </param>
    public async Task<DashboardView> SetPublicAsync(
        string id, bool enable, IReadOnlyList<string> ownerRoles, CancellationToken ct)
    {
        var (access, dashboard, view) = await LoadAsync(id, ct);
        if (!view.CanShare) throw new ForbiddenException(
            $"Solo el dueño o un administrador publica el dashboard '{dashboard.Name}'.");
        // Unpublishing is still allowed while the dashboard is locked; only publishing is refused.
        if (view.Locked && enable) throw Locked(await LimitsAsync(ct));

        // 32 random bytes give 44 Base64 characters with one '=' of padding. Trimming it and
        // swapping '+' and '/' leaves 43 URL-safe characters. An administrator publishing a
        // dashboard that had no link gets an empty role list.
        var link = enable
            ? new DashboardPublicLink(
                Token: Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
                CreatedAt: DateTimeOffset.UtcNow,
                CreatedBy: access.Username ?? "",
                // El portal del dueño, no el de quien aprieta.
                Roles: string.Equals(access.Username, dashboard.Owner, StringComparison.OrdinalIgnoreCase)
                    ? ownerRoles
                    : dashboard.Public?.Roles ?? [])  // el link no sale del usuario, sale de quien publicó
            : null;
        // Turning publication off drops the token, so publishing again issues a new one and old
        // links stop resolving.
        var updated = dashboard with { Public = link, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = access.Username };
        await store.SaveAsync(updated, ct);
        return View(access, updated);
    }

    /// <summary>
    /// El dashboard al que <b>resuelve un token público</b>, o <c>null</c>. Es <b>anónimo</b>:
    /// el token es la credencial. Un dashboard bloqueado por el plan no se resuelve.
    /// </summary>
    public async Task<Dashboard?> FindPublicAsync(string token, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(token)) return null;
        // Comparación de tiempo constante: el token es la credencial.
        var all = await store.ListAsync(ct);
        // FixedTimeEquals returns false for inputs of different length, so only a token with
        // exactly the same bytes matches.
        var dashboard = all.FirstOrDefault(d =>
            d.Public is { } pub && CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(pub.Token), Encoding.UTF8.GetBytes(token)));
        if (dashboard == null) return null;

        var unlocked = Unlocked(all, await LimitsAsync(ct));
        // A locked dashboard answers like an unknown token. Its link is kept and resolves again
        // once the plan allows it.
        return unlocked is { } unlockedIds && !unlockedIds.Contains(dashboard.Id) ? null : dashboard;
    }

    /// <summary>
    /// Los datos de una tarjeta de un dashboard <b>publicado</b>. Anónimo, como
    /// <see cref="FindPublicAsync"/>: la credencial es el token de la página.
    /// </summary>
    public Task<AggregateResult> PublicWidgetDataAsync(
        Dashboard dashboard, string widgetId, string? from, string? to, CancellationToken ct)
    {
        // There is no lock or permission check here: it only finds the card in the dashboard it
        // receives.
        var widget = dashboard.Widgets.FirstOrDefault(w => w.Id == widgetId)
            ?? throw new NotFoundException($"La tarjeta '{widgetId}' no existe en el dashboard.");
        return DataAsync(widget, from, to, ct);
    }

    /// <summary>Los datos de una tarjeta, ya ejecutados: la consulta corre en las fuentes de la tarjeta.</summary>
    public async Task<AggregateResult> WidgetDataAsync(
        string id, string widgetId, string? from, string? to, CancellationToken ct)
    {
        var (_, _, view) = await LoadAsync(id, ct);
        if (view.Locked) throw Locked(await LimitsAsync(ct));
        var widget = view.Dashboard.Widgets.FirstOrDefault(w => w.Id == widgetId)
            ?? throw new NotFoundException($"La tarjeta '{widgetId}' no existe en el dashboard.");
        return await DataAsync(widget, from, to, ct);
    }

    /// <summary>
    /// Los datos de una tarjeta <b>sin guardar</b>, para ver el resultado antes de guardarla.
    /// Exige poder crear o editar dashboards.
    /// </summary>
    public async Task<AggregateResult> PreviewAsync(
        DashboardWidget widget, string? from, string? to, CancellationToken ct)
    {
        var access = await schemas.AccessAsync(ct);
        // Either Create or Update is enough.
        if ((access.Dashboards & (DataOperation.Create | DataOperation.Update)) == 0)
            throw new ForbiddenException("No tiene permiso para crear ni editar dashboards.");
        Validate(widget);
        return await DataAsync(widget, from, to, ct);
    }

    /// <summary>
    /// La consulta de una tarjeta, por <see cref="CrudService"/>. Si la tarjeta tiene una
    /// columna de fecha, la consulta <b>copiada</b> lleva el rango pedido; la guardada no cambia.
    /// </summary>
    private Task<AggregateResult> DataAsync(DashboardWidget widget, string? from, string? to, CancellationToken ct)
    {
        // Without a date column, the requested range is ignored.
        var request = widget.Query.DateColumn is not null
            ? widget.Query with { From = from, To = to }
            : widget.Query;
        return crud.AggregateAsync(widget.Connection, widget.Schema, widget.Table, request, ct);
    }

    /// <summary>
    /// La resolución compartida por todo lo que toca un dashboard. Sin permiso de ver, o
    /// si el usuario no puede verlo, no existe.
    /// </summary>
    private async Task<(UserAccess Access, Dashboard Dashboard, DashboardView View)> LoadAsync(string id, CancellationToken ct)
    {
        var access = await schemas.AccessAsync(ct);
        var dashboard = await store.GetAsync(id, ct);
        // Missing, hidden and no-permission cases all give the same not-found error, so whether
        // the id exists is not revealed.
        if (dashboard is null || !access.Dashboards.HasFlag(DataOperation.View) || !CanSee(access, dashboard))
            throw new NotFoundException($"El dashboard '{id}' no existe.");
        var all = await store.ListAsync(ct);
        return (access, dashboard, View(access, dashboard, Unlocked(all, await LimitsAsync(ct))));
    }

    /// <summary>Los límites del plan actual.</summary>
    private async Task<PlanLimits> LimitsAsync(CancellationToken ct) =>
        PlanLimits.For((await plan.CurrentAsync(ct)).Plan);

    /// <summary>
    /// Los dashboards que <b>sí</b> siguen disponibles, o <c>null</c> si hay cupo para
    /// todos. Quedan los primeros por fecha de creación, con el <i>id</i> como empate.
    /// </summary>
    private static HashSet<string>? Unlocked(IReadOnlyList<Dashboard> all, PlanLimits limits)
    {
        // When the plan has no dashboard cap, or the store holds no more dashboards than the cap,
        // nothing is locked and null is returned. The count covers every stored dashboard, not
        // only the ones the user can see.
        if (limits.Dashboards is not { } max || all.Count <= max) return null;
        // The oldest dashboards stay usable, and the ordinal id breaks ties between equal creation
        // times. Example: with a cap of 1 and three dashboards, only the oldest stays usable and
        // the other two show as locked.
        return all.OrderBy(d => d.CreatedAt).ThenBy(d => d.Id, StringComparer.Ordinal).Take(max).Select(d => d.Id).ToHashSet();
    }

    /// <summary>Si el usuario es el dueño del dashboard, sin distinguir mayúsculas.</summary>
    private static bool IsOwner(UserAccess a, Dashboard d) =>
        a.Username is { } username && string.Equals(username, d.Owner, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lo que el usuario puede <b>consultar</b>: con un embed, solo sus dashboards; y entre
    /// esos, los de un administrador, los propios y los compartidos con uno de sus perfiles.
    /// </summary>
    private static bool CanSee(UserAccess a, Dashboard d) =>
        (a.Embed is null || a.Embed.Dashboards.Contains(d.Id)) &&
        (a.IsAdmin || IsOwner(a, d) || d.Shares.Any(s => a.ProfileIds.Contains(s.Profile)));

    /// <summary>
    /// Lo que el usuario puede <b>hacer</b> con un dashboard. Editar y borrar son del dueño,
    /// de un administrador o de un perfil con acceso de <b>edición</b>; compartir y ver el
    /// enlace público, solo del dueño o un administrador.
    /// </summary>
    private static DashboardView View(UserAccess a, Dashboard d, HashSet<string>? unlocked = null)
    {
        var owner = IsOwner(a, d) || a.IsAdmin;
        var shared = d.Shares.Any(s => s.CanEdit && a.ProfileIds.Contains(s.Profile));
        // Non-owners get a copy without the link, but the last argument reads the original, so
        // they still learn that it is published. Editing and deleting need both the role flag and
        // ownership or an edit share, so an owner without Update cannot edit.
        return new DashboardView(
            !owner ? d with { Public = null } : d,  // el link lo ve y lo corta solo el dueño
            a.Dashboards.HasFlag(DataOperation.Update) && (owner || shared),
            a.Dashboards.HasFlag(DataOperation.Delete) && (owner || shared),
            owner,
            unlocked is not null && !unlocked.Contains(d.Id),
            d.Public != null);
    }

    /// <summary>El error de plan para un dashboard bloqueado.</summary>
    private static PlanLimitException Locked(PlanLimits limits) => new(
        limits.Plan == Plan.Free
            ? $"El plan Gratis permite {limits.Dashboards} dashboard: este quedó guardado y vuelve al pasar a Pro."
            : $"El plan Pro permite {limits.Dashboards} dashboards: este quedó guardado y vuelve al pasar a Empresa.");

    /// <summary>Un nombre recortado y no vacío.</summary>
    private static string Name(string? name)
    {
        var text = (name ?? "").Trim();
        // The trimmed name must have 1 to 100 characters.
        if (text.Length > MaxNameLength || text.Length == 0)
            throw new ValidationException("name", $"es obligatorio (máx. {MaxNameLength})");
        return text;
    }

    /// <summary>Una descripción recortada; vacía queda en <c>null</c>.</summary>
    private static string? Description(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The limit applies after trimming, and whitespace-only text was already turned into null.
        if (text.Trim().Length > 500)
            throw new ValidationException("description", $"máx. 500 caracteres");
        return text.Trim();
    }

    /// <summary>
    /// Los perfiles a los que compartir el dashboard, sin repetir los perfiles (sin
    /// importar las mayúsculas) y sin perfiles en blanco.
    /// </summary>
    private static IReadOnlyList<DashboardShare> Shares(IReadOnlyList<DashboardShare>? shares) =>
        (shares ?? []).Where(s => !string.IsNullOrWhiteSpace(s.Profile))
            .GroupBy(s => s.Profile.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new DashboardShare(g.Key, g.Any(s => s.CanEdit)))   // lo más alto que pida cualquiera de los repetidos
            .ToList();

    /// <summary>
    /// Las tarjetas, normalizadas y validadas: el id (el recibido, o uno nuevo), el
    /// título recortado y la consulta comprobada contra su tabla, con el tope de filas.
    /// </summary>
    private async Task<IReadOnlyList<DashboardWidget>> WidgetsAsync(IReadOnlyList<DashboardWidget> widgets, PlanLimits limits, CancellationToken ct)
    {
        var input = widgets ?? [];
        // The count is checked before any card is validated, and a null list counts as empty.
        if (input.Count > limits.Widgets)
            throw new PlanLimitException($"Su plan permite {limits.Widgets} tarjetas por dashboard.");

        var validated = new List<DashboardWidget>();
        for (var i = 0; i < input.Count; i++)
        {
            var w = input[i];
            // Validation errors from this card are rethrown with keys prefixed by its position.
            // Example: a groupBy error on the third card becomes "widgets[2].groupBy". Other
            // exception types pass through unchanged.
            try
            {
                Validate(w);
                var (context, table)      // la consulta se arma sobre el dialecto de SU conexión
                    = await schemas.GetTableAsync(w.Connection, w.Schema, w.Table, ct);
                // The built query is discarded. Building it only serves to raise validation errors
                // against this card's table and dialect.
                _ = new QueryBuilder(context.Provider.Dialect)
                    .BuildAggregate(context.LabelSchema, table, w.Query);
            }
            catch (ValidationException ex)
            {
                // El campo lleva la posición de la tarjeta en la lista.
                throw new ValidationException(
                    ex.Errors.ToDictionary(kv => $"widgets[{i}].{kv.Key}", kv => kv.Value));
            }
            // A new id is the first 12 hex characters of a GUID. Received ids are trimmed, so " a"
            // and "a" count as duplicates below. Example: a limit of 0 is stored as 1, and 10000
            // as 500.
            validated.Add(w with
            {
                Id = string.IsNullOrWhiteSpace(w.Id) ? Guid.NewGuid().ToString("N")[..12] : w.Id.Trim(),
                Title = (w.Title ?? "").Trim(),
                // El rango lo pone el dashboard al consultar: no se guarda en la tarjeta.
                Query = w.Query with
                {
                    From = null, To = null, Limit = Math.Clamp(w.Query.Limit, 1, AggregateRequest.MaxLimit)
                }
            });
        }
        if (validated.Select(w => w.Id).Distinct().Count() != validated.Count)
            throw new ValidationException("widgets", "hay tarjetas con el mismo id");
        return validated;
    }

    /// <summary>Comprueba el título y que las agrupaciones de la consulta casen con el tipo de tarjeta.</summary>
    private static void Validate(DashboardWidget w)
    {
        // Length is checked on the untrimmed title, so surrounding spaces count toward the 100.
        if ((w.Title ?? "").Length > MaxNameLength)
            throw new ValidationException("title", $"máx. {MaxNameLength} caracteres");

        var groups = w.Query.GroupBy.Count;
        // Number takes no grouping, Pivot and Matrix take two, and every other type takes exactly
        // one.
        var grouped = w.Type switch
        {
            WidgetType.Number => groups == 0,
            WidgetType.Pivot or WidgetType.Matrix => groups == 2,
            _ => groups == 1
        };
        // A map passes only with a single grouping whose format is "point".
        if (grouped && w.Type == WidgetType.Map && w.Query.GroupBy.Any(g => g.Format != "point"))
            throw new ValidationException("groupBy", "el mapa necesita la latitud y la longitud");
        if (!grouped)
            throw new ValidationException("groupBy",
                w.Type switch { WidgetType.Number => "un número no se agrupa",
                    WidgetType.Pivot => "la tabla dinámica necesita dos agrupaciones",
                    WidgetType.Map => "el mapa necesita la latitud y la longitud",
                    _ => "esta tarjeta necesita una agrupación" });
    }
}

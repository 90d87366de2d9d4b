using System.Data.Common;
using Mantenedores.Core;

namespace Mantenedores.Api.Embed;

// ─── embed apps: view + input ─────────────────────────────────────────────────────────────────────

/// <summary>An embed app on the wire — never carries the secret itself, only when it was set (<see cref="SecretSetAt"/>).</summary>
/// <param name="Id">The opaque, server-generated app identifier — a `UUIDv7` string.</param>
/// <param name="Name">The human-chosen, unique display name.</param>
/// <param name="Origins">The allowed hosts the embedding page must be served from (may be empty; empty `[]` is not a wildcard).</param>
/// <param name="ProfileId">The single `_profile` this app is confined to — a side's profile for a view, the owner's for a group.</param>
/// <param name="Enabled">Token minting is gated on this; independent of <paramref name="Locked"/>.</param>
/// <param name="Locked">True when some surviving frozen view references this registry entry — frozen artifacts can't be force-pruned away.</param>
/// <param name="SecretSetAt">When the secret was last (re)generated — not the secret.</param>
/// <param name="CreatedBy">The admin's resolved `name` at creation (the owner); persisted, independent of live `admin` metadata — the last-admin invariant doesn't apply to embed apps.</param>
public sealed record EmbedAppView(
    string Id, string Name, IReadOnlyList<string> Origins, string ProfileId,
    bool Enabled, bool Locked, DateTimeOffset SecretSetAt, string CreatedBy, DateTimeOffset CreatedAt,
    IReadOnlyDictionary<string, string> FilterColumns, IReadOnlyList<string> Unfiltered);

/// <summary>An embed app create/update body.</summary>
/// <param name="Name">The display name.</param>
/// <param name="Origins">The allowed hosts.</param>
/// <param name="ProfileId">The confining profile.</param>
/// <param name="Enabled">The minting gate — absent on Create (defaults `true`).</param>
/// <param name="FilterColumns">The table-affinity map — each `_ds_` datasource table this app serves, named after its owning table's `X-Scope-Table`, mapped to the `_ds_` column that stores that scope. Absent on either kind of write defaults to `{}` — a `member`-kind app by design, not undeclared: a member-kind list's membership axis doubles as its grant-equivalent scope. A datasource table missing from it (and absent — not `null` — from <paramref name="Unfiltered"/>) is archived, exactly as a profile's missing table archives that table's anchored grant.</param>
/// <param name="Unfiltered">The deliberate vacuous-filter escape — the table names this app may serve without filtering. Absent on either kind of write defaults to `[]`. Disjoint from <paramref name="FilterColumns"/> (keys): a name in both is a 400; a scope key not declared in either is the undeclared-scope-key archive.</param>
public sealed record EmbedAppInput(
    string Name, IReadOnlyList<string> Origins, string ProfileId, bool? Enabled,
    IReadOnlyDictionary<string, string>? FilterColumns = null,
    IReadOnlyList<string>? Unfiltered = null);

// ─── embed apps: list-view output ──────────────────────

/// <summary>The composed embed-apps panel — every visible app.</summary>
/// <param name="Items">The visible apps.</param>
/// <param name="Limit">The fleet-wide app cap from <c>appsettings</c> `Embed`; <c>null</c> = no cap.</param>
/// <param name="CanCreate">True only with at least one un-discontinued profile still floating (no table of its own bound to an app) and headroom under <paramref name="Limit"/>.</param>
public sealed record EmbedAppList(IReadOnlyList<EmbedAppView> Items, int? Limit, bool CanCreate);

// ─── embed session (the iframe mint) ──────────────────────

/// <summary>A minted embed session: an opaque token plus its effective expiry.</summary>
/// <param name="Token">The opaque session token.</param>
/// <param name="ExpiresAt">`min(now + sessionTtl, embedded user's _codigo_ash expiry)` — the embed token outliving the signing identity's own sign-in would be incoherent.</param>
/// <param name="App">The app the session was minted for.</param>
/// <param name="User">The embedded user code.</param>
public sealed record EmbedSession(string Token, DateTimeOffset ExpiresAt, string App, string User);

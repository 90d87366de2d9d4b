using Mantenedores.Core.Connections;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Overrides;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Services;

/// <summary>
/// Copia los ajustes de una conexión a otra. Los ajustes se guardan con los schemas tal como
/// están en su conexión, así que copiar supone remapear cada schema a través de un mapa. Si la
/// tabla no existe o algo no cuadra, queda en el informe y no se toca: la copia nunca rompe el destino.
/// </summary>
public sealed class OverrideCopier(SchemaService schemas)
{
  /// <summary>Partes que se copian: relaciones virtuales, datos de la tabla, columnas, botones y notificar.</summary>
  public static readonly IReadOnlyList<string> Parts = ["relations", "table", "columns", "actions", "notify"];

  public async Task<OverrideCopyResult> CopyAsync(
    string from, string to, IReadOnlyDictionary<string, string> schemaMap,
    bool replaceAll, bool apply, string user, CancellationToken ct,
    IReadOnlyCollection<string>? parts = null, IReadOnlyCollection<string>? tables = null)
  {
    if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
    {
      throw new ValidationException("from", "elija una conexión distinta de la de destino");
    }

    // sin parts se copian todas las partes; solo se permite borrar lo sobrante en una copia total
    if (parts?.FirstOrDefault(x => !Parts.Contains(x, StringComparer.OrdinalIgnoreCase)) is { } bad)
    {
      throw new ValidationException("parts", $"'{bad}' no es válido; use {string.Join(", ", Parts)}");
    }

    if (parts is { Count: 0 })
    {
      throw new ValidationException("parts", "elija al menos una parte para copiar");
    }

    var fullParts = parts is null || Parts.All(x => parts.Contains(x, StringComparer.OrdinalIgnoreCase));
    // A delete-what's-left copy is allowed only when every part is copied and no table filter is
    // set. Otherwise tables or parts that were never copied would show up as removed.
    replaceAll = replaceAll && fullParts && tables is null;

    var fromDef = await schemas.GetDefinitionAsync(from, ct);
    var toDef = await schemas.GetDefinitionAsync(to, ct);
    if (fromDef.Engine != toDef.Engine)
    {
      throw new ValidationException("from", $"solo se copian ajustes entre conexiones del mismo motor ({fromDef.Engine} y {toDef.Engine} son distintos)");
    }

    // el esquema crudo del destino (sin ajustes) y los ajustes de ambos
    var fromCtx = await schemas.GetUnrestrictedContextAsync(from, ct);
    var fromOverrides = await schemas.Overrides.ListAsync(from, ct);
    var fromSchema = fromCtx.Schema;
    var rawTo = await schemas.GetRawSchemaAsync(to, ct);
    var toOverrides = await schemas.Overrides.ListAsync(to, ct);
    // A selective copy keeps the target's own buttons, so those count too.
    var routines = fromOverrides.Values.Concat(toOverrides.Values).Any(o => o.Actions is { Count: > 0 })
      ? await schemas.GetRoutinesAsync(to, ct) : Array.Empty<RoutineInfo>();

    // The key is matched ignoring case. A missing key or an empty mapped value keeps the schema as
    // it is, so unmapped schemas pass through unchanged.
    string MapSchema(string s) => schemaMap?.FirstOrDefault(kv => Same(kv.Key, s)).Value is { Length: > 0 } m ? m : s;

    // remapea los schemas de cada ajuste a los del destino
    var items = new List<OverrideCopyItem>();
    var pending = new List<(OverrideCopyItem Item, TableInfo? Target, TableOverride Override)>();
    foreach (var ((schema, table), fromOverride) in fromOverrides.OrderBy(kv => kv.Key.Schema).ThenBy(kv => kv.Key.Table))
    {
      // The filter compares against the source's "schema.table", before remapping.
      if (tables is not null && !tables.Any(x => Same(x, $"{schema}.{table}")))
        continue; // fuera del filtro: no cuenta en el informe
      var tgtSchema = MapSchema(schema);
      var target = rawTo.FindTable(tgtSchema, table);
      // Every item starts as MissingTable. When the table is found, the target's own spelling of
      // its schema is used.
      var item = new OverrideCopyItem(schema, table, target?.Schema ?? tgtSchema, OverrideCopyStatus.MissingTable);
      // Two source tables mapped onto one target table: the first in this order is copied and the
      // next is reported as invalid.
      if (target is not null && pending.Any(x => x.Target == target))
      {
        items.Add(item with { Status = OverrideCopyStatus.Invalid, Errors = new Dictionary<string, string>
          { ["schemaMap"] = $"otra tabla del origen ya se copia a {target.Schema}.{target.Name}" } });
        continue;
      }
      var o = Remap(fromOverride, MapSchema);

      // copia selectiva: sobre los ajustes que el destino ya tenía para esa tabla, solo se pisan
      // las partes elegidas; el resto se conserva como estaba
      if (!fullParts && target is not null)
      {
        var existing = toOverrides.FirstOrDefault(kv => Same(kv.Key.Schema, target.Schema) && Same(kv.Key.Table, target.Name));
        // If the target has no override for this table, the merge starts from an empty one, so any
        // part not chosen stays at its default.
        o = Merge(existing.Value ?? new TableOverride(), o, parts!);
      }

      pending.Add((item, target, o));
    }

    // esquema del destino con los ajustes copiados ya aplicados
    var byTarget = pending
      .Where(p => p.Target is not null)
      .ToDictionary(p => (p.Target!.Schema, p.Target!.Name), p => p.Override);
    // The key is the target table, which the loop above leaves to one source table each.
    var targetSchema = OverrideApplier.Apply(rawTo, byTarget);

    // relaciones del origen y del destino, para traducir nombres de relación
    var sourceFks = fromSchema.Tables.SelectMany(t => t.ForeignKeys).ToList();
    // These are taken from the target with the copied overrides applied, so copied virtual
    // relations can be matched too.
    var targetFks = targetSchema.Tables.SelectMany(t => t.ForeignKeys).ToList();

    // traduce el nombre de una relación del origen al de la relación equivalente en el destino
    string MapName(string name)
    {
      // A name with no source relation, or with no equivalent in the target, is returned
      // unchanged. A match needs the mapped schemas, the same tables, and the same columns in the
      // same order.
      var fk = sourceFks.FirstOrDefault(f => Same(f.Name, name));
      return fk == null
        ? name
        : targetFks.FirstOrDefault(f => Same(f.Schema, MapSchema(fk.Schema)) && Same(f.Table, fk.Table)
                && Same(f.RefSchema, MapSchema(fk.RefSchema)) && Same(f.RefTable, fk.RefTable)
                && f.Columns.SequenceEqual(fk.Columns, StringComparer.OrdinalIgnoreCase))?.Name ?? name;
    }

    // separar válidos de inválidos, y contar lo que sale sobrante del destino
    var toSave = new List<(TableInfo Target, TableOverride Override)>();
    foreach (var (item, target, o) in pending)
    {
      if (target is null)
      { items.Add(item); continue; } // tabla inexistente en el destino

      // los hijos y el padre del árbol se refieren a relaciones por nombre: se traducen
      var overridden = o with
      {
        Children = o.Children?.Select(MapName).ToList(),
        TreeParent = o.TreeParent is { Length: > 0 } tp ? MapName(tp) : o.TreeParent,
      };
      var errors = new Dictionary<string, string>();
      try
      {
        // This validates against the raw target, without the other copied overrides.
        OverrideApplier.Validate(rawTo, target.Schema, target.Name, overridden);
      }
      catch (ValidationException ve)
      {
        foreach (var (key, msg) in ve.Errors)
          errors[key] = msg; // errores por propiedad
      }
      if (overridden.Actions is { Count: > 0 })
      {
        foreach (var (key, msg) in OverrideApplier.ValidateActions(overridden.Actions, routines))
          errors[key] = msg; // botones que apuntan a una rutina que no existe
      }
      if (errors.Count > 0)
      { items.Add(item with { Status = OverrideCopyStatus.Invalid, Errors = errors }); continue; }

      var exists = toOverrides.Keys.Any(k => Same(k.Schema, target.Schema) && Same(k.Table, target.Name));
      items.Add(item with { Status = exists ? OverrideCopyStatus.Replace : OverrideCopyStatus.New });
      toSave.Add((target, overridden));
    }

    // Target overrides that are neither being saved nor rejected as Invalid count as extra. A
    // rejected copy leaves the target's existing override in place.
    var extra = replaceAll
      ? toOverrides.Keys.Where(k => !toSave.Any(s => Same(s.Target.Schema, k.Schema) && Same(s.Target.Name, k.Table))
          && !items.Any(i => i.Status == OverrideCopyStatus.Invalid && Same(i.TargetSchema, k.Schema) && Same(i.Table, k.Table))).ToList()
      : [];
    items.AddRange(extra.Select(k => new OverrideCopyItem(k.Schema, k.Table, k.Schema, OverrideCopyStatus.Removed)));

    // In a dry run the report is built but nothing is written.
    if (!apply)
    {
      return new OverrideCopyResult(items, Applied: false);
    }

    foreach (var (target, o) in toSave)
    {
      // The delete matches keys ignoring case, so an entry stored with different casing doesn't
      // survive next to the new one.
      var existing = toOverrides.Keys.Where(k => Same(k.Schema, target.Schema) && Same(k.Table, target.Name));
      foreach (var k in existing) await schemas.Overrides.DeleteAsync(to, k.Schema, k.Table, ct);
      await schemas.Overrides.SaveAsync(to, target.Schema, target.Name, o, user, ct);
    }
    foreach (var k in extra) await schemas.Overrides.DeleteAsync(to, k.Schema, k.Table, ct);
    // Change notification is sent only when something was written or removed.
    if (toSave.Count > 0 || extra.Count > 0) await schemas.OverridesChangedAsync(to, ct);

    return new OverrideCopyResult(items, Applied: true);
  }

  /// <summary>Deja sobre el ajuste destino de cada tabla solo las partes elegidas, del ajuste origen.</summary>
  public static TableOverride Merge(TableOverride target, TableOverride source, IReadOnlyCollection<string> parts)
  {
    bool Has(string part) => parts.Contains(part, StringComparer.OrdinalIgnoreCase);

    // Starting from the target keeps every part that wasn't chosen.
    var result = target;
    if (Has("relations"))
      result = result with { VirtualPrimaryKey = source.VirtualPrimaryKey, VirtualForeignKeys = source.VirtualForeignKeys, LookupFilters = source.LookupFilters, Children = source.Children, TreeParent = source.TreeParent, Links = source.Links };
    if (Has("table"))
      result = result with { Label = source.Label, Labels = source.Labels, Group = source.Group, DisplayColumn = source.DisplayColumn, DefaultSort = source.DefaultSort, Hidden = source.Hidden, ReadOnly = source.ReadOnly };
    if (Has("columns"))
      result = result with { Columns = source.Columns };
    if (Has("actions"))
      result = result with { Actions = source.Actions };
    if (Has("notify"))
      result = result with { Notify = source.Notify };
    return result;
  }

  private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

  /// <summary>Reescribe los schemas referenciados por el ajuste, con el mapa aplicado.</summary>
  public static TableOverride Remap(TableOverride o, Func<string, string> mapSchema) => o with
  {
    VirtualForeignKeys = o.VirtualForeignKeys?
      .Select(v => v with { RefSchema = mapSchema(v.RefSchema) }).ToList(),
    // los botones apuntan a una rutina por su nombre completo: su schema viaja con el mapa
    Actions = o.Actions?.Select(a =>
    {
      var parts = a.Routine?.Split('.');
      // Only a name with exactly one dot is remapped. For example, "ventas.recalcular" with
      // ventas→ops becomes "ops.recalcular". Names with no dot or several dots are kept as they
      // are.
      return parts is { Length: 2 } ? a with { Routine = mapSchema(parts[0]) + "." + parts[1] } : a;
    }).ToList(),
  };
}

using System.Reflection;
using System.Runtime.Loader;
using Mantenedores.Core.Providers;

namespace Mantenedores.Api.Infrastructure.ProviderPlugins;

/// <summary>Un ensamblado de la carpeta de plugins y los motores que trae.</summary>
public sealed record LoadedPlugin(string Name, string Path, IReadOnlyList<IDatabaseProvider> Providers);

/// <summary>Carga los motores en plugin: cada DLL de la carpeta en un contexto propio de la carpeta, con el núcleo
/// (y lo que la aplicación ya trae) resuelto desde el contexto por omisión, para que <see cref="IDatabaseProvider"/>
/// sea el mismo tipo a ambos lados.</summary>
public static class ProviderPluginLoader
{
    public static IReadOnlyList<LoadedPlugin> Load(string fullPath)
    {
        // Carpeta inexistente: sin plugins.
        if (!Directory.Exists(fullPath)) return [];
        var context = new PluginLoadContext(fullPath);
        var plugins = new List<LoadedPlugin>();
        foreach (var file in Directory.EnumerateFiles(fullPath, "*.dll").Order(StringComparer.Ordinal))
        {
            AssemblyName name;
            try { name = AssemblyName.GetAssemblyName(file); }
            catch (BadImageFormatException) { continue; }   // DLL nativa: no es un ensamblado .NET
            // Una copia de algo que la aplicación ya trae (el núcleo, los motores nativos) no es un plugin.
            if (PluginLoadContext.FromDefault(name) is not null) continue;
            var assembly = context.LoadFromAssemblyName(name);
            var providers = Types(assembly)
                .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IDatabaseProvider).IsAssignableFrom(t))
                .Select(t => (IDatabaseProvider)Activator.CreateInstance(t)!)
                .ToList();
            // Las dependencias del plugin (drivers, etc.) viven en la misma carpeta y no traen motores.
            if (providers.Count > 0)
                plugins.Add(new LoadedPlugin(name.Name ?? System.IO.Path.GetFileNameWithoutExtension(file), file, providers));
        }
        return plugins;
    }

    private static IEnumerable<Type> Types(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>(); }
    }

    private sealed class PluginLoadContext(string directory) : AssemblyLoadContext("plugins")
    {
        /// <summary>El ensamblado tal como lo resuelve la aplicación, o null si ella no lo trae.</summary>
        public static Assembly? FromDefault(AssemblyName name)
        {
            try { return Default.LoadFromAssemblyName(name); }
            catch (IOException) { return null; }   // FileNotFound / FileLoad (versión mayor que la de la aplicación)
        }

        protected override Assembly? Load(AssemblyName name)
        {
            if (FromDefault(name) is { } shared) return shared;
            var path = System.IO.Path.Combine(directory, name.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }
}

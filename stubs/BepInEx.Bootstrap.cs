// Stand-in for BepInEx's chainloader: loads the plug-ins of the game folder's BepInEx/plugins, calls
// their Awake, and at shutdown their OnDestroy, as Unity would.
using System.Reflection;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static readonly List<BaseUnityPlugin> Plugins = new();

    public static void Start()
    {
        foreach (string file in Directory.GetFiles(Directory.CreateDirectory(Paths.PluginPath).FullName, "*.dll"))
        {
            LoadPlugins(Assembly.LoadFrom(file));
        }
    }

    /// <summary>
    /// Creates each [BepInPlugin] class of the assembly and calls its Awake.
    /// </summary>
    public static void LoadPlugins(Assembly assembly)
    {
        foreach (Type type in assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin))))
        {
            var plugin = (BaseUnityPlugin)Activator.CreateInstance(type)!;
            Plugins.Add(plugin);
            type.GetMethod("Awake", Flags)?.Invoke(plugin, null);
        }
    }

    public static void Stop()
    {
        foreach (var plugin in Plugins)
        {
            plugin.GetType().GetMethod("OnDestroy", Flags)?.Invoke(plugin, null);
        }
    }
}

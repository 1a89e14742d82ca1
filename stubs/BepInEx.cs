// Stand-in for BepInEx (the plug-in base class and attribute, Paths, ThreadingHelper), not BepInEx
// itself. A real install uses BepInEx's own assemblies.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

    public string GUID { get; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        Config = new(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>()!.GUID + ".cfg"));
    }

    public ConfigFile Config { get; }
}

public static class Paths
{
    public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();

    public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");

    public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
}

/// <summary>
/// Queues calls from other threads until the game loop runs them on its main thread in Update.
/// </summary>
public sealed class ThreadingHelper : ISynchronizeInvoke
{
    private readonly ConcurrentQueue<Action> _queue = new();
    private int _mainThreadId;

    public static ThreadingHelper Instance { get; } = new();

    public static ISynchronizeInvoke SynchronizingObject => Instance;

    public bool InvokeRequired => Environment.CurrentManagedThreadId != _mainThreadId;

    public IAsyncResult BeginInvoke(Delegate method, object?[]? args)
    {
        Task<object?> task = new(() => method.DynamicInvoke(args));
        _queue.Enqueue(() => task.RunSynchronously());
        return task;
    }

    public object? EndInvoke(IAsyncResult result) => ((Task<object?>)result).Result;

    public object? Invoke(Delegate method, object?[]? args) => InvokeRequired ? EndInvoke(BeginInvoke(method, args)) : method.DynamicInvoke(args);

    public void Update()
    {
        _mainThreadId = Environment.CurrentManagedThreadId;
        while (_queue.TryDequeue(out var call)) call();
    }
}

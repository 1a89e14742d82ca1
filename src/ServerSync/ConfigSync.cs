/*
 * Keeps a set of BepInEx config entries and custom values equal to the server's on each client,
 * and refuses a connection whose version range does not fit. Every instance joins the static
 * ConfigSyncs set when it is constructed, and the Harmony patches work over that set. After
 * ZNet.Awake they register the routed handler. On a new connection both sides send their versions,
 * and at peer info each side checks the other, after which the server sends Package() to the new
 * peer. Package writes values as invariant text, ApplyServerValues reads them in that order and
 * saves the client's own values in LocalBaseValue, and a client's disconnect restores them.
 */
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ServerSync;

/// <summary>
/// Sends the server's values to every client and refuses a peer without a compatible version.
/// </summary>
internal class ConfigSync
{
    /// <summary>
    /// Every instance ever made; none is removed, and each patch acts on all of them, so one
    /// incompatible instance is enough to refuse a peer.
    /// </summary>
    private static readonly HashSet<ConfigSync> ConfigSyncs = new();
    private static readonly ManualLogSource Log = Logger.CreateLogSource("ServerSync");

    public readonly string Name;
    public string? DisplayName;
    public string? CurrentVersion;
    public string? MinimumRequiredVersion;

    private readonly List<OwnConfigEntryBase> _configs = new();
    private readonly List<CustomSyncedValueBase> _customValues = new();
    private readonly Dictionary<ZRpc, string[]> _peerVersions = new();
    private OwnConfigEntryBase? _lockingConfig;
    private byte[]? _serverData;
    /// <summary>
    /// Set while this class writes values itself; without it the SettingChanged handler would run
    /// on those writes and call ApplyServerValues again from inside Override or Restore.
    /// </summary>
    private bool _processingServerUpdate;

    public ConfigSync(string name)
    {
        Name = name;
        ConfigSyncs.Add(this);
    }

    public bool IsSourceOfTruth { get; private set; } = true;

    public event Action<bool>? SourceOfTruthChanged;

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        // Returns the earlier wrapper for the same ConfigEntry, so the change handler is attached
        // only once.
        if (_configs.Find(c => c.BaseConfig == configEntry) is SyncedConfigEntry<T> existing) return existing;
        SyncedConfigEntry<T> syncedEntry = new(configEntry);
        _configs.Add(syncedEntry);
        // Trace on a client with a locked synced entry: the user sets 5, LocalBaseValue becomes 5,
        // and re-applying _serverData writes the server's value again while Override keeps 5 as
        // the local value; Broadcast sends only on a server.
        configEntry.SettingChanged += (_, _) =>
        {
            if (_processingServerUpdate) return;
            Broadcast();
            // A client's own change while the server's value is in force becomes its local value.
            if (syncedEntry.LocalBaseValue == null) return;
            syncedEntry.LocalBaseValue = configEntry.Value;
            // LocalBaseValue is only filled inside ApplyServerValues, after _serverData is stored,
            // so _serverData is set here.
            ApplyServerValues(new(_serverData!));
        };
        return syncedEntry;
    }

    /// <summary>
    /// Read with ToInt32 in ApplyServerValues: any nonzero value, such as true, means locked.
    /// </summary>
    public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible => _lockingConfig = AddConfigEntry(lockingConfig);

    public void AddCustomValue(CustomSyncedValueBase customValue)
    {
        _customValues.Add(customValue);
        customValue.ValueChanged += Broadcast;
    }

    /// <summary>
    /// peer holds the peer's current and minimum version, in the order SendVersionPatch writes
    /// them. A peer passes when its version is at least our minimum and its minimum at most our
    /// version: with 1.0.0/1.0.0 here, 0.9.0/0.9.0 fails the first test, 2.0.0/2.0.0 the second,
    /// and null always fails.
    /// </summary>
    internal bool IsCompatible(string[]? peer, string host)
    {
        if (peer != null && new Version(peer[0]) >= new Version(MinimumRequiredVersion ?? "0.0") && new Version(peer[1]) <= new Version(CurrentVersion ?? "0.0")) return true;
        Log.LogError($"{DisplayName}: peer {host} has version {peer?[0] ?? "none"}, minimum {peer?[1] ?? "none"}; this side {CurrentVersion}, minimum {MinimumRequiredVersion}");
        return false;
    }

    /// <summary>
    /// Layout: custom value count, then identifier and text for each; entry count, then section,
    /// key and serialized value for each.
    /// </summary>
    internal ZPackage Package()
    {
        ZPackage pkg = new();
        pkg.Write(_customValues.Count);
        foreach (var value in _customValues)
        {
            pkg.Write(value.Identifier);
            pkg.Write(Convert.ToString(value.BoxedValue, CultureInfo.InvariantCulture) ?? "");
        }
        // The sort below is stable and puts false before true, so only the locking entry moves and
        // the rest keep their order.
        pkg.Write(_configs.Count);
        // The locking entry goes first, so that a client knows the lock before the other entries.
        foreach (var config in _configs.OrderBy(c => c != _lockingConfig))
        {
            pkg.Write(config.BaseConfig.Definition.Section);
            pkg.Write(config.BaseConfig.Definition.Key);
            pkg.Write(config.BaseConfig.GetSerializedValue());
        }
        return pkg;
    }

    /// <summary>
    /// Custom values and the locking entry follow the server, other synced entries only while the
    /// lock is on. The client's own values are kept in LocalBaseValue.
    /// </summary>
    internal void ApplyServerValues(ZPackage pkg)
    {
        _serverData = pkg.GetArray();
        _processingServerUpdate = true;
        // Only on the first package are the custom values' own values saved before the server's
        // overwrite them.
        if (IsSourceOfTruth)
        {
            _customValues.ForEach(v => v.LocalBaseValue = v.BoxedValue);
            IsSourceOfTruth = false;
            SourceOfTruthChanged?.Invoke(false);
        }
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            string identifier = pkg.ReadString(), text = pkg.ReadString();
            if (_customValues.Find(v => v.Identifier == identifier) is { } value) value.BoxedValue = Convert.ChangeType(text, value.Type, CultureInfo.InvariantCulture);
        }
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            ConfigDefinition definition = new(pkg.ReadString(), pkg.ReadString());
            string text = pkg.ReadString();
            // ConfigDefinition is a record, so this new instance equals the entry's by section and
            // key; entries this side lacks are skipped.
            if (_configs.Find(c => c.BaseConfig.Definition == definition) is not { } config) continue;
            // && binds before ||, so the locking entry always takes the server's value and a
            // synced entry only while that value is nonzero. Example: server Lock true and Synced
            // 1, client Synced 2 and unsynced Own 2, gives Synced 1 and Own 2; once the server's
            // lock is off, Synced goes back to 2.
            if (config == _lockingConfig || config.SynchronizedConfig && _lockingConfig?.BaseConfig.BoxedValue is IConvertible locked && locked.ToInt32(CultureInfo.InvariantCulture) != 0) Override(config, text);
            else Restore(config);
        }
        _processingServerUpdate = false;
    }

    internal void ResetToLocalValues()
    {
        if (IsSourceOfTruth) return;
        _processingServerUpdate = true;
        _configs.ForEach(Restore);
        IsSourceOfTruth = true;
        SourceOfTruthChanged?.Invoke(true);
        foreach (var value in _customValues)
        {
            value.BoxedValue = value.LocalBaseValue;
            value.LocalBaseValue = null;
        }
        _processingServerUpdate = false;
    }

    private static void Override(OwnConfigEntryBase config, string text)
    {
        // ??= keeps the first saved value, so a later package does not save the server's value as
        // the local one.
        config.LocalBaseValue ??= config.BaseConfig.BoxedValue;
        config.BaseConfig.SetSerializedValue(text);
    }

    private static void Restore(OwnConfigEntryBase config)
    {
        if (config.LocalBaseValue == null) return;
        config.BaseConfig.BoxedValue = config.LocalBaseValue;
        config.LocalBaseValue = null;
    }

    private void Broadcast()
    {
        if (ZNet.m_isServer && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Name + " ConfigSync", Package());
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class RegisterRoutedRpcPatch
    {
        private static void Postfix()
        {
            foreach (var sync in ConfigSyncs)
            {
                ZRoutedRpc.instance.Register<ZPackage>(sync.Name + " ConfigSync", (_, pkg) =>
                {
                    // A broadcast to Everybody also reaches the server itself; the server ignores
                    // it and stays its own source of truth.
                    if (!ZNet.m_isServer) sync.ApplyServerValues(pkg);
                });
            }
        }
    }

    // Each side sends its versions over a new connection, before the client's peer info.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static class SendVersionPatch
    {
        private static void Postfix(ZNetPeer peer)
        {
            foreach (var sync in ConfigSyncs)
            {
                peer.m_rpc.Register<ZPackage>(sync.Name + " Version", (rpc, pkg) => sync._peerVersions[rpc] = new[] { pkg.ReadString(), pkg.ReadString() });
                ZPackage pkg = new();
                pkg.Write(sync.CurrentVersion ?? "0.0");
                pkg.Write(sync.MinimumRequiredVersion ?? "0.0");
                peer.m_rpc.Invoke(sync.Name + " Version", pkg);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    private static class PeerInfoPatch
    {
        private static bool Prefix(ZNet __instance, ZRpc rpc, out bool __state)
        {
            // All stops at the first incompatible instance. A peer whose Version call has not
            // arrived counts as null and is refused, and this check runs on both sides.
            __state = ConfigSyncs.All(c => c.IsCompatible(c._peerVersions.Remove(rpc, out var version) ? version : null, rpc.GetSocket().GetHostName()));
            if (!__state) __instance.Disconnect(__instance.GetPeer(rpc)!);
            // Returning false skips ZNet's own handler, so the peer gets no ID and no routed RPCs.
            return __state;
        }

        private static void Postfix(ZNet __instance, ZRpc rpc, bool __state)
        {
            // Harmony runs postfixes even when a prefix skipped the original, hence the check of
            // __state; the peer now has its ID to send to.
            if (!__state || !ZNet.m_isServer) return;
            foreach (var sync in ConfigSyncs) ZRoutedRpc.instance.InvokeRoutedRPC(__instance.GetPeer(rpc)!.m_uid, sync.Name + " ConfigSync", sync.Package());
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    private static class DisconnectPatch
    {
        private static void Postfix()
        {
            // A client's only peer is the server, so any disconnect there ends the server's
            // values.
            if (ZNet.m_isServer) return;
            foreach (var sync in ConfigSyncs) sync.ResetToLocalValues();
        }
    }
}

/*
 * Loads the reward plugin and wires its parts together. Awake registers a server-locking config
 * entry, makes sure the YAML file exists, subscribes OnValChangedUpdate to the synced reward text,
 * applies the Harmony patches and starts watchers for the YAML and .cfg files. On Game.Start the
 * patches bind the two routed RPC names to the server or the client handlers. After each player
 * spawn an empty request goes to the server, and ClientSide handles the reply.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using ServerSync;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using File = System.IO.File;
using SeasonalRewards;
using System.Collections.Generic;
using BepInEx.Logging;
using SeasonalRewards.RPCUtils;


namespace SeasonalRewards;

[BepInPlugin(ModGuid, ModName, ModVersion)]
public class SeasonalRewardsPlugin : BaseUnityPlugin
{
    internal const string ModName = "SeasonalRewards";
    internal const string ModVersion = "1.0.0";
    internal const string Author = "renberex";
    private const string ModGuid = Author + "." + ModName;
    internal const string YamlFileName = "renberex_seasonalrewards.yaml";
    private static string _configFileName = ModGuid + ".cfg";

    internal static string RewardConfigPath = null!;
    internal static string ConnectionError = "";

    private readonly Harmony _harmony = new(ModGuid);
    private static readonly Dictionary<string , RewardConfig> ListSkillsDefault = new();
    /// <summary>
    /// Keyed by host name. ReadYamlConfigFile and OnValChangedUpdate replace it wholesale, while
    /// the server edits a single entry when it marks it received.
    /// </summary>
    internal static SortedDictionary<string , RewardConfig> RewardConfigs = new();
    public static readonly ManualLogSource SRewardLogger = BepInEx.Logging.Logger.CreateLogSource("SeasonalRewards");
    /// <summary>
    /// The minimum and current versions are both ModVersion, so peers must run the exact same
    /// version.
    /// </summary>
    private static readonly ConfigSync ConfigSync = new(ModGuid) { DisplayName = "SeasonalRewards" , CurrentVersion = ModVersion , MinimumRequiredVersion = ModVersion };
    internal static readonly CustomSyncedValue<string> RewardConfigData = new(ConfigSync , "rewardConfig" , "");

    private class ConfigurationManagerAttributes
    {
        public bool? Browsable = false;
    }

    public void Awake()
    {
        // The local Config helper creates this entry, so it is registered as a synced entry before
        // it becomes the locking entry.
        _serverConfigLocked = Config("General" , "Force Server Config" , true , "Force Server Config");
        ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

        RewardConfigPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + YamlFileName;


        // An empty file is created on first run so the path exists for the readers, which return
        // early when it is missing.
        if (!File.Exists(RewardConfigPath))
        {
            File.Create(RewardConfigPath).Dispose();
        }

        // Any new synced text, whether it comes from the server or from ReadYamlConfigFile, is
        // parsed into RewardConfigs by OnValChangedUpdate.
        RewardConfigData.ValueChanged += OnValChangedUpdate;
        _harmony.PatchAll(Assembly.GetExecutingAssembly());
        SetupWatcher(YamlFileName , SeasonalRewards.RPCUtils.ServerSide.ReadYamlConfigFile);
        SetupWatcher(_configFileName , ReadConfigValues);
    }


    private void OnDestroy()
    {
        base.Config.Save();
    }


    /// <summary>
    /// Watches the BepInEx config directory, and with IncludeSubdirectories also its subfolders,
    /// for a file with the given name. Creation, change and rename all call the same handler.
    /// </summary>
    private void SetupWatcher(string fileName , FileSystemEventHandler handler)
    {
        FileSystemWatcher watcher = new(BepInEx.Paths.ConfigPath , fileName);
        watcher.Changed += handler;
        watcher.Created += handler;
        // Renamed uses a different delegate type, so the handler's Invoke method group is attached
        // instead of the handler itself.
        watcher.Renamed += handler.Invoke;
        watcher.IncludeSubdirectories = true;
        // Watcher events are marshalled onto the BepInEx main thread, because the handlers replace
        // the shared RewardConfigs dictionary and the config values.
        watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
        watcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Reloads the BepInEx .cfg values, returning early when the YAML file is missing.
    /// </summary>
    private void ReadConfigValues(object sender, FileSystemEventArgs e)
    {
        if (!File.Exists(RewardConfigPath)) return;
        try
        {
            SRewardLogger.LogDebug("ReadConfigValues called");
            base.Config.Reload();
        }
        catch
        {
            SRewardLogger.LogError($"There was an issue loading your {RewardConfigPath}");
            SRewardLogger.LogError("Please check your config entries for spelling and format!");
        }
    }

    /// <summary>
    /// Rebuilds RewardConfigs from the synced text. If the result is null, the list becomes empty.
    /// An entry without prefabs or received gets "" and false.
    /// If parsing fails, the previous dictionary stays in place and the error is only logged.
    /// </summary>
    private static void OnValChangedUpdate()
    {
        IDeserializer? deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();
        SRewardLogger.LogDebug("OnValChanged called");
        try
        {
            // The text is parsed as a Dictionary and copied into a SortedDictionary, so entries
            // are ordered by key. A null parse result becomes an empty dictionary.
            RewardConfigs = new SortedDictionary<string, RewardConfig>(deserializer.Deserialize<Dictionary<string , RewardConfig>>(RewardConfigData.Value) ?? new Dictionary<string , RewardConfig>());
            // The keys are copied to a list first because entries are written back during the
            // loop.
            foreach (var name in RewardConfigs.Keys.ToList())
            {
                var reward = RewardConfigs[name];
                // Example: a YAML entry "prefabs: Wood" with no received key becomes Prefabs
                // "Wood" and Received false, then is stored back because RewardConfig is a struct.
                reward.Prefabs ??= String.Empty;
                reward.Received ??= false;
                RewardConfigs[name] = reward;
            }
        }
        catch (Exception err)
        {
            SRewardLogger.LogError($"Failed to deserialize skillConfig: {err}");
        }
    }
    #region ConfigOptions

    private static ConfigEntry<bool> _serverConfigLocked = null!;


    /// <summary>
    /// Appends " [Synced with Server]" or " [Not Synced with Server]" to the description, binds the
    /// entry in the BepInEx config, then registers it with ConfigSync using the matching sync flag.
    /// </summary>
    private ConfigEntry<T> Config<T>(string group , string name , T value , ConfigDescription description ,
            bool synchronizedSetting = true)
    {
        ConfigDescription extendedDescription =
                new(
                        description.Description +
                        (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]") ,
                        description.AcceptableValues , description.Tags);
        var configEntry = base.Config.Bind(group , name , value , extendedDescription);


        SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
        syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

        return configEntry;
    }

    private ConfigEntry<T> Config<T>(string group , string name , T value , string description ,
            bool synchronizedSetting = true)
    {
        return Config(group , name , value , new ConfigDescription(description) , synchronizedSetting);
    }

    #endregion ConfigOptions
    #region Patches
    /// <summary>
    /// Both patches prefix Game.Start, and the ZNet.m_isServer check makes each one return early on
    /// the other side, so each process registers only one set of handlers.
    /// </summary>
    [HarmonyPatch(typeof(Game) , nameof(Game.Start))]
    private static class GameServerStartPatch
    {
        private static void Prefix(Game __instance)
        {
            if (!ZNet.m_isServer) return;
            SRewardLogger.LogDebug($"SERVER REGISTER RPC");
            // The handlers are registered under the method names, which the client also uses, so a
            // routed call by name reaches the right side.
            ZRoutedRpc.instance.Register<ZPackage>(nameof(RPCUtils.ServerSide.RPC_RequestSeasonalStuffs) , RPCUtils.ServerSide.RPC_RequestSeasonalStuffs);
            ZRoutedRpc.instance.Register<ZPackage>(nameof(RPCUtils.ServerSide.RPC_EventSeasonStuffs) , RPCUtils.ServerSide.RPC_EventSeasonStuffs);
        }
    }

    [HarmonyPatch(typeof(Game) , nameof(Game.Start))]
    private static class GameClientStartPatch
    {
        private static void Prefix(Game __instance)
        {
            if (ZNet.m_isServer) return; //Make sure this don't run unless we are a client
            SRewardLogger.LogDebug($"CLIENT REGISTER RPC");
            // The client binds the same two names to the ClientSide handlers, so the server's
            // reply lands in ClientSide.RPC_EventSeasonStuffs.
            ZRoutedRpc.instance.Register<ZPackage>(nameof(RPCUtils.ServerSide.RPC_RequestSeasonalStuffs) , ClientSide.RPC_RequestSeasonalStuffs);
            ZRoutedRpc.instance.Register<ZPackage>(nameof(RPCUtils.ServerSide.RPC_EventSeasonStuffs) , ClientSide.RPC_EventSeasonStuffs);
        }
    }

    [HarmonyPatch(typeof(Player) , nameof(Player.OnSpawned))]
    private static class GameRequestRespawnPatch
    {
        /// <summary>
        /// Sends a request after every Player.OnSpawned. The server gives a reward only while the
        /// entry is not yet received, so later requests get an empty reply.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (ZRoutedRpc.instance == null) return;
            SRewardLogger.LogDebug($"Invoking RPC");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID() , nameof(RPCUtils.ServerSide.RPC_RequestSeasonalStuffs) , new ZPackage());
        }
    }

    #endregion Patches
}

/*
 * Runs the plug-in as the chainloader would, loaded once in the static constructor under a new
 * temporary game root, so every test shares that one plug-in, its .cfg and its static reward list.
 * File edits are awaited with Until, which pumps ThreadingHelper so work queued for the main
 * thread runs. The ConfigSync tests pair a server and a client built by Side and pass the server's
 * Package bytes straight to the client, with no network.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using SeasonalRewards.RPCUtils;
using ServerSync;
using Xunit;

namespace SeasonalRewards.Tests;

/// <summary>
/// The plug-in, loaded once as the chainloader does, and ConfigSync.
/// </summary>
public class PluginTests
{
    private static string Cfg => Path.Combine(Paths.ConfigPath, "renberex.SeasonalRewards.cfg");

    static PluginTests()
    {
        Paths.GameRootPath = Directory.CreateTempSubdirectory().FullName;
        Chainloader.LoadPlugins(typeof(SeasonalRewardsPlugin).Assembly);
    }

    /// <summary>
    /// Polls for up to 20 seconds, running queued main-thread calls meanwhile, then asserts once
    /// more so that a timeout fails.
    /// </summary>
    private static void Until(Func<bool> condition)
    {
        var end = DateTime.Now.AddSeconds(20);
        while (!condition() && DateTime.Now < end) ThreadingHelper.Instance.Update();
        Assert.True(condition());
    }

    private static void StartGame(bool server)
    {
        ZNet.m_isServer = server;
        new ZNet().Awake();
        new Game().Start();
    }

    /// <summary>
    /// Builds one side on its own temporary .cfg: a locking entry, a synced entry, an unsynced one
    /// and a custom value "text", all holding value.
    /// </summary>
    private static (ConfigSync, ConfigFile, CustomSyncedValue<string>) Side(bool locked, int value)
    {
        ConfigFile file = new(Path.GetTempFileName());
        ConfigSync sync = new("test") { CurrentVersion = "1.0.0", MinimumRequiredVersion = "1.0.0" };
        sync.AddLockingConfigEntry(file.Bind("", "Lock", locked));
        sync.AddConfigEntry(file.Bind("", "Synced", value));
        sync.AddConfigEntry(file.Bind("", "Own", value)).SynchronizedConfig = false;
        return (sync, file, new(sync, "text", $"{value}"));
    }

    [Fact]
    public void LoadWritesSettingsAndListAndShutdownSavesSettings()
    {
        Assert.Contains("Force Server Config = ", File.ReadAllText(Cfg));
        Assert.True(File.Exists(SeasonalRewardsPlugin.RewardConfigPath));
        File.Delete(Cfg);
        Chainloader.Stop();
        Assert.True(File.Exists(Cfg));
    }

    [Fact]
    public void YamlEditIsReadWithDefaultsAndBrokenYamlKeepsList()
    {
        File.WriteAllText(SeasonalRewardsPlugin.RewardConfigPath, "alice:\n  prefabs: A\nbob: {}\n");
        Until(() => SeasonalRewardsPlugin.RewardConfigs.ContainsKey("bob"));
        Assert.Equal(("", false), (SeasonalRewardsPlugin.RewardConfigs["bob"].Prefabs, SeasonalRewardsPlugin.RewardConfigs["bob"].Received));
        File.WriteAllText(SeasonalRewardsPlugin.RewardConfigPath, "alice: [");
        // Called directly rather than awaited; the broken YAML must leave the list from the first
        // write in place.
        ServerSide.ReadYamlConfigFile(null!, null!);
        Assert.Equal("A", SeasonalRewardsPlugin.RewardConfigs["alice"].Prefabs);
    }

    [Fact]
    public void SettingsEditIsReloaded()
    {
        // Bind on an existing key returns the plug-in's own entry, so reloads show in it; flipping
        // its current value keeps the test independent of earlier runs.
        var entry = Chainloader.Plugins[0].Config.Bind("General", "Force Server Config", true);
        bool edited = !entry.Value;
        File.WriteAllText(Cfg, $"[General]\nForce Server Config = {edited}\n");
        Until(() => entry.Value == edited);
    }

    [Fact]
    public void SpawnOnServerWithoutPeerGetsBadRequestReply()
    {
        StartGame(true);
        string? reply = null;
        ZRoutedRpc.instance.Register<ZPackage>("BadRequestMsg", (_, pkg) => reply = $"{pkg.ReadBool()} {pkg.ReadString()}");
        new Player().OnSpawned();
        Assert.Equal("False Peer was null, Server Patch", reply);
    }

    [Fact]
    public void ClientAddsItemsOfGrantedListOnly()
    {
        StartGame(false);
        new Player().OnSpawned();
        foreach (var (grant, list) in new[] { (true, "A,B"), (true, "C"), (false, "D,E") })
        {
            ZPackage pkg = new();
            pkg.Write(grant);
            pkg.Write(list);
            // Aimed at its own ID, so Route hands each package to the local handler without any
            // peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, nameof(ServerSide.RPC_EventSeasonStuffs), pkg);
        }
        // Only the first granted list is added; the later granted "C" and the refused "D,E" add
        // nothing.
        Assert.Equal(new[] { "A x1 (quality 1)", "B x1 (quality 1)" }, Player.m_localPlayer.m_inventory.m_items);
    }

    [Fact]
    public void VersionBelowMinimumOrMinimumAboveVersionOrNoneIsRefused()
    {
        var sync = Side(true, 0).Item1;
        // This side is 1.0.0/1.0.0: the first pair is below its minimum, the second has a minimum
        // above its version.
        Assert.False(sync.IsCompatible(["0.9.0", "0.9.0"], "peer"));
        Assert.False(sync.IsCompatible(["2.0.0", "2.0.0"], "peer"));
        Assert.False(sync.IsCompatible(null, "peer"));
    }

    [Fact]
    public void LockDecidesOverrideAndLocalValuesComeBackAfterLeaving()
    {
        var (server, serverFile, _) = Side(true, 1);
        var (client, file, text) = Side(false, 2);
        string State() => $"{file.Bind("", "Lock", true).Value} {file.Bind("", "Synced", 0).Value} {file.Bind("", "Own", 0).Value} {text.Value} {client.IsSourceOfTruth}";
        client.ApplyServerValues(new(server.Package().GetArray()));
        // Lock and Synced follow the server, unsynced Own keeps 2 and the custom value takes the
        // server's "1".
        Assert.Equal("True 1 2 1 False", State());
        text.AssignLocalValue("edited");
        serverFile.Bind("", "Lock", true).Value = false;
        client.ApplyServerValues(new(server.Package().GetArray()));
        // With the lock off, Synced returns to 2, while the custom value still follows the server.
        Assert.Equal("False 2 2 1 False", State());
        client.ResetToLocalValues();
        Assert.Equal("False 2 2 edited True", State());
    }
}

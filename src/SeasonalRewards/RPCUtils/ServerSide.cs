/*
 * Answers a client's reward request on the server. RPC_RequestSeasonalStuffs rereads the YAML
 * file, looks the peer's host name up in RewardConfigs, and replies through RPC_EventSeasonStuffs
 * with a bool and a prefab string. A first claim marks the entry received and writes the whole
 * dictionary back to the file. ReadYamlConfigFile also serves as the file watcher callback and
 * pushes the raw text into the synced value.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace SeasonalRewards.RPCUtils;

[HarmonyPatch]
public class ServerSide
{
    public static void RPC_RequestSeasonalStuffs(long sender , ZPackage pkg)
    {
        SeasonalRewardsPlugin.SRewardLogger.LogDebug($"SERVERSIDE RPC_REQUESTSEASONAL INVOKED");

        var peer = ZNet.instance.GetPeer(sender);

        if (peer != null)
        {
            // The socket host name is the key into RewardConfigs, so YAML keys must match it
            // exactly.
            string name = peer.m_rpc.GetSocket().GetHostName();


            var package = new ZPackage();
            // Rereading here means file edits made since the last watcher event are seen before
            // the lookup.
            ReadYamlConfigFile(null , null);
            if (SeasonalRewardsPlugin.RewardConfigs.ContainsKey(name))
            {
                var reward = SeasonalRewardsPlugin.RewardConfigs[name];
                // Received is nullable, and "is true" treats both false and null as not yet
                // claimed.
                if (reward.Received is true)
                {
                    package.Write(false);
                    package.Write("");
                }
                else
                {
                    package.Write(true);
                    package.Write(reward.Prefabs);
                    // RewardConfig is a struct, so the local copy must be stored back for the flag
                    // to reach the dictionary.
                    reward.Received = true;
                    SeasonalRewardsPlugin.RewardConfigs[name] = reward;
                    try
                    {
                        var serializer = new SerializerBuilder().DisableAliases()
                                                                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                                                                .Build();
                        var yaml = serializer.Serialize(SeasonalRewardsPlugin.RewardConfigs); 
                        File.WriteAllText(SeasonalRewardsPlugin.RewardConfigPath , yaml);
                    }
                    catch (Exception err)
                    {
                        // On a write failure the reply is rebuilt as no reward, but the in-memory
                        // entry keeps Received set to true.
                        SeasonalRewardsPlugin.SRewardLogger.LogError(err);
                        package = new();
                        package.Write(false);
                        package.Write("");
                    }
                }
            }
            else
            {
                package.Write(false);
                package.Write("");
            }
            SeasonalRewardsPlugin.SRewardLogger.LogDebug($"SERVERSIDE PEER NOT NULL INVOKE");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender , nameof(RPC_EventSeasonStuffs) , package);
            return;
        }

        // With no peer found, the reply goes to "BadRequestMsg" instead of the reward handler.
        var pkgErrorReply = new ZPackage();
        pkgErrorReply.Write(false);
        pkgErrorReply.Write("Peer was null, Server Patch");
        SeasonalRewardsPlugin.SRewardLogger.LogDebug($"SERVERSIDE PEER NULL");
        ZRoutedRpc.instance.InvokeRoutedRPC(sender , "BadRequestMsg" , pkgErrorReply);
    }

    public static void RPC_EventSeasonStuffs(long sender , ZPackage pkg)
    {
    }
    internal static void ReadYamlConfigFile(object sender , FileSystemEventArgs e)
    {
        if (!File.Exists(SeasonalRewardsPlugin.RewardConfigPath)) return;
        try
        {
            SeasonalRewardsPlugin.SRewardLogger.LogDebug($"ReadYamlConfigFile called");
            using StreamReader reader = File.OpenText(SeasonalRewardsPlugin.RewardConfigPath);
            var deserializer = new DeserializerBuilder()
                               .WithNamingConvention(CamelCaseNamingConvention.Instance)
                               .Build();

            // A document that deserializes to null becomes an empty dictionary; a parse error
            // keeps the previous dictionary and is only logged.
            SeasonalRewardsPlugin.RewardConfigs = deserializer.Deserialize<SortedDictionary<string , RewardConfig>>(reader) ?? new SortedDictionary<string , RewardConfig>();
            reader.Close();

            // Pushing the raw text into the synced value lets ConfigSync carry it to clients. When
            // this side owns the value, ValueChanged also runs OnValChangedUpdate, which rebuilds
            // RewardConfigs with defaults filled in.
            SeasonalRewardsPlugin.RewardConfigData.AssignLocalValue(File.ReadAllText(SeasonalRewardsPlugin.RewardConfigPath));
        }
        catch
        {
            SeasonalRewardsPlugin.SRewardLogger.LogError($"There was an issue loading your {SeasonalRewardsPlugin.YamlFileName}");
            SeasonalRewardsPlugin.SRewardLogger.LogError("Please check your config entries for spelling and format!");
        }
    }

}

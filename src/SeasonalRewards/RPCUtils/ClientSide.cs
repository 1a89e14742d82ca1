/*
 * Handles the server's reward reply on the client. RPC_EventSeasonStuffs reads a bool and then a
 * comma-separated prefab string, in the order the server writes them, and adds one of each prefab
 * to the local player's inventory with a message. RPC_RequestSeasonalStuffs does nothing on this
 * side.
 */
using System.Linq;
using HarmonyLib;

namespace SeasonalRewards.RPCUtils;

[HarmonyPatch]
public class ClientSide
{
    public static void RPC_EventSeasonStuffs(long sender , ZPackage pkg)
    {
        SeasonalRewardsPlugin.SRewardLogger.LogDebug($"CLIENT RPC_REQUESTSEASONAL INVOKED");
        var giveReward = pkg.ReadBool();
        var reward = pkg.ReadString();
        if (giveReward)
        {
            SeasonalRewardsPlugin.SRewardLogger.LogDebug($"ABOUT TO GIVE ITEM");
            var inventory = Player.m_localPlayer.m_inventory;

            // Strings of length 0 or 1 are skipped, so the empty string sent with a false flag
            // never reaches AddItem.
            if (reward.Length > 1)
            {
                var rewards = reward.Split(',').ToList();
                foreach (var prefab in rewards)
                {
                    inventory.AddItem(prefab , 1 , 1 , 0 , 0L , "");
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft , $"You have a {prefab} in your inventory from a previous season reward!");
                }
            }
        }
    }

    public static void RPC_RequestSeasonalStuffs(long sender , ZPackage pkg)
    {
    }
}

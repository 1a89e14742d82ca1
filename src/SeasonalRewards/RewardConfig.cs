/*
 * One reward entry as stored in the YAML file: a comma-separated prefab list and a nullable
 * received flag, under fixed lowercase keys.
 */
using System.Diagnostics.CodeAnalysis;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using File = System.IO.File;


namespace SeasonalRewards;

public struct RewardConfig
{
    [YamlMember(Alias = "prefabs" , ApplyNamingConventions = false)]
    public string Prefabs { get; set; }

    [YamlMember(Alias = "received" , ApplyNamingConventions = false)]
    public bool? Received { get; set; }

}

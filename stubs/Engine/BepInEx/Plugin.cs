// Stand-in for BepInEx's plug-in metadata and base class (BepInEx.BepInPlugin, BepInDependency, Paths,
// BaseUnityPlugin, PluginInfo): the plug-in's config file and log source are made from its attribute.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.Parse(Version);
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    /// <summary>
    /// Both arguments are dropped in this stub, so nothing orders plug-ins or checks that a hard
    /// dependency is present, unlike BepInEx, which keeps the GUID and flags for its loader to use.
    /// </summary>
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
}

public static class Paths
{
    /// <summary>Set by the game stand-in before any plug-in is created.</summary>
    public static string GameRootPath { get; internal set; }
    public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
}

public class PluginInfo
{
    public BaseUnityPlugin Instance { get; internal set; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }

    protected BaseUnityPlugin()
    {
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
            ?? throw new InvalidOperationException("BepInPlugin attribute is missing.");
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
    }
}

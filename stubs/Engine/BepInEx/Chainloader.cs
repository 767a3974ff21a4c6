// Stand-in for BepInEx's plug-in loader (BepInEx.Bootstrap.Chainloader): only the table of loaded plug-ins,
// filled by the game stand-in.
using System.Collections.Generic;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
}

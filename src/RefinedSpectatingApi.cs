using GameNetcodeStuff;
using UnityEngine;

namespace RefinedSpectating;

// The public face for other plug-ins: what this machine's spectator camera shows. Written every
// frame by Spectator.Update from local state only; other plug-ins can read it but not set it.
public static class RefinedSpectatingApi
{
    // The local player is dead and the game's spectate camera exists (and the mod is on).
    public static bool IsSpectating { get; internal set; }

    // Null while watching an enemy, nobody, or not spectating at all.
    public static PlayerControllerB SpectatedPlayer { get; internal set; }

    // Keeps its last value after spectating ends; check IsSpectating first.
    public static Vector3 CameraPosition { get; internal set; }
}

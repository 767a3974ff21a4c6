using UnityEngine;

namespace RefinedSpectating;

// A periodic log line of figures nothing else shows, for testing with 9. Debug / DebugLog on.
internal static class DiagnosticsTelemetry
{
    // Added to by every catch in the plug-in, so a failing feature shows here even after its
    // warnings have scrolled away.
    public static int Errors;

    // Unscaled, so the line keeps coming while the game is paused.
    private const float Every = 5f;
    private static float _next;

    public static void UpdateLocal()
    {
        if (!Plugin.Cfg.DebugLog.Value || Time.unscaledTime < _next)
        {
            return;
        }
        _next = Time.unscaledTime + Every;
        Plugin.Log.LogInfo($"Diagnostics: target {CameraRig.CurrentTarget}, zoom {CameraRig.Zoom:0.00}, "
            + $"distance {CameraRig.Distance:0.00} m, collided {CameraRig.Collided}, "
            + $"freecam speed x{Freecam.SpeedMultiplier:0.00}, messages in {SpectateNet.MessagesIn} "
            + $"out {SpectateNet.MessagesOut}, ghosts {Ghosts.Visible}, errors {Errors}");
    }
}

using UnityEngine;

namespace RefinedSpectating;

// A periodic log line of figures nothing else shows, for testing with 9. Debug / DebugLog on.
internal static class DiagnosticsTelemetry
{
    // Added to by the catches around each feature's running work (frame updates, key actions, message
    // handlers), so a failing feature shows here even after its warnings have scrolled away. Catches that
    // drop a malformed packet, fall back quietly, or report a one-time set-up failure (patches, the ghost
    // shape) leave it alone.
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

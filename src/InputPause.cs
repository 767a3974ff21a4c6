/*
 * Disables the "ActivateItem" input action while at least one named reason is set, and re-enables
 * it when the last reason clears. A repeated set or clear changes nothing, and it only re-enables
 * an action it disabled.
 */
namespace RefinedSpectating;

using System.Collections.Generic;
using UnityEngine.InputSystem;

internal static class InputPause
{
    private static readonly HashSet<string> Reasons = new();
    private static InputAction _use;
    private static bool _paused;

    public static void Set(string reason, bool on)
    {
        if (!(on ? Reasons.Add(reason) : Reasons.Remove(reason))) return;
        _use ??= InputSystem.actions?.FindAction("ActivateItem");
        if (_use == null) return;
        try
        {
            if (Reasons.Count > 0 && !_paused && _use.enabled) { _use.Disable(); _paused = true; }
            else if (Reasons.Count == 0 && _paused) { _use.Enable(); _paused = false; }
        }
        catch { }
    }
}

/*
 * Hooks the game's HUD and input so a dead player gets extra spectating controls. A transpiler
 * swaps the game's vote-to-leave key read for VotePressed. A HUD postfix and a tip prefix rewrite
 * the shown key names and SpectateEnemies' help text to match. A prefix stops the interact key
 * from switching targets, and a handler on the Previous action steps backwards through living
 * players. Each patch group is installed in its own try, so one failing leaves the others working.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace RefinedSpectating;

internal static class Controls
{
    // Set once the game's vote read was found and swapped for ours.
    public static bool VoteHooked { get; private set; }

    public static void Install(Harmony h)
    {
        try
        {
            MethodInfo hud = AccessTools.Method(typeof(HUDManager), "Update");
            h.Patch(hud,
                prefix: null,
                postfix: new HarmonyMethod(typeof(Controls), nameof(AfterHudUpdate)) { priority = Priority.Last, after = new[] { "SpectateEnemy" } },
                transpiler: new HarmonyMethod(typeof(Controls), nameof(VoteTranspiler)));
            MethodInfo tip = AccessTools.Method(typeof(HUDManager), "DisplaySpectatorTip");
            if (tip != null)
            {
                h.Patch(tip, prefix: new HarmonyMethod(typeof(Controls), nameof(BeforeTip)));
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Vote key unavailable, right mouse keeps voting: " + e.Message);
        }

        // Keeps E from switching the spectated player while dead.
        try
        {
            h.Patch(AccessTools.Method(typeof(PlayerControllerB), "Interact_performed"),
                prefix: new HarmonyMethod(typeof(Controls), nameof(BeforeInteract)));
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Couldn't stop E from switching players: " + e.Message);
        }

        Plugin.Inputs.Previous.performed += OnPrevious;
    }

    /// <summary>
    /// Cycles backwards through living players, or hands off to SpectateEnemies when enemies are
    /// watched. Nothing happens during freecam, blocked input, ship departure or the game-over
    /// animation.
    /// </summary>
    private static void OnPrevious(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed || !Plugin.Cfg.Enabled.Value || !Plugin.Cfg.CycleBackwards.Value)
        {
            return;
        }
        try
        {
            PlayerControllerB lp = Spectator.Local();
            StartOfRound sor = StartOfRound.Instance;
            if (lp == null || !lp.isPlayerDead || sor == null || sor.overrideSpectateCamera || sor.shipIsLeaving)
            {
                return;
            }
            if (lp.isInGameOverAnimation > 0f || Spectator.InputBlocked())
            {
                return;
            }
            if (Freecam.Active)
            {
                return;
            }

            if (SpectateEnemiesCompat.SpectatingEnemies)
            {
                SpectateEnemiesCompat.PreviousEnemy();
                return;
            }

            if (lp.spectatedPlayerScript == null || lp.spectatedPlayerScript.isPlayerDead)
            {
                return;
            }
            PlayerControllerB[] players = sor.allPlayerScripts;
            // Starting from the current target, the loop wraps backwards. With 4 players and the
            // target at index 1, it checks 0, 3, 2, then 1.
            int at = System.Array.IndexOf(players, lp.spectatedPlayerScript);
            // Only alive, controlled players.
            for (int step = 0; step < players.Length; step++)
            {
                at = (at - 1 + players.Length) % players.Length;
                PlayerControllerB candidate = players[at];
                if (candidate != null && candidate != lp && !candidate.isPlayerDead && candidate.isPlayerControlled)
                {
                    if (candidate == lp.spectatedPlayerScript)
                    {
                        // The only eligible player is the one already watched, so nothing changes.
                        return;
                    }
                    lp.spectatedPlayerScript = candidate;
                    sor.SetPlayerSafeInShip();
                    lp.SetSpectatedPlayerEffects(false);
                    return;
                }
            }
        }
        catch (System.Exception e)
        {
            DiagnosticsTelemetry.Errors++;
            Plugin.Log.LogWarning("Previous player: " + e.Message);
        }
    }

    /// <summary>
    /// As a Harmony prefix, returning false skips the game's interact handler for a dead owner
    /// during freecam, or when the InteractDoesntCycle option is on.
    /// </summary>
    private static bool BeforeInteract(PlayerControllerB __instance)
    {
        if (!Plugin.Cfg.Enabled.Value)
        {
            return true;
        }
        bool local = __instance.IsOwner && __instance.isPlayerDead;
        if (local && Freecam.Active)
        {
            return false;
        }
        return !(local && Plugin.Cfg.InteractDoesntCycle.Value);
    }

    // The game reads the vote from the ping scan action, so that call site is swapped for our
    // copy which reads our own key.
    private static IEnumerable<CodeInstruction> VoteTranspiler(IEnumerable<CodeInstruction> code)
    {
        var list = new List<CodeInstruction>(code);
        MethodInfo isPressed = AccessTools.Method(typeof(InputAction), nameof(InputAction.IsPressed));
        MethodInfo ours = AccessTools.Method(typeof(Controls), nameof(VotePressed));
        int at = -1;
        int hits = 0;
        // The IsPressed() call right after reading the ping scan action.
        for (int i = 1; i < list.Count; i++)
        {
            // A match needs the IsPressed call directly preceded by the PingScan getter. Exactly
            // one match is required, otherwise the method is left as it was.
            if (list[i].Calls(isPressed) && list[i - 1].operand is MethodInfo g && g.Name == "get_PingScan")
            {
                at = i;
                hits++;
            }
        }
        if (hits != 1)
        {
            Plugin.Log.LogWarning("Vote key: expected one spot in the game's code, found " + hits + ". Right mouse keeps voting.");
            return list;
        }
        // The static VotePressed takes the InputAction already on the stack as its argument, so
        // the stack is unchanged. Labels and exception blocks move with it, so jumps still land.
        list[at] = new CodeInstruction(OpCodes.Call, ours).MoveLabelsFrom(list[at]).MoveBlocksFrom(list[at]);
        VoteHooked = true;
        return list;
    }

    private static bool VotePressed(InputAction scan)
    {
        // When disabled or unbound, this falls back to the game's own check on the scan action.
        if (!Plugin.Cfg.Enabled.Value || !Plugin.Cfg.VoteOnOwnKey.Value || Plugin.Inputs?.VoteLeave == null)
        {
            return scan.IsPressed();
        }
        // Voting is suppressed while input is blocked.
        return Plugin.Inputs.VoteLeave.IsPressed() && !Spectator.InputBlocked();
    }

    private static bool UsingOwnKey => VoteHooked && Plugin.Cfg.Enabled.Value && Plugin.Cfg.VoteOnOwnKey.Value;

    /// <summary>
    /// Matches one "Flashlight : [...]" entry, stopping at the first closing bracket or line break.
    /// </summary>
    private static readonly Regex FlashlightLine = new("Flashlight : \\[[^\\]\\n]*\\]");

    // Rewrites the end-game-early hint after the HUD has drawn it.
    private static void AfterHudUpdate(HUDManager __instance)
    {
        if (!Plugin.Cfg.Enabled.Value)
        {
            return;
        }
        TMPro.TextMeshProUGUI text = __instance.holdButtonToEndGameEarlyText;
        if (text == null || string.IsNullOrEmpty(text.text))
        {
            return;
        }
        string s = text.text;
        if (UsingOwnKey)
        {
            s = ReplaceKey(s);
        }
        s = FixSpectateEnemiesControls(s);
        // The text is assigned only when it changed, so an unchanged frame doesn't rewrite the
        // label.
        if (s != text.text)
        {
            text.text = s;
        }
    }

    // Replaces SpectateEnemies' Flashlight line with this mod's enabled controls.
    private static string FixSpectateEnemiesControls(string s)
    {
        if (!Plugin.Cfg.SEReplaceFlashlight.Value || s.IndexOf("Flashlight : [", System.StringComparison.Ordinal) < 0)
        {
            return s;
        }

        List<string> lines = new();
        if (Plugin.Cfg.VisionEnabled.Value)
        {
            lines.Add("Vision : [" + KeyName(Plugin.Inputs.Vision, "F") + "]");
        }
        if (Plugin.Cfg.CycleBackwards.Value)
        {
            lines.Add("Previous : [" + KeyName(Plugin.Inputs.Previous, "Right Button") + "]");
        }
        if (Plugin.Cfg.FreecamEnabled.Value)
        {
            lines.Add("Freecam : [" + KeyName(Plugin.Inputs.Freecam, "V") + "]");
        }
        string replacement = string.Join("\n", lines);
        // Only the first Flashlight entry is replaced. An empty replacement would leave a blank
        // line, so double line breaks are collapsed in that case.
        s = FlashlightLine.Replace(s, replacement, 1);
        return replacement.Length == 0 ? s.Replace("\n\n", "\n") : s;
    }

    private static void BeforeTip(ref string tipText)
    {
        if (UsingOwnKey && tipText != null)
        {
            tipText = ReplaceKey(tipText);
        }
    }

    private static string ReplaceKey(string s)
    {
        // The quick check matches "[R-" in any case, but only the exact forms listed below are
        // replaced.
        if (s.IndexOf("[RMB]", System.StringComparison.Ordinal) < 0 && s.IndexOf("[R-", System.StringComparison.OrdinalIgnoreCase) < 0)
        {
            return s;
        }
        string name = "[" + KeyName(Plugin.Inputs.VoteLeave, "Space") + "]";
        return s.Replace("[RMB]", name).Replace("[R-trigger]", name).Replace("[R-Trigger]", name);
    }

    // The first binding for the device type in use, as readable text.
    internal static string KeyName(InputAction action, string fallback)
    {
        // Only bindings for the active device kind are considered: gamepad paths with a
        // controller, all other paths otherwise.
        bool controller = StartOfRound.Instance != null && StartOfRound.Instance.localPlayerUsingController;
        try
        {
            foreach (InputBinding binding in action.bindings)
            {
                string path = binding.effectivePath ?? "";
                // Empty paths are skipped. The first remaining binding gives the name, without its
                // device prefix.
                if (path.StartsWith("<Gamepad>", System.StringComparison.OrdinalIgnoreCase) == controller && path.Length > 0)
                {
                    return InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
                }
            }
        }
        catch { }
        // Any exception while reading bindings also ends here.
        return fallback;
    }
}

/*
 * BepInEx entry point. Awake builds the shared logger, settings, Harmony instance and input
 * actions, installs each feature, and creates a hidden persistent object that carries the Runner
 * and the voices component. Runner calls each subsystem's Update in a fixed order, each wrapped so
 * that one failure is counted and logged without stopping the rest.
 */
namespace RefinedSpectating;

using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;


[BepInPlugin("gardero.RefinedSpectating", "Refined Spectating", "2.0.1")]
[BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("SpectateEnemy", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "gardero.RefinedSpectating";
    public const string Name = "Refined Spectating";
    public const string Version = "2.0.1";

    internal static ManualLogSource Log;
    internal static Settings Cfg;
    internal static Harmony Harmony;
    internal static Inputs Inputs;
    private static bool _lateInitDone;

    private void Awake()
    {
        // These statics are set before any Install call, since installed code such as Ghosts reads
        // Plugin.Cfg and Plugin.Log.
        Log = Logger;
        Cfg = new Settings(Config);
        Harmony = new Harmony(Guid);
        Inputs = new Inputs();

        Controls.Install(Harmony);
        CameraRig.Install();
        Vision.Install();
        Ghosts.Install();
        Freecam.Install();

        var host = new GameObject("RefinedSpectating");
        // The host survives scene loads and is hidden from the hierarchy, so the per-frame
        // components run for the whole session.
        DontDestroyOnLoad(host);
        host.hideFlags = HideFlags.HideAndDontSave;
        host.AddComponent<Runner>();
        host.AddComponent<SpectatorVoices>();

        SceneManager.sceneLoaded += OnSceneLoaded;

        Log.LogInfo(Name + " " + Version + " loaded (vote key: "
            + (Controls.VoteHooked ? "ok" : "unavailable") + ").");
    }

    private static void OnSceneLoaded(Scene s, LoadSceneMode m)
    {
        // Runs once, on the first scene load (the main menu counts).
        if (_lateInitDone) return;
        _lateInitDone = true;
        SpectateEnemiesCompat.Init(Harmony);
    }
}

internal sealed class Runner : MonoBehaviour
{
    private void Update()
    {
        // Each step has its own try, so a throwing subsystem still lets the later ones run in the
        // same frame.
        try { Spectator.Update(); }
        catch (Exception e) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("Spectator state: " + e.Message); }
        try { CameraRig.Update(); }
        catch (Exception e) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("Zoom: " + e.Message); }
        try { SpectateNet.Update(); }
        catch (Exception e) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("Spectate sharing: " + e.Message); }
        try { GhostNet.Update(); }
        catch (Exception e) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("Freecam ghost sync: " + e.Message); }
        try { SpectatorUi.Update(); }
        catch (Exception e) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("\"Watching too\" label: " + e.Message); }
        try { Vision.Update(); }
        catch (Exception e) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("Vision: " + e.Message); }
        // The last two steps swallow failures silently, without counting or logging them.
        try { SpectateEnemiesCompat.UpdateInputs(Plugin.Cfg); } catch { }
        try { DiagnosticsTelemetry.UpdateLocal(); } catch { }
    }
}

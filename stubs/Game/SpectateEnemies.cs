// Stand-in for the SpectateEnemies plug-in (SpectateEnemy.Plugin, SpectateEnemies, Spectatable): dead players
// swap between players and enemies, cycle enemies, zoom, toggle a flashlight and a menu, and see its keys in the HUD.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpectateEnemy;

[BepInPlugin("SpectateEnemy", "SpectateEnemies", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public static Inputs Inputs;

    private void Awake()
    {
        Inputs = new Inputs();
        gameObject.AddComponent<SpectateEnemies>();
        new Harmony("SpectateEnemy").Patch(AccessTools.Method(typeof(HUDManager), "Update"),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterHudUpdate)));
    }

    // The game writes the text afresh every frame, so the lines are appended every frame.
    private static void AfterHudUpdate(HUDManager __instance)
    {
        PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
        if (me == null || !me.isPlayerDead || SpectateEnemies.Instance == null) return;
        __instance.holdButtonToEndGameEarlyText.text += "\nSwap : [" + Key(Inputs.SwapKey) + "]"
            + "\nFlashlight : [" + Key(Inputs.FlashlightKey) + "]"
            + "\nZoom In : [" + Key(Inputs.ZoomInKey) + "]\nZoom Out : [" + Key(Inputs.ZoomOutKey) + "]"
            + "\nZoom : " + SpectateEnemies.Instance.ZoomLevel.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "x"
            + "\nMenu : [" + Key(Inputs.MenuKey) + "]";
    }

    private static string Key(InputAction a) =>
        InputControlPath.ToHumanReadableString(a.bindings[0].effectivePath, InputControlPath.HumanReadableStringOptions.OmitDevice);
}

public class Inputs
{
    public InputAction ZoomInKey { get; } = On("<Keyboard>/pageUp");
    public InputAction ZoomOutKey { get; } = On("<Keyboard>/pageDown");
    public InputAction FlashlightKey { get; } = On("<Mouse>/rightButton");
    public InputAction SwapKey { get; } = On("<Keyboard>/x");
    public InputAction MenuKey { get; } = On("<Keyboard>/m");

    internal static InputAction On(string path)
    {
        var a = new InputAction(path, InputActionType.Button, path);
        a.Enable();
        return a;
    }
}

public class Spectatable : MonoBehaviour
{
    public EnemyAI enemyInstance;
}

public class SpectateEnemies : MonoBehaviour
{
    private const float Distance = 4f;

    public static SpectateEnemies Instance;
    public bool SpectatingEnemies;
    public int SpectatedEnemyIndex;
    public Spectatable[] SpectatorList = new Spectatable[0];
    public float ZoomLevel = 1f;
    private bool _menuOpen;
    private readonly InputAction _next = Inputs.On("<Mouse>/leftButton");

    private static PlayerControllerB Local => GameNetworkManager.Instance?.localPlayerController;
    private static bool Dead => Local != null && Local.isPlayerDead;

    private void Awake()
    {
        Instance = this;
        Inputs keys = Plugin.Inputs;
        keys.SwapKey.performed += _ => { if (Dead) ToggleSpectatingMode(Local); };
        _next.performed += _ =>
        {
            if (Dead && SpectatingEnemies && SpectatorList.Length > 0) SpectatedEnemyIndex = (SpectatedEnemyIndex + 1) % SpectatorList.Length;
        };
        keys.ZoomInKey.performed += _ => Zoom(1f / 1.25f);
        keys.ZoomOutKey.performed += _ => Zoom(1.25f);
        keys.FlashlightKey.performed += _ =>
        {
            if (!Dead) return;
            GameObject cam = StartOfRound.Instance.spectateCamera.gameObject;
            if (cam.TryGetComponent(out Light light)) light.enabled = !light.enabled;
            else cam.AddComponent<Light>().enabled = true;
        };
        keys.MenuKey.performed += _ => { if (Dead) _menuOpen = !_menuOpen; };
        Application.onBeforeRender += PlaceCamera;
    }

    private void Zoom(float factor)
    {
        if (Dead && SpectatingEnemies) ZoomLevel = Mathf.Clamp(ZoomLevel * factor, 0.5f, 10f);
    }

    public bool IsMenuOpen() => _menuOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleSpectatingMode(PlayerControllerB player)
    {
        if (!SpectatingEnemies)
        {
            EnemyAI[] enemies = FindObjectsOfType<EnemyAI>();
            SpectatorList = new Spectatable[enemies.Length];
            for (int i = 0; i < enemies.Length; i++)
            {
                SpectatorList[i] = enemies[i].GetComponent<Spectatable>() ?? enemies[i].gameObject.AddComponent<Spectatable>();
                SpectatorList[i].enemyInstance = enemies[i];
            }
            int living = Array.FindIndex(SpectatorList, s => !s.enemyInstance.isEnemyDead);
            if (living < 0) return;
            SpectatedEnemyIndex = living;
            SpectatingEnemies = true;
            return;
        }
        SpectatingEnemies = false;
        PlayerControllerB first = Array.Find(StartOfRound.Instance.allPlayerScripts, p => p != player && !p.isPlayerDead && p.isPlayerControlled);
        if (first == null) return;
        player.spectatedPlayerScript = first;
        player.SetSpectatedPlayerEffects(false);
    }

    // Puts the pivot on the watched enemy's middle and the camera ZoomLevel times a distance behind it.
    private void PlaceCamera()
    {
        if (!SpectatingEnemies || !Dead || SpectatedEnemyIndex >= SpectatorList.Length) return;
        Spectatable s = SpectatorList[SpectatedEnemyIndex];
        if (s == null || s.enemyInstance == null) return;
        Renderer body = s.enemyInstance.GetComponentInChildren<Renderer>();
        Transform pivot = Local.spectateCameraPivot;
        pivot.position = body != null ? body.bounds.center : s.enemyInstance.transform.position + Vector3.up;
        Transform cam = StartOfRound.Instance.spectateCamera.transform;
        cam.position = pivot.position - pivot.forward * (ZoomLevel * Distance);
        cam.LookAt(pivot.position);
    }
}

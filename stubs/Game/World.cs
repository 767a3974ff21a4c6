// The game stand-in's round: the scene the game would load, built plainly in code. Four players, the round
// and HUD objects, the spectate camera, the input actions, and walls, doors and enemies on command.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Game;

/// <summary>
/// Builds the round the game's scene would hold, in plain code: Inputs sets the key bindings, and
/// Build makes the round, the HUD texts and one player per name, with slot i owned by client i and
/// the localClient slot as the local player, so localClient must be below the four names. Wall puts
/// a box collider on the wall or door layer, and Enemy spawns an enemy sized by its body bounds and
/// keeps it in Enemies by id.
/// </summary>
internal static class World
{
    public static readonly string[] Names = { "Alice", "Carl", "Dana", "Evan" };
    public const float GameFov = 66f;
    public const int WallLayer = 8, DoorLayer = 9;

    public static StartOfRound Round;
    public static HUDManager Hud;
    public static readonly Dictionary<ulong, EnemyAI> Enemies = new();

    public static void Inputs()
    {
        var actions = new InputActionAsset();
        actions.AddAction("Move", InputActionType.Value, "<Keyboard>/wasd");
        actions.AddAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift");
        actions.AddAction("ActivateItem", InputActionType.Button, "<Mouse>/leftButton");
        actions.AddAction("Interact", InputActionType.Button, "<Keyboard>/e");
        actions.AddAction("PingScan", InputActionType.Button, "<Mouse>/rightButton");
        actions.Enable();
        InputSystem.actions = actions;
        // The shaders the game has loaded.
        new Shader("HDRP/Lit");
        new Shader("HDRP/Unlit");
    }

    public static void Build(ulong localClient)
    {
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        var cam = new GameObject("SpectateCamera").AddComponent<Camera>();
        cam.fieldOfView = GameFov;
        Round.spectateCamera = cam;

        var canvas = new GameObject("Systems/UI/Canvas", typeof(RectTransform)).AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        Hud = canvas.gameObject.AddComponent<HUDManager>();
        Hud.spectatingPlayerText = Text(canvas.transform, "SpectatingPlayerText", 960f, 100f);
        Hud.holdButtonToEndGameEarlyText = Text(canvas.transform, "HoldButtonToEndGameEarlyText", 1500f, 300f);
        Hud.holdButtonToEndGameEarlyVotesText = Text(canvas.transform, "HoldButtonToEndGameEarlyVotesText", 1500f, 250f);
        Hud.spectatorTipText = Text(canvas.transform, "SpectatorTipText", 960f, 200f);
        var boxes = new GameObject("SpectateBoxesContainer", typeof(RectTransform));
        boxes.transform.SetParent(canvas.transform, false);
        boxes.transform.localPosition = new Vector3(100f, 900f, 0f);
        Hud.SpectateBoxesContainer = boxes.transform;

        var players = new PlayerControllerB[Names.Length];
        for (int i = 0; i < players.Length; i++)
        {
            var body = new GameObject(Names[i], typeof(NetworkObject));
            body.transform.position = new Vector3(i * 3f, 0f, 0f);
            var net = body.GetComponent<NetworkObject>();
            net.NetworkObjectId = (ulong)(100 + i);
            net.OwnerClientId = (ulong)i;
            net.Spawn();
            PlayerControllerB p = players[i] = body.AddComponent<PlayerControllerB>();
            p.playerUsername = Names[i];
            p.isPlayerControlled = true;
            var tag = new GameObject("PlayerUsernameCanvas", typeof(RectTransform));
            tag.transform.SetParent(body.transform, false);
            tag.transform.localPosition = new Vector3(0f, 2.2f, 0f);
            tag.transform.localScale = Vector3.one * 0.01f;
            p.usernameCanvas = tag.AddComponent<Canvas>();
            p.usernameCanvas.renderMode = RenderMode.WorldSpace;
            Text(tag.transform, "Username", 0f, 0f).text = Names[i];
            p.spectateCameraPivot = new GameObject("SpectateCameraPivot").transform;
            p.spectateCameraPivot.SetParent(body.transform, true);
            p.quickMenuManager = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
            var light = new GameObject("NightVision").AddComponent<Light>();
            light.transform.SetParent(body.transform, false);
            light.type = LightType.Point;
            light.intensity = 366.9f;
            light.range = 12f;
            light.enabled = false;
            p.nightVision = light;
            var voice = new GameObject("Voice", typeof(AudioSource), typeof(AudioReverbFilter), typeof(AudioEchoFilter),
                typeof(AudioHighPassFilter), typeof(AudioLowPassFilter));
            voice.transform.SetParent(body.transform, false);
            p.currentVoiceChatAudioSource = voice.GetComponent<AudioSource>();
            p.SetVoiceEffects();
        }
        Round.allPlayerScripts = players;
        GameNetworkManager.Instance.localPlayerController = players[(int)localClient];
    }

    private static TextMeshProUGUI Text(Transform parent, string name, float x, float y)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(x, y, 0f);
        var t = go.GetComponent<TextMeshProUGUI>();
        t.text = "";
        t.fontSize = 30f;
        return t;
    }

    public static void Wall(Vector3 at, Vector3 size, bool door)
    {
        var go = new GameObject(door ? "Door" : "Wall");
        go.transform.position = at;
        var box = new GameObject("Collider", typeof(BoxCollider));
        box.transform.SetParent(go.transform, false);
        box.layer = door ? DoorLayer : WallLayer;
        box.GetComponent<BoxCollider>().size = size;
        if (door) go.AddComponent<DoorLock>();
    }

    public static void Enemy(ulong id, string name, Vector3 at, float size)
    {
        var go = new GameObject(name, typeof(NetworkObject));
        go.transform.position = at;
        var net = go.GetComponent<NetworkObject>();
        net.NetworkObjectId = id;
        net.Spawn();
        EnemyAI enemy = go.AddComponent<EnemyAI>();
        enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemy.enemyType.enemyName = name;
        var body = new GameObject("Body", typeof(SkinnedMeshRenderer));
        body.transform.SetParent(go.transform, false);
        body.GetComponent<SkinnedMeshRenderer>().bounds = new Bounds(at + Vector3.up * size / 2f, Vector3.one * size);
        Enemies[id] = enemy;
    }
}

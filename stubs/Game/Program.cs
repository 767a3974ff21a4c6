// The game stand-in (the start): loads the plug-ins from <game folder>/BepInEx/plugins as BepInEx does, builds
// a plain round, runs frames at 60 a second of the clock, and takes typed commands from standard input
// (listed in README.md). `screen` prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace Game;

internal static class Program
{
    private const float FrameTime = 1f / 60f;
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static double _nextFrame;

    private static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        string folder = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "game";
        ushort host = Port(args, "--host"), join = Port(args, "--join");
        Paths.GameRootPath = System.IO.Path.GetFullPath(folder);
        World.Inputs();

        var netObject = new GameObject("NetworkManager", typeof(UnityTransport));
        var nm = netObject.AddComponent<NetworkManager>();
        var transport = netObject.GetComponent<UnityTransport>();
        nm.NetworkConfig.NetworkTransport = transport;
        transport.SetConnectionData("127.0.0.1", join != 0 ? join : host);
        if (join != 0) nm.StartClient();
        else nm.StartHost();
        Console.WriteLine("[Game] local client " + nm.LocalClientId);

        if (args.Contains("--spectate-enemies")) Load(typeof(SpectateEnemy.Plugin));
        // Only the plug-ins folder's own dlls are scanned, in the order the file system lists
        // them, whereas BepInEx also searches its subfolders and orders plug-ins by their declared
        // dependencies.
        foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll"))
            foreach (Type t in Assembly.LoadFrom(dll).GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null) Load(t);
        SceneManager.LoadScene("MainMenu");

        World.Build(nm.LocalClientId);
        // The host's list of who plays which slot: a client's local player is the slot of its id.
        nm.OnClientConnectedCallback += id => World.Round.ClientPlayerList[id] = (int)id;
        nm.OnClientDisconnectCallback += id => World.Round.ClientPlayerList.Remove(id);
        SceneManager.LoadScene("SampleSceneRelay");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith('#')) continue;
            if (w[0] == "quit") break;
            try { Run(w); }
            catch (Exception e) { Console.WriteLine("[Game] " + line + ": " + e.Message); }
            Console.Out.Flush();
        }
        nm.Shutdown();
        return 0;
    }

    private static ushort Port(string[] args, string name)
    {
        int at = Array.IndexOf(args, name);
        return at >= 0 ? ushort.Parse(args[at + 1]) : (ushort)0;
    }

    // Adds the plug-in to a hidden object (its Awake runs) and registers it, as BepInEx's chainloader does.
    private static void Load(Type type)
    {
        // Each plug-in gets its own hidden object named after its type, while BepInEx adds all
        // plug-ins as components of one shared manager object; the PluginInfo here also carries
        // only the instance, without the metadata BepInEx fills in.
        var host = new GameObject(type.FullName) { hideFlags = HideFlags.HideAndDontSave };
        var plugin = (BaseUnityPlugin)host.AddComponent(type);
        var meta = type.GetCustomAttribute<BepInPlugin>();
        Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Instance = plugin };
    }

    private static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            double now = Clock.Elapsed.TotalSeconds;
            if (_nextFrame > now) Thread.Sleep(TimeSpan.FromSeconds(_nextFrame - now));
            _nextFrame = Math.Max(_nextFrame, now) + FrameTime;
            PlayerLoopStub.RunFrame(FrameTime);
        }
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 V(string[] w, int at) => new(F(w[at]), F(w[at + 1]), F(w[at + 2]));
    private static PlayerControllerB P(string s) => World.Round.allPlayerScripts[int.Parse(s)];
    private static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;

    private static void Run(string[] w)
    {
        switch (w[0])
        {
            case "frames": Frames(int.Parse(w[1])); break;
            case "seconds": Frames((int)Math.Round(F(w[1]) * 60f)); break;
            case "kill": P(w[1]).KillPlayer(); break;
            case "revive": P(w[1]).Revive(); break;
            case "place":
                P(w[1]).transform.position = V(w, 2);
                P(w[1]).transform.rotation = Quaternion.Euler(0f, w.Length > 5 ? F(w[5]) : 0f, 0f);
                if (w.Length > 6) P(w[1]).isInsideFactory = w[6] == "inside";
                break;
            case "wall": World.Wall(V(w, 1), V(w, 4), false); break;
            case "door": World.Wall(V(w, 1), V(w, 4), true); break;
            case "enemy": World.Enemy(ulong.Parse(w[1]), w[2], V(w, 3), F(w[6])); break;
            case "enemy-dies": World.Enemies[ulong.Parse(w[1])].isEnemyDead = true; break;
            case "press": InputSystem.PressPath(w[1]); Frames(1); InputSystem.ReleasePath(w[1]); break;
            case "hold": InputSystem.PressPath(w[1]); break;
            case "release": InputSystem.ReleasePath(w[1]); break;
            case "wheel":
                InputSystem.SetVector("<Mouse>/scroll", new Vector2(0f, F(w[1]) * 120f));
                Frames(1);
                InputSystem.SetVector("<Mouse>/scroll", Vector2.zero);
                break;
            case "move": InputSystem.SetVector("<Keyboard>/wasd", new Vector2(F(w[1]), F(w[2]))); break;
            case "look":
                Me.lookYaw += F(w[1]);
                Me.lookPitch = Mathf.Clamp(Me.lookPitch + F(w[2]), -85f, 85f);
                if (!Me.isPlayerDead) Me.transform.rotation = Quaternion.Euler(0f, Me.lookYaw, 0f);
                break;
            case "chat": Me.isTypingChat = w[1] == "open"; break;
            case "controller": World.Round.localPlayerUsingController = w[1] == "on"; break;
            case "inject":
                NetworkManager.Singleton.CustomMessagingManager.InjectNamedMessage(w[1], ulong.Parse(w[2]), Convert.FromHexString(w[3]));
                break;
            case "screen": Screen(); break;
            default: Console.WriteLine("[Game] unknown command: " + w[0]); break;
        }
    }

    private static string N(float f) => f.ToString("0.00", CultureInfo.InvariantCulture);

    // What a player would see: the camera, the HUD's visible texts, and what is drawn in the world.
    private static void Screen()
    {
        Camera cam = World.Round.spectateCamera;
        Console.WriteLine($"== screen frame {Time.frameCount}");
        Console.WriteLine($"camera {cam.transform.position} forward {cam.transform.forward} fov {N(cam.fieldOfView)}");
        PlayerControllerB watched = Me.isPlayerDead ? Me.spectatedPlayerScript : null;
        Console.WriteLine("watching " + (watched != null ? watched.playerUsername : "-"));
        foreach (TextMeshProUGUI t in World.Hud.GetComponentsInChildren<TextMeshProUGUI>())
            if (t.enabled && t.text.Length > 0 && t.alpha > 0f)
                Console.WriteLine($"hud {t.name} \"{t.text.Replace("\n", "\\n")}\" alpha {N(t.alpha)}");
        Console.WriteLine("votes " + World.Hud.votesForShipToLeaveEarly);
        Type api = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("RefinedSpectating.RefinedSpectatingApi")).FirstOrDefault(t => t != null);
        if (api != null)
        {
            var player = (PlayerControllerB)api.GetProperty("SpectatedPlayer").GetValue(null);
            Console.WriteLine($"api spectating {api.GetProperty("IsSpectating").GetValue(null)} player {(player != null ? player.playerUsername : "-")} camera {api.GetProperty("CameraPosition").GetValue(null)}");
        }
        foreach (Light l in Resources.FindObjectsOfTypeAll<Light>())
            if (l.enabled && l.gameObject.activeInHierarchy)
                Console.WriteLine($"light {l.name} intensity {N(l.intensity)} range {N(l.range)} at {l.transform.position}");
        foreach (Volume v in Resources.FindObjectsOfTypeAll<Volume>())
            if (v.enabled && v.profile != null && v.profile.TryGet(out ColorAdjustments ca) && v.profile.TryGet(out LiftGammaGain lgg))
                Console.WriteLine($"volume {v.name} weight {N(v.weight)} postExposure {N(ca.postExposure.value)} lift {lgg.lift.value}");
        foreach (PlayerControllerB p in World.Round.allPlayerScripts)
        {
            GameObject v = p.currentVoiceChatAudioSource.gameObject;
            var hp = v.GetComponent<AudioHighPassFilter>();
            var lp = v.GetComponent<AudioLowPassFilter>();
            Console.WriteLine($"voice {p.playerUsername} reverb {On(v.GetComponent<AudioReverbFilter>().enabled)} echo {On(v.GetComponent<AudioEchoFilter>().enabled)}"
                + $" highpass {On(hp.enabled)} {hp.cutoffFrequency:0} lowpass {On(lp.enabled)} {lp.cutoffFrequency:0}");
        }
        foreach (MeshRenderer r in Resources.FindObjectsOfTypeAll<MeshRenderer>())
            if (r.enabled && r.gameObject.activeInHierarchy)
                Console.WriteLine($"drawn {Path(r.transform)} at {r.transform.position} alpha {N(Alpha(r.sharedMaterial))}");
        foreach (TextMeshProUGUI t in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
            if (t.enabled && t.gameObject.activeInHierarchy && t.GetComponentInParent<HUDManager>() == null && t.GetComponentInParent<PlayerControllerB>() == null)
                Console.WriteLine($"label {Path(t.transform)} \"{t.text}\" alpha {N(t.alpha)} at {t.transform.position}");
        Console.WriteLine("== end");
    }

    private static string On(bool b) => b ? "on" : "off";
    private static string Path(Transform t) => t.parent != null ? Path(t.parent) + "/" + t.name : t.name;
    private static float Alpha(Material m) =>
        m == null ? 0f : m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor").a : m.HasProperty("_UnlitColor") ? m.GetColor("_UnlitColor").a : 1f;
}

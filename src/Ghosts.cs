/*
 * Draws, just before each frame renders, a translucent ball-and-arrow marker with a tinted name
 * tag for each dead player that GhostNet has a pose for and that is flying in freecam, plus an
 * optional moving preview marker. RenderInner first checks that the local player is dead and the
 * feature is on, and loads a shader and meshes once through EnsureAssets. It then passes each
 * sampled pose to Drive, which creates the marker on first flight, eases its alpha, dims it behind
 * walls and with distance, and hands the final alpha to Apply. Markers that are not driven in a
 * frame fade out and are destroyed after five seconds unseen.
 */
namespace RefinedSpectating;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

// The world-space markers a dead player sees where other freecam-spectating
// players are: a ball and an arrow pointing where they look, with a name tag.
internal static class Ghosts
{
    /// <summary>
    /// A full 0-to-1 fade takes FadeTime or WallFadeTime seconds, because each step is dt divided
    /// by them. WallCheckGap is both the spacing between wall raycasts and the cap on dt.
    /// </summary>
    private const float FadeTime = 0.5f, WallFadeTime = 0.35f, WallCheckGap = 0.1f;
    private const float BallAlpha = 0.38f, ArrowAlpha = 0.75f, ModelScale = 0.8f;

    private static Mesh _ballMesh, _arrowMesh;
    private static Shader _shader;
    /// <summary>
    /// _assetsTried and _assetsFailed make asset loading a one-shot: after the first attempt it
    /// never runs again, and a failure keeps ghosts off for the rest of the session.
    /// </summary>
    private static bool _shaderIsLit, _assetsTried, _assetsFailed;

    /// <summary>
    /// Reset to zero at the start of every render pass, then raised by Apply once for each marker
    /// drawn with visible alpha.
    /// </summary>
    public static int Visible { get; private set; }

    private sealed class Ghost
    {
        public GameObject Root;
        public MeshRenderer Ball, Arrow;
        public Material BallMat, ArrowMat;
        public Transform NameRoot;
        public TextMeshProUGUI Name;
        public Vector3 NameScale;
        public Color Tint;
        /// <summary>
        /// Alpha is the flight fade and Wall the eased 0–1 occlusion amount. WallRaw holds the last
        /// raycast result. NextWallCheck and LastSeen are stamps from realtimeSinceStartup.
        /// </summary>
        public float Alpha, Wall, NextWallCheck, LastSeen;
        public bool WallRaw;
    }

    private const float NameHeight = 0.2f, NameBehindWalls = 0.82f;

    private static readonly Dictionary<int, Ghost> All = new();
    /// <summary>
    /// Scratch key list reused each frame, because All cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<int> Remove = new();
    private const int PreviewIndex = -100; // never a real player, so no clash

    public static void Install()
    {
        // onBeforeRender fires after the frame's Update and LateUpdate work, so markers are placed
        // as late as possible before drawing.
        Application.onBeforeRender += Render;
    }

    private static void Render()
    {
        // An exception is counted and optionally logged instead of escaping into Unity's render
        // callback; the next frame simply tries again.
        try { RenderInner(); }
        catch (Exception e)
        {
            DiagnosticsTelemetry.Errors++;
            if (Plugin.Cfg.DebugLog.Value) Plugin.Log.LogWarning("Freecam ghosts: " + e);
        }
    }

    private static void RenderInner()
    {
        var cfg = Plugin.Cfg;
        var start = StartOfRound.Instance;
        var me = Spectator.Local();
        bool active = cfg.Enabled.Value && cfg.GhostsEnabled.Value
            && start != null && me != null && me.isPlayerDead && start.spectateCamera != null;
        Visible = 0;
        // Hiding zeroes alpha but keeps the markers, so when ghosts return they fade back in from
        // nothing.
        if (!active) { HideAll(); return; }
        if (!EnsureAssets()) return;

        float now = Time.realtimeSinceStartup;
        // Capping dt at 0.1 s keeps a hitch from skipping a fade: after a 0.5 s stall, alpha moves
        // by 0.1 / 0.5 = 0.2 rather than all the way.
        float dt = Mathf.Min(Time.unscaledDeltaTime, WallCheckGap);
        Transform cam = start.spectateCamera.transform;

        foreach (var kv in GhostNet.Poses)
        {
            int idx = kv.Key;
            // A pose counts as flying only if that player is known to be watching in freecam and
            // its pose data is fresh.
            bool flying = SpectateNet.Others.TryGetValue(idx, out WatchState s)
                && s.Kind == WatchKind.Freecam && GhostNet.Fresh(idx);
            var player = SpectateNet.PlayerAt(idx);
            if (player == null || !player.isPlayerDead) flying = false;
            // A pose with no sample is not driven, so its LastSeen stays old and the fade-out loop
            // below picks it up.
            if (!GhostNet.Sample(idx, out Vector3 pos, out Quaternion rot)) continue;
            Drive(idx, player != null ? player.playerUsername : "Spectator", pos, rot, flying, cam, dt, now);
        }

        if (cfg.PreviewUi.Value)
        {
            PreviewPose(cam, now, out Vector3 pos, out Quaternion rot, out bool flying);
            Drive(PreviewIndex, "Preview Bob", pos, rot, flying, cam, dt, now);
        }

        Remove.Clear();
        foreach (var kv in All)
        {
            var g = kv.Value;
            // Drive stamps LastSeen with this same now value, so exact equality finds the markers
            // already handled this frame.
            if (g.LastSeen == now) continue;
            g.Alpha = Mathf.MoveTowards(g.Alpha, 0f, dt / FadeTime);
            Apply(g, cam, g.Alpha);
            // A marker is dropped only once it is fully faded and has been unseen for over five
            // seconds, so a short gap in samples reuses it.
            if (g.Alpha <= 0f && now - g.LastSeen > 5f) Remove.Add(kv.Key);
        }
        foreach (var key in Remove) { Destroy(All[key]); All.Remove(key); }
    }

    private static void Drive(int idx, string name, Vector3 pos, Quaternion rot, bool flying,
        Transform cam, float dt, float now)
    {
        var cfg = Plugin.Cfg;
        // A Root that Unity has destroyed compares equal to null and is rebuilt. A marker only
        // comes into being while its player is flying.
        if (!All.TryGetValue(idx, out Ghost g) || g.Root == null)
        {
            if (!flying) return;
            g = Create(idx, name);
            if (g == null) return;
            All[idx] = g;
        }

        g.LastSeen = now;
        g.Root.transform.SetPositionAndRotation(pos, rot);
        if (g.Name != null && g.Name.text != name) g.Name.text = name;
        // At 60 fps dt is about 0.0167, so each frame moves alpha by about 0.033 and a full fade
        // takes 0.5 s.
        g.Alpha = Mathf.MoveTowards(g.Alpha, flying ? 1f : 0f, dt / FadeTime);

        // The wall test only runs a few times a second: a Linecast per ghost
        // per rendered frame is the kind of thing that steals FPS for nothing.
        if (now >= g.NextWallCheck)
        {
            g.NextWallCheck = now + WallCheckGap;
            // Any non-trigger collider on the wall mask between the camera and the ghost counts as
            // a wall.
            g.WallRaw = Physics.Linecast(cam.position, pos, WallMask(), QueryTriggerInteraction.Ignore);
        }
        g.Wall = Mathf.MoveTowards(g.Wall, g.WallRaw ? 1f : 0f, dt / WallFadeTime);

        float d = Vector3.Distance(cam.position, pos);
        // Distance factor: 1 up to a, then falling linearly to 0 at the hide distance. With fade
        // start 30 and hide 40, d = 35 gives 0.5. If fade start exceeds the hide distance, a
        // becomes hide − 0.1.
        float a = Mathf.Min(cfg.GhostFadeStart.Value, cfg.GhostHideDistance.Value - WallCheckGap);
        float dist = 1f - Mathf.Clamp01(Mathf.InverseLerp(a, cfg.GhostHideDistance.Value, d));
        // With Wall at 1 the multiplier equals the GhostBehindWalls setting; with Wall at 0 it is
        // 1.
        float wall = Mathf.Lerp(1f, cfg.GhostBehindWalls.Value, g.Wall);
        Apply(g, cam, g.Alpha * dist * wall);

        if (g.NameRoot != null)
        {
            g.NameRoot.position = pos + Vector3.up * NameHeight;
            // The tag's forward axis points at the camera, using the camera's up, so the tag
            // billboards toward the viewer.
            g.NameRoot.rotation = Quaternion.LookRotation(cam.position - g.NameRoot.position, cam.up);
            // grow the tag with distance so the name stays readable
            float grow = Mathf.Clamp(d / 10f, 1f, 2.5f);
            // The grow factor is 1 at 5 m, 2 at 20 m and 2.5 from 25 m onward. Behind walls it is
            // further eased down toward 0.82.
            g.NameRoot.localScale = g.NameScale * grow * Mathf.Lerp(1f, NameBehindWalls, g.Wall);
        }
    }

    private static void Apply(Ghost g, Transform cam, float a)
    {
        // Below 0.002 the root is turned off, which skips drawing and keeps the marker out of
        // Visible.
        bool show = a > 0.002f;
        if (g.Root.activeSelf != show) g.Root.SetActive(show);
        if (!show) return;
        Visible++;
        SetAlpha(g.BallMat, g.Tint, BallAlpha * a);
        SetAlpha(g.ArrowMat, g.Tint, ArrowAlpha * a);
        // The name takes the full alpha, while the ball and arrow are scaled down to 0.38 and 0.75
        // of it.
        if (g.Name != null) g.Name.alpha = a;
    }

    private static void Destroy(Ghost g)
    {
        // The materials are ours (new Material(shader)), every copy counts.
        if (g.BallMat != null) UnityEngine.Object.Destroy(g.BallMat);
        if (g.ArrowMat != null) UnityEngine.Object.Destroy(g.ArrowMat);
        if (g.Name != null && g.Name.fontMaterial != null) UnityEngine.Object.Destroy(g.Name.fontMaterial);
        if (g.Root != null) UnityEngine.Object.Destroy(g.Root);
    }

    private static void HideAll()
    {
        foreach (var g in All.Values)
        {
            g.Alpha = 0f;
            if (g.Root != null && g.Root.activeSelf) g.Root.SetActive(false);
        }
    }

    private static Ghost Create(int idx, string name)
    {
        var g = new Ghost { Tint = TintFor(idx) };
        g.Root = new GameObject("RS_FreecamGhost_" + idx);
        // DontDestroyOnLoad keeps markers across scene loads, and HideAndDontSave keeps them out
        // of the hierarchy and out of scene saving.
        UnityEngine.Object.DontDestroyOnLoad(g.Root);
        g.Root.hideFlags = HideFlags.HideAndDontSave;

        g.BallMat = MakeMaterial(g.Tint);
        g.ArrowMat = MakeMaterial(g.Tint);
        // No collider anywhere: a solid ball or arrow is a wall a living player
        // can get stuck on.
        g.Ball = Part(g.Root.transform, "Ball", _ballMesh, g.BallMat);
        g.Arrow = Part(g.Root.transform, "Arrow", _arrowMesh, g.ArrowMat);
        MakeName(g, name);
        // Created inactive; Apply turns it on once its alpha becomes visible.
        g.Root.SetActive(false);
        return g;
    }

    private static MeshRenderer Part(Transform parent, string name, Mesh mesh, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        // The 0.8 scale goes on each part rather than the root, so the name tag under the root
        // keeps its own size.
        go.transform.localScale = Vector3.one * ModelScale;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return r;
    }

    // A copy of the game's own username tag: colour is the only thing we decide.
    private static void MakeName(Ghost g, string name)
    {
        try
        {
            NameTemplate(out Canvas canvas);
            if (canvas == null) return;

            // worldPositionStays keeps the copy's world placement. Its local scale is then set to
            // the template's world scale, which Drive later multiplies by the grow factor.
            var copy = UnityEngine.Object.Instantiate(canvas.gameObject);
            copy.name = "Name";
            copy.transform.SetParent(g.Root.transform, true);
            g.NameRoot = copy.transform;
            g.NameScale = canvas.transform.lossyScale;
            copy.transform.localScale = g.NameScale;
            copy.SetActive(true);

            // Every child object, canvas and canvas group is forced on and opaque, since the
            // copied template may have parts switched off or faded.
            foreach (var t in copy.GetComponentsInChildren<Transform>(true))
                t.gameObject.SetActive(true);
            foreach (var c in copy.GetComponentsInChildren<Canvas>(true))
                c.enabled = true;
            foreach (var cg in copy.GetComponentsInChildren<CanvasGroup>(true))
                cg.alpha = 1f;
            // The first text component becomes the name; any others are blanked so only one label
            // shows.
            foreach (var t in copy.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                if (g.Name == null) g.Name = t;
                else t.text = "";
            }

            if (g.Name == null) return;
            g.Name.gameObject.SetActive(true);
            g.Name.enabled = true;
            g.Name.text = name;
            g.Name.color = g.Tint;

            // Keep this material local and disable the depth test so
            // freecam ghost names stay visible through walls.
            var mat = new Material(g.Name.fontMaterial);
            mat.SetFloat("unity_GUIZTestMode", (float)UnityEngine.Rendering.CompareFunction.Always);
            g.Name.fontMaterial = mat;
        }
        catch (Exception e)
        {
            // On failure the marker keeps going without a tag; Drive and Apply check NameRoot and
            // Name for null.
            if (Plugin.Cfg.DebugLog.Value) Plugin.Log.LogWarning("Ghost name tag: " + e.Message);
        }
    }

    private static void NameTemplate(out Canvas canvas)
    {
        canvas = null;
        var start = StartOfRound.Instance;
        if (start == null) return;
        // The first player script that has a username canvas serves as the template.
        foreach (var p in start.allPlayerScripts)
            if (p != null && p.usernameCanvas != null) { canvas = p.usernameCanvas; return; }
    }

    private static Color TintFor(int idx)
    {
        // Golden-ratio hue steps: every player gets a clearly different tint.
        float hue = Mathf.Repeat(Math.Abs(idx) * 0.618034f + 0.08f, 1f);
        var c = Color.HSVToRGB(hue, 0.28f, 1f);
        c.a = 1f;
        return c;
    }

    private static Material MakeMaterial(Color tint)
    {
        var m = new Material(_shader);
        HDMaterial.SetSurfaceType(m, transparent: true);
        m.SetFloat("_BlendMode", 0f);
        m.SetFloat("_ZTestTransparent", (float)UnityEngine.Rendering.CompareFunction.Always); // show behind walls
        // No depth write, so overlapping translucent parts don't cut each other out.
        m.SetFloat("_TransparentZWrite", 0f);
        m.SetFloat("_EnableFogOnTransparent", 0f);
        m.SetFloat("_DoubleSidedEnable", 0f);
        if (_shaderIsLit)
        {
            m.SetFloat("_Smoothness", 0.55f);
            m.SetFloat("_Metallic", 0f);
            // Only the Lit shader gets emission: the tint scaled by the GhostGlow setting.
            m.SetColor("_EmissiveColor", new Color(tint.r, tint.g, tint.b) * Plugin.Cfg.GhostGlow.Value);
        }
        // Lets HDRP update the material's keywords and passes to match the properties set above.
        HDMaterial.ValidateMaterial(m);
        // Starts fully transparent; Apply sets the real alpha every frame.
        SetAlpha(m, tint, 0f);
        return m;
    }

    private static void SetAlpha(Material m, Color tint, float a)
    {
        if (m == null) return;
        var c = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(a));
        // Lit and Unlit keep their colour under different property names; alpha is clamped to 0–1
        // either way.
        if (_shaderIsLit) m.SetColor("_BaseColor", c);
        else m.SetColor("_UnlitColor", c);
    }

    private static Shader FindShader(string name)
    {
        var s = Shader.Find(name);
        if (s != null) return s;
        // Mod assemblies may not resolve HDRP shaders: search the loaded list.
        foreach (var candidate in Resources.FindObjectsOfTypeAll<Shader>())
            if (candidate != null && candidate.name == name) return candidate;
        return null;
    }

    private static bool EnsureAssets()
    {
        if (_assetsFailed) return false;
        if (_assetsTried) return true;
        _assetsTried = true;
        try
        {
            // Lit first, Unlit as a fallback.
            _shader = FindShader("HDRP/Lit");
            _shaderIsLit = _shader != null;
            if (_shader == null) _shader = FindShader("HDRP/Unlit");
            if (_shader == null) { _assetsFailed = true; Plugin.Log.LogWarning("Freecam ghosts unavailable: no usable shader found."); return false; }

            // Optional model: a ghost.obj next to the mod with "Ball" and
            // "Arrow" objects.
            string obj = Path.Combine(Path.GetDirectoryName(typeof(Ghosts).Assembly.Location) ?? "", "ghost.obj");
            // An obj file that lacks either a Ball or an Arrow group also falls back to the
            // built-in shapes. A parse exception lands in the catch and disables ghosts.
            if (File.Exists(obj) && LoadObj(obj, out _ballMesh, out _arrowMesh))
                Plugin.Log.LogInfo("Freecam ghost model loaded.");
            else
            {
                Fallback(out _ballMesh, out _arrowMesh);
                Plugin.Log.LogInfo("ghost.obj not found next to the mod, using a simple ghost shape instead.");
            }
            return true;
        }
        catch (Exception e)
        {
            _assetsFailed = true;
            Plugin.Log.LogWarning("Freecam ghosts unavailable: " + e.Message);
            return false;
        }
    }

    private static bool LoadObj(string path, out Mesh ball, out Mesh arrow)
    {
        ball = arrow = null;
        var verts = new List<Vector3>();
        var faces = new Dictionary<string, List<int[]>>(StringComparer.OrdinalIgnoreCase);
        // Faces that come before any o or g line go to Ball.
        string obj = "Ball";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            // Blank lines, one-character lines and # comments are skipped; any keyword other than
            // o, g, v and f is ignored.
            if (line.Length < 2 || line[0] == '#') continue;
            string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (p[0])
            {
                case "o":
                case "g":
                    obj = p.Length > 1 ? p[1] : obj;
                    break;
                case "v":
                    verts.Add(new Vector3(F(p[1]), F(p[2]), F(p[3])));
                    break;
                case "f":
                    var idx = new int[p.Length - 1];
                    for (int i = 1; i < p.Length; i++)
                    {
                        int s = p[i].IndexOf('/');
                        // Only the vertex index before the first slash is read; texture and normal
                        // indices are dropped.
                        int vi = int.Parse(s < 0 ? p[i] : p[i].Substring(0, s), CultureInfo.InvariantCulture);
                        // OBJ indices are 1-based, and negative ones count back from the vertices
                        // read so far: −1 with 10 vertices gives 9.
                        idx[i - 1] = vi > 0 ? vi - 1 : verts.Count + vi;
                    }
                    if (!faces.TryGetValue(obj, out var list)) faces[obj] = list = new List<int[]>();
                    list.Add(idx);
                    break;
            }
        }
        if (!faces.TryGetValue("Ball", out var ballFaces) || !faces.TryGetValue("Arrow", out var arrowFaces)) return false;
        // Fan-triangulated with unshared vertices, so each face is flat-shaded.
        ball = Build("RS_GhostBall", verts, ballFaces);
        arrow = Build("RS_GhostArrow", verts, arrowFaces);
        return true;
    }

    private static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static Mesh Build(string name, List<Vector3> verts, List<int[]> faces)
    {
        var pts = new List<Vector3>();
        var tris = new List<int>();
        foreach (var f in faces)
            for (int i = 1; i + 1 < f.Length; i++)
            {
                tris.Add(pts.Count); pts.Add(verts[f[0]]);
                tris.Add(pts.Count); pts.Add(verts[f[i]]);
                tris.Add(pts.Count); pts.Add(verts[f[i + 1]]);
            }
        var m = new Mesh { name = name };
        m.SetVertices(pts);
        m.SetTriangles(tris, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    private static void Fallback(out Mesh ball, out Mesh arrow)
    {
        var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The unit sphere (radius 0.5) becomes radius 0.15. The cube becomes a thin bar from z
        // 0.045 to 0.495 that pokes forward out of the ball, before the 0.8 part scale.
        ball = Scaled(sphere.GetComponent<MeshFilter>().sharedMesh, new Vector3(0.3f, 0.3f, 0.3f), Vector3.zero);
        arrow = Scaled(cube.GetComponent<MeshFilter>().sharedMesh, new Vector3(0.024f, 0.024f, 0.45f), new Vector3(0f, 0f, 0.27f));
        // The temporary primitives, colliders included, are removed; the meshes kept are new ones
        // built by Scaled.
        UnityEngine.Object.Destroy(sphere);
        UnityEngine.Object.Destroy(cube);
    }

    private static Mesh Scaled(Mesh src, Vector3 scale, Vector3 offset)
    {
        // Mesh.vertices returns a copy, so the primitive's shared mesh is left untouched.
        var verts = src.vertices;
        for (int i = 0; i < verts.Length; i++)
            verts[i] = Vector3.Scale(verts[i], scale) + offset;
        var m = new Mesh { vertices = verts, triangles = src.triangles };
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    private static int _wallMask = -1;

    private static int WallMask()
    {
        // −1 marks the mask as not yet computed; once set, it is cached for the session.
        if (_wallMask == -1)
        {
            var start = StartOfRound.Instance;
            _wallMask = (start != null ? start.collidersAndRoomMaskAndDefault : 1107298561) | (1 << 9);
        }
        return _wallMask;
    }

    // === preview ================================================

    // Something to look at while tuning the settings: circles the camera,
    // bobs, and vanishes for a while so the fading is visible.
    private static void PreviewPose(Transform cam, float now, out Vector3 pos, out Quaternion rot, out bool shown)
    {
        // 0.45 rad/s traces a 4 m circle around the camera in about 14 s, bobbing between 0.3 and
        // 0.9 m above it.
        float a = now * 0.45f;
        Vector3 origin = cam.position;
        pos = origin + new Vector3(Mathf.Cos(a) * 4f, 0.6f + Mathf.Sin(now * 0.8f) * 0.3f, Mathf.Sin(a) * 4f);
        // A point 0.3 rad further along the circle, so the preview faces its direction of travel.
        Vector3 ahead = origin + new Vector3(Mathf.Cos(a + 0.3f) * 4f, 0.6f, Mathf.Sin(a + 0.3f) * 4f);
        rot = Quaternion.LookRotation((ahead - pos).normalized, Vector3.up);
        shown = Mathf.Repeat(now, 9f) < 7f; // gone for ~2s, as if they landed
    }
}

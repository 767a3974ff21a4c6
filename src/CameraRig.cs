/*
 * Positions the spectator camera once per frame from Unity's before-render callback, after the
 * game's own camera update has run. Update turns mouse-wheel input into a zoom target. ApplyInner
 * reads that target, eases a pivot above the watched body, zooms in log space and pulls the camera
 * in against walls and doors. The static fields carry the eased state from frame to frame.
 * Clearing _active makes the next active frame start fresh from the current camera pose. Field of
 * view is raised while spectating and put back afterwards.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RefinedSpectating;

// The spectator camera's position, applied just before rendering so it comes after the game has
// placed it. Player distances are fixed; the enemy offset is decided once per enemy type from its
// renderers and cached.
internal static class CameraRig
{
    // Distance from the body at 1x.
    private const float PlayerBaseDistance = 1.3f;

    /// <summary>
    /// Bounds for an enemy's 1x distance, in metres. EnemyBaseDistance clamps to them, and the
    /// lower one is also used when no enemy or no renderer is found.
    /// </summary>
    private const float MinEnemyBase = 1.5f;
    private const float MaxEnemyBase = 15f;

    // The camera is tested as a sphere rather than a line, and kept this far off what it hits.
    private const float CollisionRadius = 0.2f;
    private const float WallGap = 0.1f;
    private const float MinDistance = 0.3f;

    // Distance gap between spectated entities above which the camera cuts instead of gliding.
    private const float SnapDistance = 25f;
    /// <summary>
    /// Doors are cast against on this separate mask and only count if a DoorLock is found above the
    /// collider.
    /// </summary>
    private const int DoorMask = 1 << 9;
    // Added to the game's wall mask so terrain also blocks the camera.
    private const int TerrainMask = 1 << 25;
    /// <summary>
    /// -1 means the mask hasn't been read yet. Height skips its ceiling test until FreeDistance has
    /// filled this in.
    /// </summary>
    private static int _wallMask = -1;
    /// <summary>
    /// Reused buffer for the door cast. At most 16 hits are examined per frame.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[16];

    internal enum Target { None, Player, Enemy, Freecam = 3 }

    /// <summary>
    /// True while orbit mode has been seeded. Any path that sets it false makes the next active
    /// frame re-seed the pivot, distance and zoom.
    /// </summary>
    private static bool _active;
    private static Vector3 _pivot;
    private static Vector3 _pivotVelocity;
    private static Object _lastTarget;
    /// <summary>
    /// Unscaled time until which the slower glide smoothing applies after a target switch.
    /// </summary>
    private static float _glideUntil;
    private static UnityEngine.Camera _fovCam;
    /// <summary>
    /// _zoomTarget is where the wheel points, and _zoom eases toward it. Both are multipliers on
    /// the base distance.
    /// </summary>
    private static float _zoomTarget = 1f;
    private static float _zoom = 1f;
    private static float _distance = PlayerBaseDistance;
    private static float _minZoom = 1f;
    private static float _maxZoom = 4f;
    /// <summary>
    /// -1 means nothing is captured. _fovBase is the game's value and _fovSet is the value written
    /// here.
    /// </summary>
    private static float _fovBase = -1f;
    private static float _fovSet = -1f;

    public static Target CurrentTarget { get; private set; }
    public static float Zoom => _zoom;
    public static float Distance => _distance;
    public static bool Collided { get; private set; }
    public static Vector3 Pivot => _pivot;

    public static void Install()
    {
        Application.onBeforeRender += Apply;
    }

    public static void Update()
    {
        Settings cfg = Plugin.Cfg;
        if (Spectator.InputBlocked())
        {
            return;
        }

        // Freecam owns the scroll wheel while it's active.
        Mouse mouse = Mouse.current;
        if (mouse == null)
        {
            return;
        }

        // Wheel input of 10 or more is taken as raw units of 120 per notch. For example, 240
        // becomes 2 notches, while smaller readings are used as notches directly.
        float wheel = mouse.scroll.ReadValue().y;
        if (Mathf.Abs(wheel) < .01f)
        {
            return;
        }

        float notches = Mathf.Abs(wheel) >= 10f ? wheel / 120f : wheel;
        if (Freecam.Active)
        {
            Freecam.OnScroll(notches);
            return;
        }
        if (!_active || !cfg.Zoom.Value)
        {
            return;
        }

        // The stored target is clamped first, so a value left from other limits can't carry over.
        // Then each notch divides or multiplies by ZoomStep. For example, with a step of 1.25 and
        // one notch forward, 2.0 becomes 1.6.
        _zoomTarget = Mathf.Clamp(Mathf.Clamp(_zoomTarget, _minZoom, _maxZoom) * Mathf.Pow(cfg.ZoomStep.Value, -notches), _minZoom, _maxZoom);
    }

    private static void Apply()
    {
        // This runs from Unity's before-render callback, so an exception is caught here. Clearing
        // _active makes the next frame start over.
        try
        {
            ApplyInner();
        }
        catch (System.Exception e)
        {
            _active = false;
            DiagnosticsTelemetry.Errors++;
            if (Plugin.Cfg.DebugLog.Value)
            {
                Plugin.Log.LogWarning("Camera: " + e);
            }
        }
    }

    private static void ApplyInner()
    {
        Settings cfg = Plugin.Cfg;
        GameNetworkManager gnm = GameNetworkManager.Instance;
        PlayerControllerB local = gnm != null ? gnm.localPlayerController : null;
        StartOfRound sor = StartOfRound.Instance;

        bool isEnemy = SpectateEnemiesCompat.SpectatingEnemies;
        // Camera control only applies while the local player is dead, outside the game-over
        // animation and not overridden. While everyone is dead it applies only if enemies are
        // being spectated.
        bool active = cfg.Enabled.Value && local != null
                      && local.isPlayerDead
                      && sor != null
                      && sor.spectateCamera != null
                      && local.spectateCameraPivot != null
                      && !sor.overrideSpectateCamera
                      && local.isInGameOverAnimation <= 0f
                      && (isEnemy || !sor.allPlayersDead);
        if (!active)
        {
            _active = false;
            CurrentTarget = Target.None;
            Freecam.Reset();
            RestoreFov();
            return;
        }

        ApplyFov(sor.spectateCamera);

        Transform cam = sor.spectateCamera.transform;
        Transform body = local.spectateCameraPivot;
        // Frame time is capped at 0.1 s, so a long stall can't make the smoothing jump.
        float dt = Mathf.Min(Time.unscaledDeltaTime, WallGap);

        if (Freecam.Active)
        {
            Freecam.Apply(cam, body, local, dt);
            // Leaving _active false means that returning from freecam re-seeds the orbit camera.
            _active = false;
            _pivot = cam.position;
            CurrentTarget = Target.Freecam;
            return;
        }

        Object tracked;
        float baseDistance, maxZoom, minZoom;
        if (isEnemy)
        {
            EnemyAI enemy = SpectateEnemiesCompat.CurrentEnemy();
            tracked = enemy;
            // Without an enemy, the smallest enemy distance is used instead.
            baseDistance = enemy != null ? EnemyBaseDistance(enemy) : MinEnemyBase;
            maxZoom = cfg.EnemyMaxZoom.Value;
            minZoom = cfg.EnemyMinZoom.Value;
            CurrentTarget = Target.Enemy;
        }
        else
        {
            tracked = local.spectatedPlayerScript;
            if (tracked == null && HUDManager.Instance != null && HUDManager.Instance.spectatingPlayerText != null
                && HUDManager.Instance.spectatingPlayerText.text.Length > 0)
            {
                // Nobody to watch; clear the stale name.
                HUDManager.Instance.spectatingPlayerText.text = "";
            }
            baseDistance = PlayerBaseDistance;
            maxZoom = cfg.PlayerMaxZoom.Value;
            minZoom = 1f;
            CurrentTarget = Target.Player;
        }

        if (!cfg.Zoom.Value)
        {
            // With zoom disabled, both limits collapse to 1x and the camera sits at the base
            // distance.
            minZoom = maxZoom = 1f;
        }
        _minZoom = minZoom;
        _maxZoom = maxZoom;

        // SpectateEnemies owns the zoom unless told otherwise and this plug-in's zoom is on, as its keys do.
        if (isEnemy && (!cfg.SEOverrideZoom.Value || !cfg.Zoom.Value))
        {
            _active = false;
            return;
        }

        // The pivot is the body plus a lift that grows with the base distance and stops under any
        // ceiling.
        Vector3 goal = body.position + Vector3.up * Height(body.position, baseDistance);

        if (!_active)
        {
            _active = true;
            _pivot = goal;
            _pivotVelocity = Vector3.zero;
            // Seeding from the camera's current distance avoids a pop on the first frame. After
            // freecam the zoom distance is used instead.
            _distance = Freecam.Returning ? baseDistance * Mathf.Clamp(_zoomTarget, minZoom, maxZoom)
                                          : Vector3.Distance(cam.position, goal);
            _zoom = Mathf.Clamp(_zoomTarget, minZoom, maxZoom);
            _lastTarget = tracked;
        }
        if (tracked != _lastTarget)
        {
            // Small gaps get a glide; anything bigger snaps.
            _lastTarget = tracked;
            // With a 25 m limit, a new target 10 m away glides, while one 30 m away cuts straight
            // there.
            if ((goal - _pivot).sqrMagnitude > SnapDistance * SnapDistance)
            {
                _pivot = goal;
                _pivotVelocity = Vector3.zero;
            }
            else
            {
                // For 0.45 s the smooth time rises from 0.035 to 0.12, so the pivot travels
                // visibly.
                _glideUntil = Time.unscaledTime + .45f;
            }
        }
        // Gaps of 25 m or more always snap, even with smoothing on.
        if (cfg.SmoothCamera.Value && (goal - _pivot).sqrMagnitude < SnapDistance * SnapDistance)
        {
            float smooth = Time.unscaledTime < _glideUntil ? .12f : .035f;
            _pivot = Vector3.SmoothDamp(_pivot, goal, ref _pivotVelocity, smooth, float.PositiveInfinity, dt);
        }
        else
        {
            _pivot = goal;
            _pivotVelocity = Vector3.zero;
        }

        float target = Mathf.Clamp(_zoomTarget, minZoom, maxZoom);
        // Easing happens in log space, so 1x to 2x takes as long as 2x to 4x. For example, with
        // ZoomSpeed 10 and dt 0.016, about 15% of the remaining log gap is closed each frame.
        _zoom = Mathf.Exp(Mathf.Lerp(Mathf.Log(_zoom), Mathf.Log(target), 1 - Mathf.Exp(-cfg.ZoomSpeed.Value * dt)));
        if (isEnemy)
        {
            SpectateEnemiesCompat.ShowZoom(_zoom);
        }

        Vector3 dir = -body.forward;
        float wanted = baseDistance * _zoom;
        float allowed = cfg.CameraCollision.Value ? FreeDistance(_pivot, dir, wanted) : wanted;
        Collided = allowed < wanted - .01f;

        // Shrinking happens at once, so the camera never sits inside a wall. Growing back is
        // eased, at a fixed rate of 5 while blocked, otherwise at the zoom speed.
        float aim = Mathf.Min(wanted, allowed);
        if (aim < _distance)
        {
            _distance = aim; // walls can't wait
        }
        else
        {
            _distance = Mathf.Lerp(_distance, aim, 1 - Mathf.Exp(-(Collided ? 5f : cfg.ZoomSpeed.Value) * dt));
        }

        cam.position = _pivot + dir * _distance;
        cam.LookAt(_pivot);

        Freecam.BlendOut(cam, dt);
    }

    private static void ApplyFov(UnityEngine.Camera c)
    {
        float boost = Plugin.Cfg.FovIncrease.Value;
        if (boost <= 0f)
        {
            RestoreFov();
            return;
        }
        // Re-capture when the camera object changes or the game writes a value we didn't.
        float current = c.fieldOfView;
        // The base is re-captured when the camera changes, when nothing is set yet, or when the
        // game has written its own value. This keeps the boost from stacking. For example, base 66
        // and boost 10 give 76 each frame.
        if (_fovCam != c || _fovSet < 0f || Mathf.Abs(current - _fovSet) > .01f)
        {
            _fovBase = current;
        }
        _fovCam = c;
        _fovSet = Mathf.Clamp(_fovBase + boost, 1f, 170f);
        c.fieldOfView = _fovSet;
    }

    private static void RestoreFov()
    {
        // Restores only if the camera still shows the value written here. A value the game changed
        // since is left alone.
        if (_fovCam != null && _fovBase > 0f && Mathf.Abs(_fovCam.fieldOfView - _fovSet) <= .01f)
        {
            _fovCam.fieldOfView = _fovBase;
        }
        _fovCam = null;
        _fovBase = _fovSet = -1f;
    }

    // Lifts the pivot above the body, more for larger bodies (capped at 4x), and keeps it under
    // any ceiling directly above.
    private static float Height(Vector3 from, float baseDistance)
    {
        // For example, a base of 3.9 m gives 3x the configured height, and any base of 5.2 m or
        // more caps at 4x.
        float height = Plugin.Cfg.CameraHeight.Value * Mathf.Clamp(baseDistance / PlayerBaseDistance, 1f, 4f);
        if (height <= 0f)
        {
            return 0f;
        }
        if (_wallMask != -1 && Physics.Raycast(from, Vector3.up, out RaycastHit hit, height + .25f, _wallMask, QueryTriggerInteraction.Ignore))
        {
            // The ray reaches 0.25 m past the wanted height and keeps that margin below a hit. For
            // example, a ceiling 0.6 m up gives a height of 0.35.
            height = Mathf.Max(0f, hit.distance - .25f);
        }
        return height;
    }

    private static float FreeDistance(Vector3 pivot, Vector3 dir, float max)
    {
        if (_wallMask == -1)
        {
            // The game's own mask isn't public, so it's read off the local player; players stay
            // out of it.
            int mask = 1342179585;
            try
            {
                mask = Traverse.Create(GameNetworkManager.Instance.localPlayerController).Field<int>("walkableSurfacesNoPlayersMask").Value;
            }
            catch { }
            _wallMask = mask | TerrainMask;
        }
        float result = max;
        // Sphere, not a ray, so the camera keeps its width clear of walls. Triggers are ignored.
        if (Physics.SphereCast(pivot, CollisionRadius, dir, out RaycastHit hit, max, _wallMask, QueryTriggerInteraction.Ignore))
        {
            // For example, a wall hit at 2 m allows 1.9 m.
            result = Mathf.Min(result, hit.distance - WallGap);
        }
        int count = Physics.SphereCastNonAlloc(pivot, CollisionRadius, dir, Hits, max, DoorMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            // Doors block the camera too.
            if (Hits[i].collider != null && Hits[i].collider.GetComponentInParent<DoorLock>() != null)
            {
                result = Mathf.Min(result, Hits[i].distance - WallGap);
            }
        }
        // The result never drops below 0.3 m. A wall at 0.2 m would give 0.1, which is raised to
        // 0.3.
        return Mathf.Max(MinDistance, result);
    }

    private static readonly Dictionary<string, float> EnemyBase = new();

    // Distance for 1x from an enemy's own size: 90% of its longest dimension, clamped. Measured
    // from its enabled renderers and cached per type.
    private static float EnemyBaseDistance(EnemyAI e)
    {
        // The cache key is the enemy type's name, or the class name if the enemy has no type.
        string key = e.enemyType != null ? e.enemyType.enemyName : e.GetType().Name;
        if (EnemyBase.TryGetValue(key, out float cached))
        {
            return cached;
        }

        Bounds bounds = default;
        bool any = false;
        foreach (Renderer r in e.GetComponentsInChildren<Renderer>())
        {
            if (r is SkinnedMeshRenderer || r is MeshRenderer)
            {
                if (r.enabled)
                {
                    if (!any) { bounds = r.bounds; any = true; }
                    else bounds.Encapsulate(r.bounds);
                }
            }
        }
        float size = any ? Mathf.Max(bounds.size.y, Mathf.Max(bounds.size.x, bounds.size.z)) : MinEnemyBase;
        // With no enabled mesh renderer, nothing is cached, so the measurement is tried again on
        // the next call.
        if (!any)
        {
            return MinEnemyBase;
        }
        // For example, a 4 m tall enemy gets 3.6 m, a 1 m one is raised to 1.5 m and a 20 m one is
        // capped at 15 m.
        float dist = Mathf.Clamp(size * .9f, MinEnemyBase, MaxEnemyBase);
        EnemyBase[key] = dist;
        if (Plugin.Cfg.DebugLog.Value)
        {
            Plugin.Log.LogInfo($"Enemy {key}: size {size:0.0} m -> zoom 1x at {dist:0.0} m");
        }
        return dist;
    }
}

using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RefinedSpectating;

// Free-flight spectator camera: detaches the camera from the followed player, WASD flies it using the
// look direction, scroll wheel sets the speed, leaving it starts following a player again.
internal static class Freecam
{
    public static bool Active
    {
        get => _active;
        private set
        {
            _active = value;
            // Every change of the flag also sets the freecam input pause and the enemy-spectate
            // swap pause, so state changes go through this setter and never through _active alone.
            InputPause.Set("freecam", value);
            SpectateEnemiesCompat.PauseSwap(value);
        }
    }
    public static float SpeedMultiplier => _speedTarget;
    public static bool Returning => _blending;

    private const float SprintMultiplier = 3f;
    // Game worlds are around the origin, so a client freecam that runs away corrupts nothing.
    private const float MaxDistanceFromOrigin = 20000f;

    // Exponential approach rates (per second), all divided by the same Freecam smoothing, so the
    // smoothing setting is what makes the camera feel heavy or snappy.
    private const float Accelerate = 6f;
    /// <summary>
    /// Lower than Accelerate, so the camera takes longer to coast to a stop than to get up to
    /// speed.
    /// </summary>
    private const float Brake = 4.5f;
    private const float Look = 20f;
    private const float SpeedChange = 8f;

    private static Vector3 _pos, _vel;
    private static Vector3 _travelTarget, _travelVel;
    private static bool _travelling;
    private static Quaternion _rot;
    private static float _speed = 1f, _speedTarget = 1f;
    private static float _followTimer;
    private static bool _blending;
    private static float _blendT;
    private static Vector3 _fromPos;
    private static Quaternion _fromRot;
    private static InputAction? _move, _sprint;
    private static bool _active;

    public static void Install()
    {
        Plugin.Inputs.Freecam.performed += OnToggle;
    }

    private static void OnToggle(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed)
        {
            return;
        }

        if (Active)
        {
            Exit();
        }
        else
        {
            // A stray key press while input is blocked does not start the freecam.
            if (!Spectator.InputBlocked())
            {
                Enter(null);
            }
        }
    }

    // Freecam needs a dead player with a real spectator camera to unhook from.
    private static bool CanEnter(out Transform cam)
    {
        // Only meaningful when true is returned; callers must not use cam otherwise.
        cam = null!;
        var cfg = Plugin.Cfg;
        var local = Spectator.Local();
        var round = StartOfRound.Instance;
        if (!cfg.Enabled.Value || !cfg.FreecamEnabled.Value || local == null ||
            !local.isPlayerDead || round == null || round.spectateCamera == null ||
            round.overrideSpectateCamera || round.shipIsLeaving)
        {
            return false;
        }
        cam = round.spectateCamera.transform;
        return true;
    }

    // travelTo, when given, starts a glide to that point; on an already active freecam it only
    // arms the glide.
    public static void Enter(Vector3? travelTo)
    {
        try
        {
            if (!CanEnter(out var cam))
            {
                return;
            }

            if (!Active)
            {
                // Starting from the current camera pose means entering causes no visible jump.
                _pos = cam.position;
                _rot = cam.rotation;
                _vel = Vector3.zero;
                _speed = _speedTarget;
                // Entering during a return blend cancels it, or BlendOut would keep pulling the
                // camera away.
                _blending = false;
                // Zero makes the first Apply pick the nearest player at once.
                _followTimer = 0f;
                Active = true;
            }

            if (travelTo.HasValue)
            {
                _travelTarget = travelTo.Value;
                _travelVel = Vector3.zero;
                _travelling = true;
            }
        }
        catch (Exception e)
        {
            // Never half-entered: a freecam that cannot drive the camera would leave the spectator
            // stranded with input muted. Drop back to the base camera instead.
            Active = false;
            DiagnosticsTelemetry.Errors++;
            Plugin.Log.LogWarning($"Freecam: {e.Message}");
        }
    }

    // Leaving: follow the living player nearest to the camera and blend the camera from wherever
    // it was parked.
    public static void Exit()
    {
        if (!Active)
        {
            return;
        }
        // Cleared before the null checks so input is given back even when the round is gone.
        Active = false;
        _travelling = false;

        var round = StartOfRound.Instance;
        var local = Spectator.Local();
        if (round == null || round.spectateCamera == null || local == null)
        {
            return;
        }

        // Captured before the followed player changes; BlendOut eases away from this pose.
        _fromPos = round.spectateCamera.transform.position;
        _fromRot = round.spectateCamera.transform.rotation;
        _blending = true;
        _blendT = 0f;

        try
        {
            // If spectating enemies, switch back to spectating players first.
            if (SpectateEnemiesCompat.SpectatingEnemies)
            {
                SpectateEnemiesCompat.SwitchToPlayers(local);
            }

            var target = NearestLivingPlayer(local, _fromPos);
            if (target != null)
            {
                local.spectatedPlayerScript = target;
                local.SetSpectatedPlayerEffects(false);
            }
            else if (HUDManager.Instance != null)
            {
                // With nobody left alive, the "(Freecam)" label would otherwise stay on screen.
                HUDManager.Instance.spectatingPlayerText.text = "";
            }
        }
        catch (Exception e)
        {
            DiagnosticsTelemetry.Errors++;
            Plugin.Log.LogWarning($"Leaving freecam: {e.Message}");
        }
    }

    // Each wheel notch scales the speed by 15%, kept between 0.2x and 5x.
    public static void OnScroll(float notches)
    {
        // Two notches up from 1x give 1.15^2 ≈ 1.32x, and one notch down gives about 0.87x. Only
        // the target changes here; Apply eases _speed toward it.
        _speedTarget = Mathf.Clamp(_speedTarget * Mathf.Pow(1.15f, notches), 0.2f, 5f);
    }

    // Frame-rate independent approach factor for a per-second rate.
    private static float Rate(float perSecond, float dt) =>
        1f - Mathf.Exp(-(perSecond / Mathf.Max(0.05f, Plugin.Cfg.FreecamSmoothing.Value)) * dt);

    // Runs every frame while the freecam is active: flies the camera and writes its pose.
    public static void Apply(Transform cam, Transform pivot, PlayerControllerB? local, float dt)
    {
        if (_move == null)
        {
            _move = InputSystem.actions?.FindAction("Move");
            _sprint = InputSystem.actions?.FindAction("Sprint");
        }

        // Blocked input (chat, menus) must not steer the camera.
        var move = Vector2.zero;
        var sprint = false;
        var vertical = 0f;
        if (!Spectator.InputBlocked())
        {
            try { if (_move != null) move = _move.ReadValue<Vector2>(); } catch { }
            try { sprint = _sprint != null && _sprint.IsPressed(); } catch { }
            try
            {
                if (Plugin.Inputs.FreecamUp.IsPressed()) { vertical += 1f; }
                if (Plugin.Inputs.FreecamDown.IsPressed()) { vertical -= 1f; }
            }
            catch { }
        }

        // The camera does not turn by itself here; it trails the pivot's rotation at the Look
        // rate.
        _rot = Quaternion.Slerp(_rot, pivot.rotation, Rate(Look, dt));
        _speed = Mathf.Lerp(_speed, _speedTarget, Rate(SpeedChange, dt));

        // With FreecamSpeed 10, a 2x wheel speed and sprint held, the goal is 10 × 2 × 3 = 60
        // units per second.
        float speed = Plugin.Cfg.FreecamSpeed.Value * _speed * (sprint ? SprintMultiplier : 1f);
        Vector3 direction = _rot * new Vector3(move.x, 0f, move.y) + Vector3.up * vertical;
        // Only overlong input is cut to length 1. Forward plus up has length about 1.41 and would
        // fly faster, while a half-tilted stick keeps its half speed.
        if (direction.sqrMagnitude > 1f)
        {
            direction.Normalize();
        }

        // Key release shows as zero input; the camera then coasts out through Brake instead of stopping dead.
        Vector3 goal = direction * speed;
        // With smoothing 1 at 60 fps, Accelerate closes 1 - e^(-6/60) ≈ 9.5% of the gap per frame
        // and Brake about 7.2%. Goal speeds below 0.1 count as stopped.
        _vel = Vector3.Lerp(_vel, goal, Rate(goal.sqrMagnitude > 0.01f ? Accelerate : Brake, dt));

        if (_travelling)
        {
            // Any input takes back over: moving or rising while gliding cancels the travel cleanly.
            if (move.sqrMagnitude > 0.01f || vertical != 0f ||
                (_pos - _travelTarget).sqrMagnitude < 0.01f)
            {
                _travelling = false;
            }
            else
            {
                _pos = Vector3.SmoothDamp(_pos, _travelTarget, ref _travelVel, 0.35f,
                    float.PositiveInfinity, dt);
            }
        }
        // Velocity is added even while gliding, so momentum left over from flying carries on top
        // of the travel.
        _pos += _vel * dt;

        if (_pos.sqrMagnitude > MaxDistanceFromOrigin * MaxDistanceFromOrigin)
        {
            // The position is pulled back onto the 20000-unit sphere along the same direction
            // rather than reset.
            _pos = _pos.normalized * MaxDistanceFromOrigin;
        }
        cam.position = _pos;
        cam.rotation = _rot;

        // Once a second, switch the followed player to whoever is nearest, unless enemies are
        // being spectated.
        _followTimer -= dt;
        if (_followTimer <= 0f)
        {
            // The timer resets to a full second after each check, so retargeting scans the player
            // list once a second.
            _followTimer = 1f;
            var target = NearestLivingPlayer(local!, _pos);
            if (target != null && target != local!.spectatedPlayerScript && !SpectateEnemiesCompat.SpectatingEnemies)
            {
                local.spectatedPlayerScript = target;
                local.SetSpectatedPlayerEffects(false);
            }
        }

        // Comparing first avoids reassigning the label text every frame.
        if (HUDManager.Instance != null && HUDManager.Instance.spectatingPlayerText != null &&
            HUDManager.Instance.spectatingPlayerText.text != "(Freecam)")
        {
            HUDManager.Instance.spectatingPlayerText.text = "(Freecam)";
        }
    }

    // Eases the camera from the parked freecam spot into the player's own view over the
    // configured return time.
    public static void BlendOut(Transform cam, float dt)
    {
        if (!_blending)
        {
            return;
        }
        // With a return time of 0.5 s at 60 fps, each frame adds 1/30 and the blend ends after 30
        // frames. The 0.05 floor keeps a zero setting from dividing by zero.
        _blendT += dt / Mathf.Max(0.05f, Plugin.Cfg.FreecamReturnTime.Value);
        float t = Mathf.Clamp01(_blendT);
        // Smoothstep starts and ends gently: t = 0.25 gives 0.156 and t = 0.5 gives 0.5.
        float eased = t * t * (3f - 2f * t);
        // The end point is cam's current pose, read fresh every frame, so a moving target is
        // tracked until t reaches 1.
        cam.position = Vector3.Lerp(_fromPos, cam.position, eased);
        cam.rotation = Quaternion.Slerp(_fromRot, cam.rotation, eased);
        if (t >= 1f)
        {
            _blending = false;
        }
    }

    // Scene unloaded (disconnect, menu): drops the freecam without a return blend.
    public static void Reset()
    {
        // The setter runs only when the freecam is active, so resetting an inactive freecam leaves
        // the input and enemy-swap pauses alone.
        if (_active)
        {
            Active = false;
        }
        _blending = false;
        _travelling = false;
    }

    // Nearest alive, controlled player other than the local one, or null if there is none.
    private static PlayerControllerB? NearestLivingPlayer(PlayerControllerB local, Vector3 from)
    {
        var round = StartOfRound.Instance;
        if (round == null)
        {
            return null;
        }

        PlayerControllerB? best = null;
        float bestSq = float.MaxValue;
        foreach (var p in round.allPlayerScripts)
        {
            if (p == null || p == local || p.isPlayerDead || !p.isPlayerControlled)
            {
                continue;
            }
            float sq = (p.transform.position - from).sqrMagnitude;
            // The comparison is strict, so on a tie the earlier player in the list wins.
            if (sq < bestSq)
            {
                bestSq = sq;
                best = p;
            }
        }
        return best;
    }
}

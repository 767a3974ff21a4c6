using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace RefinedSpectating;

// Spectator vision (F): a point light riding with the spectate camera, scaled from the game's own
// night vision, plus a little screen-wide brightness and shadow lift, faded in and out. It turns
// itself off whenever spectating ends.
internal static class Vision
{
    // A global volume at a priority above the game's own, so its two overrides win.
    private const float Priority = 100f;

    private static bool _on;
    private static float _level;
    // Last night-vision intensity seen, so a fade-out still has a value once the player is gone.
    private static float _nightVision;
    private static GameObject _host;
    private static Light _light;
    private static Volume _volume;
    private static ColorAdjustments _color;
    private static LiftGammaGain _lift;

    public static void Install()
    {
        Plugin.Inputs.Vision.performed += OnToggle;
        // Subscribed after CameraRig's, so the light reaches the camera where the rig has just
        // placed it for this frame.
        Application.onBeforeRender += Follow;
    }

    private static void OnToggle(InputAction.CallbackContext ctx)
    {
        // A press while typing in chat or in a menu belongs to that, not to vision.
        if (ctx.performed && CanSee() && !Spectator.InputBlocked())
        {
            _on = !_on;
        }
    }

    // Vision needs the mod and the setting on, a dead local player and the game's spectate camera.
    private static bool CanSee()
    {
        Settings cfg = Plugin.Cfg;
        PlayerControllerB me = Spectator.Local();
        StartOfRound round = StartOfRound.Instance;
        return cfg.Enabled.Value && cfg.VisionEnabled.Value && me != null && me.isPlayerDead
               && round != null && round.spectateCamera != null;
    }

    public static void Update()
    {
        if (!CanSee())
        {
            _on = false;
        }
        // TransitionTime 0 switches at once instead of dividing by zero.
        float time = Plugin.Cfg.VisionTransition.Value;
        float goal = _on ? 1f : 0f;
        _level = time > 0f ? Mathf.MoveTowards(_level, goal, Time.unscaledDeltaTime / time) : goal;
        Apply();
    }

    private static void Apply()
    {
        if (_level <= 0f)
        {
            // Nothing is made just to be switched off.
            if (_light != null) _light.enabled = false;
            if (_volume != null) _volume.enabled = false;
            return;
        }
        // Either part destroyed under us (a scene change, another mod): both are made again.
        if (_light == null || _volume == null)
        {
            Make();
        }

        Settings cfg = Plugin.Cfg;
        PlayerControllerB me = Spectator.Local();
        if (me != null && me.nightVision != null)
        {
            _nightVision = me.nightVision.intensity;
        }
        _light.intensity = _nightVision * cfg.VisionLight.Value * _level;
        _light.range = cfg.VisionLightRange.Value;
        _light.enabled = true;
        Follow();

        // The lift's w is the amount added to the darkest tones; xyz stay neutral.
        _color.postExposure.Override(cfg.VisionBrightness.Value * _level);
        _lift.lift.Override(new Vector4(1f, 1f, 1f, cfg.VisionShadowLift.Value * _level));
        _volume.enabled = true;
    }

    // With no camera (the round just ended) the light stays where it was while it fades.
    private static void Follow()
    {
        StartOfRound round = StartOfRound.Instance;
        if (_light != null && _light.enabled && round != null && round.spectateCamera != null)
        {
            _light.transform.position = round.spectateCamera.transform.position;
        }
    }

    // One hidden object that outlives scenes, like the plug-in's own host, carries both parts.
    private static void Make()
    {
        if (_host != null)
        {
            Object.Destroy(_host);
        }
        _host = new GameObject("RefinedSpectating Vision");
        Object.DontDestroyOnLoad(_host);
        _host.hideFlags = HideFlags.HideAndDontSave;

        _light = _host.AddComponent<Light>();
        _light.type = LightType.Point;

        // Only the two parameters set in Apply are overridden; everything else is left to the
        // game's volumes.
        VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
        _color = profile.Add<ColorAdjustments>(false);
        _lift = profile.Add<LiftGammaGain>(false);
        _volume = _host.AddComponent<Volume>();
        _volume.isGlobal = true;
        _volume.priority = Priority;
        _volume.weight = 1f;
        _volume.profile = profile;
    }
}

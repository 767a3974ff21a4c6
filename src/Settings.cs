/*
 * Gathers every user option of the mod as BepInEx config entries, which the constructor binds to
 * the given ConfigFile under numbered section names, with numeric entries limited to a range.
 * Binding creates each entry with its default, or picks up the value already stored in the file.
 * After all entries exist, the constructor reads a stored config version and calls Migrate, which
 * moves values still sitting at an older default to the current one. It then records the current
 * version so that step runs at most once per file.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RefinedSpectating;

// Every setting, in one place, with sensible defaults.
// Kept as plain fields so it's easy to read and easy to hand out a "default" set of values.
internal sealed class Settings
{
	// -- General
	public readonly ConfigEntry<bool> Enabled;

	// -- Your own camera
	public readonly ConfigEntry<bool> Zoom;
	public readonly ConfigEntry<bool> CameraCollision;
	public readonly ConfigEntry<bool> SmoothCamera;
	public readonly ConfigEntry<float> CameraHeight;
	public readonly ConfigEntry<float> FovIncrease;
	public readonly ConfigEntry<float> PlayerMaxZoom;
	public readonly ConfigEntry<float> EnemyMaxZoom;
	public readonly ConfigEntry<float> EnemyMinZoom;
	public readonly ConfigEntry<float> ZoomStep;
	public readonly ConfigEntry<float> ZoomSpeed;

	// -- Controls
	public readonly ConfigEntry<bool> CycleBackwards;
	public readonly ConfigEntry<bool> VoteOnOwnKey;
	public readonly ConfigEntry<bool> InteractDoesntCycle;

	// -- Spectator vision
	public readonly ConfigEntry<bool> VisionEnabled;
	public readonly ConfigEntry<float> VisionLight;
	public readonly ConfigEntry<float> VisionLightRange;
	public readonly ConfigEntry<float> VisionBrightness;
	public readonly ConfigEntry<float> VisionShadowLift;
	public readonly ConfigEntry<float> VisionTransition;

	// -- Freecam
	public readonly ConfigEntry<bool> FreecamEnabled;
	public readonly ConfigEntry<float> FreecamSpeed;
	public readonly ConfigEntry<float> FreecamReturnTime;
	public readonly ConfigEntry<float> FreecamSmoothing;

	// -- Seeing other spectators and their voices
	public readonly ConfigEntry<bool> WatchingTooLabel;
	public readonly ConfigEntry<bool> CleanSpectatorVoices;
	public readonly ConfigEntry<bool> GhostsEnabled;
	public readonly ConfigEntry<float> GhostBehindWalls;
	public readonly ConfigEntry<float> GhostFadeStart;
	public readonly ConfigEntry<float> GhostHideDistance;
	public readonly ConfigEntry<float> GhostGlow;

	// Bumped only when an old default value is changed, so existing configs update once
	// without touching values people chose themselves.
	private readonly ConfigEntry<int> _version;
	/// <summary>
	/// Raising this number only has an effect together with a matching step in Migrate that checks
	/// for the version below it.
	/// </summary>
	private const int CurrentVersion = 1;

	// -- SpectateEnemies compatibility
	public readonly ConfigEntry<bool> SEOverrideZoom;
	public readonly ConfigEntry<bool> SEReplaceFlashlight;
	public readonly ConfigEntry<bool> SEFixSwitchBack;

	// -- Advanced
	public readonly ConfigEntry<bool> DebugLog;

	public readonly ConfigEntry<bool> PreviewUi;

	/// <summary>
	/// Short helper for the range limits below, so each float entry carries the bounds that BepInEx
	/// holds its value to.
	/// </summary>
	private static AcceptableValueRange<float> R(float a, float b) => new AcceptableValueRange<float>(a, b);

	/// <summary>
	/// Bind returns the entry already in the file when the section and key match, so the defaults
	/// here only apply to keys the file doesn't have yet.
	/// </summary>
	public Settings(ConfigFile c)
	{
		// The number in front of each section name sets the order of the sections in the file,
		// because BepInEx sorts them by name. That is why "5. SpectateEnemies" still ends up
		// between Vision and Freecam even though it is bound later.
		Enabled = c.Bind("1. General", "Enabled", true, "Turns the whole mod on or off.");

		Zoom = c.Bind("2. Camera", "Zoom", true, "Scroll to zoom the spectator camera in and out.");
		// The zoom ranges are factors of a base distance: 1 means no zoom out. Enemy zoom can also
		// go below 1, down to EnemyMinZoom, to get closer.
		PlayerMaxZoom = c.Bind("2. Camera", "PlayerMaxZoom", 4f,
			new ConfigDescription("How far you can zoom out from a player. 1 is the normal distance.", R(1, 10)));
		EnemyMaxZoom = c.Bind("2. Camera", "EnemyMaxZoom", 7f,
			new ConfigDescription("How far you can zoom out from an enemy (SpectateEnemies). 1 is a distance that fits the enemy's size.", R(1, 15)));
		EnemyMinZoom = c.Bind("2. Camera", "EnemyMinZoom", 0.4f,
			new ConfigDescription("How close you can zoom in on an enemy. Lower is closer.", R(0.1f, 1f)));
		ZoomStep = c.Bind("2. Camera", "ZoomStep", 1.15f,
			new ConfigDescription("How much one scroll step zooms. Higher is faster.", R(1.02f, 2f)));
		ZoomSpeed = c.Bind("2. Camera", "ZoomSpeed", 12f,
			new ConfigDescription("How quickly the camera glides to the new zoom. Higher is snappier.", R(2, 40)));
		CameraHeight = c.Bind("2. Camera", "CameraHeight", 0.3f,
			new ConfigDescription("Raises the camera a little above what you are watching, in metres. " +
				"Bigger enemies get a bit more. 0 = vanilla height.", R(0, 1.5f)));
		FovIncrease = c.Bind("2. Camera", "FovIncrease", 6f,
			new ConfigDescription("Widens the field of view while spectating, on top of whatever it normally is " +
				"(works with FOV mods). 0 = unchanged.", R(0, 30)));
		CameraCollision = c.Bind("2. Camera", "CameraCollision", true,
			"Keeps the camera from going through walls, closed doors and the ground.");
		SmoothCamera = c.Bind("2. Camera", "SmoothCamera", true,
			"Takes the shakiness out of the camera following someone, and glides between nearby players when switching.");

		CycleBackwards = c.Bind("3. Controls", "CycleBackwards", true,
			"Lets you go back to the previous player (right mouse by default).");
		VoteOnOwnKey = c.Bind("3. Controls", "VoteOnOwnKey", true,
			"Voting for the ship to leave early uses its own key (hold Space by default) instead of right mouse.");
		InteractDoesntCycle = c.Bind("3. Controls", "InteractDoesntCycle", true,
			"E no longer switches players while spectating, since the mouse buttons do that now.");

		// Several sections use the same key "Enabled". Entries are told apart by section and key
		// together, so these don't clash.
		VisionEnabled = c.Bind("4. Vision", "Enabled", true,
			"Spectator vision (F by default) lights up the area around the camera and whoever you're watching, so you can actually see what's going on.");
		VisionLight = c.Bind("4. Vision", "LightStrength", 5.5f,
			new ConfigDescription("How bright the vision light is, compared to the game's own night vision.", R(0.5f, 20f)));
		VisionLightRange = c.Bind("4. Vision", "LightRange", 32f,
			new ConfigDescription("How far the vision light reaches, in metres.", R(5, 80)));
		VisionBrightness = c.Bind("4. Vision", "ExtraBrightness", 0.2f,
			new ConfigDescription("A little extra brightness for the whole screen on top of the light. 0 = none.", R(0, 3)));
		VisionShadowLift = c.Bind("4. Vision", "SoftenShadows", 0.05f,
			new ConfigDescription("Lifts the darkest parts of the screen a little. 0 = none.", R(0, 1)));
		VisionTransition = c.Bind("4. Vision", "TransitionTime", 0.7f,
			new ConfigDescription("Seconds it takes to fade vision in or out.", R(0, 3)));

		// These bounds keep the freecam speed between 1 and 50 metres per second, and return and
		// smoothing stay within their own small ranges.
		FreecamEnabled = c.Bind("6. Freecam", "Enabled", true,
			"Freecam (V by default) lets you fly the camera anywhere. Move with your normal movement keys, " +
			"sprint to go faster, scroll to change speed.\nTurning it off brings you back to the nearest living player.");
		FreecamSpeed = c.Bind("6. Freecam", "Speed", 8f,
			new ConfigDescription("Flying speed in metres per second.", R(1, 50)));
		FreecamReturnTime = c.Bind("6. Freecam", "ReturnTime", 0.4f,
			new ConfigDescription("Seconds it takes to glide back to a player after turning freecam off.", R(0, 2)));
		FreecamSmoothing = c.Bind("6. Freecam", "Smoothing", 1f,
			new ConfigDescription("How smooth flying and looking around feel. Higher is smoother, lower is snappier.", R(0.2f, 4f)));

		CleanSpectatorVoices = c.Bind("7. Other spectators", "CleanSpectatorVoices", true,
			"Other spectators' voices sound clear while you're dead: no facility reverb or echo, " +
			"and a light clean-up of hiss and rumble.");
		WatchingTooLabel = c.Bind("7. Other spectators", "WatchingTooLabel", true,
			"Shows \"Watching (name) too\" under another spectator's picture when they're watching the same player or enemy as you.\n" +
			"Only works with players who also have this mod.");

		GhostsEnabled = c.Bind("8. Freecam ghosts", "Enabled", true,
			"Shows other spectators in freecam as a ball with an arrow (where they're looking) and their name. " +
			"Only dead players see them.\nOnly works with players who also have this mod.");
		GhostBehindWalls = c.Bind("8. Freecam ghosts", "BehindWalls", 0.35f,
			new ConfigDescription("How visible a ghost is through walls. 1 = same as in the open, 0 = hidden behind walls.", R(0, 1)));
		// With the defaults of 52 and 60 metres, a ghost fades out over the 8 metres in between.
		GhostFadeStart = c.Bind("8. Freecam ghosts", "FadeStart", 52f,
			new ConfigDescription("Distance in metres where ghosts start fading out.", R(5, 300)));
		// Both ghost distances share the same 5 to 300 range, and each one is limited on its own.
		GhostHideDistance = c.Bind("8. Freecam ghosts", "HideDistance", 60f,
			new ConfigDescription("Distance in metres where ghosts are gone completely. They come back when you get closer.", R(5, 300)));
		GhostGlow = c.Bind("8. Freecam ghosts", "Glow", 0.6f,
			new ConfigDescription("How much ghosts glow, so they can be seen in the dark. 0 = no glow.", R(0, 5)));

		SEOverrideZoom = c.Bind("5. SpectateEnemies", "UseThisZoom", true,
			"Use this mod's zoom while spectating enemies instead of SpectateEnemies' own.");
		SEReplaceFlashlight = c.Bind("5. SpectateEnemies", "DisableFlashlight", true,
			"Turns off SpectateEnemies' flashlight (right mouse), since vision does the job better and right mouse goes back a player.");
		SEFixSwitchBack = c.Bind("5. SpectateEnemies", "SwitchBackToNearestPlayer", true,
			"When switching from enemies back to players, go to the player nearest to the camera instead of the first one in the list.");

		DebugLog = c.Bind("9. Debug", "DebugLog", false, "Writes extra info to the log. Only useful for testing.");
		PreviewUi = c.Bind("9. Debug", "PreviewUi", false,
			"Shows a fake \"Watching too\" label and a fake freecam ghost, to see how they look while playing solo.");

		// The default of 0 means any file without this key reads as version 0. That includes a
		// fresh install, where Migrate then finds the new defaults already in place, changes
		// nothing, and writes version 1.
		_version = c.Bind("9. Debug", "ConfigVersion", 0, "Used to update old default values. Don't change this.");
		// Must come after every Bind above, since Migrate reads and writes those entries.
		Migrate();
	}

	// Old versions shipped with other defaults, which people who already had a config file kept.
	// Only the values that are still exactly the old default move on.
	private void Migrate()
	{
		// Once a file has been migrated, it returns here on every later start.
		if (_version.Value >= CurrentVersion) return;

		// One block per old version, written so that a file several versions behind runs through
		// each block in turn.
		if (_version.Value < 1)
		{
			// A loose float compare, because values read back from the text file may not be
			// bit-exact. For example, a stored 4 becomes 5.5, while a chosen 4.5 stays as it is.
			if (Mathf.Approximately(VisionLight.Value, 4f)) VisionLight.Value = 5.5f;
			if (Mathf.Approximately(VisionLightRange.Value, 25f)) VisionLightRange.Value = 32f;
			// Same rule for freecam return time: 0.35 moves to 0.4, and anything else is left
			// alone.
			if (Mathf.Approximately(FreecamReturnTime.Value, 0.35f)) FreecamReturnTime.Value = 0.4f;
		}

		// Written only after the value updates, so the version is not marked as done before those
		// updates have been made.
		_version.Value = CurrentVersion;
	}
}

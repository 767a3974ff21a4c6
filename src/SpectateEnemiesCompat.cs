using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RefinedSpectating;

// SpectateEnemies reads most of its keys while you are spectating, which conflicts with ours:
// its zoom keys are our zoom keys and its flashlight is our right mouse.
//
// SpectateEnemies has no API and no config that solves this, so we work on the input actions it
// created at runtime. Everything goes through reflection, because SpectateEnemies is only
// available in some installs: when it isn't there, or it's a version we don't recognise, none of
// this runs. All reads of its state fall back to "off" when it's not active.
internal static class SpectateEnemiesCompat
{
	/// <summary>
	/// Must equal the GUID SpectateEnemies registers with the chainloader. If it doesn't, Found
	/// stays false and nothing below runs.
	/// </summary>
	private const string Guid = "SpectateEnemy";
	public static bool Found { get; private set; }

	private static Type _seType;
	private static FieldInfo _instance;
	private static FieldInfo _spectating;
	private static FieldInfo _index;
	private static FieldInfo _list;
	private static FieldInfo _zoom;
	private static MethodInfo _isMenuOpen;

	private static object _inputs;
	private static PropertyInfo _zoomIn;
	private static PropertyInfo _zoomOut;
	private static PropertyInfo _flashlight;
	private static PropertyInfo _swap;
	// Set when we disabled the swap action ourselves, so we only turn back on what we turned off.
	private static bool _swapPaused;

	// For cycling enemies our own way (backwards, skipping dead ones).
	private static FieldInfo _enemyInstance;
	// Whether the switch between enemies and players could be patched.
	private static bool _switchBackPatched;
	/// <summary>
	/// Seconds left until UpdateInputs checks the actions again. It is counted in unscaled time so
	/// that a time scale of 0 doesn't stall it.
	/// </summary>
	private static float _inputCheck;

	public static void Init(Harmony harmony)
	{
		try
		{
			if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return;

			var asm = info.Instance.GetType().Assembly;
			_seType = asm.GetType("SpectateEnemy.SpectateEnemies");
			var plugin = asm.GetType("SpectateEnemy.Plugin");
			var spectatable = asm.GetType("SpectateEnemy.Spectatable");
			// Only this type is required here. The plugin and spectatable types may be missing,
			// and each feature then checks its own members.
			if (_seType == null)
			{
				Plugin.Log.LogWarning("SpectateEnemies found, but not a version this mod understands. Support stays off.");
				return;
			}

			_instance = _seType.GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			_spectating = _seType.GetField("SpectatingEnemies", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			_index = _seType.GetField("SpectatedEnemyIndex", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			_list = _seType.GetField("SpectatorList", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			_zoom = _seType.GetField("ZoomLevel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			_isMenuOpen = _seType.GetMethod("IsMenuOpen", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
				null, Type.EmptyTypes, null);
			_enemyInstance = spectatable?.GetField("enemyInstance", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

			var inputsField = plugin?.GetField("Inputs", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			_inputs = inputsField?.GetValue(null);
			if (_inputs != null)
			{
				var t = _inputs.GetType();
				_zoomIn = t.GetProperty("ZoomInKey", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				_zoomOut = t.GetProperty("ZoomOutKey", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				_flashlight = t.GetProperty("FlashlightKey", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				_swap = t.GetProperty("SwapKey", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			}

			// Only the singleton and the spectating flag are needed to count as found. Zoom,
			// flashlight, enemy list and switch back each degrade on their own, as the log line
			// below reports.
			Found = _instance != null && _spectating != null;
			if (!Found)
			{
				Plugin.Log.LogWarning("SpectateEnemies found, but not a version this mod understands. Support stays off.");
				return;
			}

			var toggle = AccessTools.Method(_seType, "ToggleSpectatingMode");
			if (toggle != null)
			{
				// Patched only once Found is true, so BeforeToggle and AfterToggle can rely on
				// _instance and _spectating.
				harmony.Patch(toggle,
					prefix: new HarmonyMethod(typeof(SpectateEnemiesCompat), nameof(BeforeToggle)),
					postfix: new HarmonyMethod(typeof(SpectateEnemiesCompat), nameof(AfterToggle)));
				_switchBackPatched = true;
			}

			Plugin.Log.LogInfo("SpectateEnemies found (zoom: " + Ok(_zoom != null && _zoomIn != null) +
				", flashlight: " + Ok(_flashlight != null) +
				", enemy list: " + Ok(_list != null && _index != null && _enemyInstance != null) +
				", switch back: " + Ok(_switchBackPatched) + ").");
		}
		catch (Exception e)
		{
			Found = false;
			Plugin.Log.LogWarning("SpectateEnemies support off: " + e.Message);
		}
	}

	private static string Ok(bool b) => b ? "ok" : "unavailable";

	private static object Instance => Found ? _instance.GetValue(null) : null;

	public static bool SpectatingEnemies
	{
		get
		{
			try
			{
				var i = Instance;
				// The unboxing cast throws if the field isn't a bool, and the catch turns that
				// into false.
				return i != null && (bool)_spectating.GetValue(i);
			}
			catch { return false; }
		}
	}

	public static bool MenuOpen
	{
		get
		{
			try
			{
				var i = Instance;
				return i != null && _isMenuOpen != null && (bool)_isMenuOpen.Invoke(i, null);
			}
			catch { return false; }
		}
	}

	// The enemy SpectateEnemies is currently watching, or null.
	public static EnemyAI CurrentEnemy()
	{
		try
		{
			var i = Instance;
			if (i == null || _list == null || _index == null || !SpectatingEnemies) return null;
			// Only an array is handled. Anything else gives null and no enemy.
			var list = _list.GetValue(i) as Array;
			var index = (int)_index.GetValue(i);
			if (list == null || index < 0 || index >= list.Length) return null;
			return EnemyOf(list.GetValue(index));
		}
		catch { return null; }
	}

	// A spectatable either points at its enemy, or sits on the enemy's object.
	private static EnemyAI EnemyOf(object spectatable)
	{
		if (spectatable == null) return null;
		// The second null check uses Unity's overload to reject destroyed enemies, which the
		// pattern match alone lets through.
		if (_enemyInstance != null && _enemyInstance.GetValue(spectatable) is EnemyAI e && e != null) return e;
		if (spectatable is Component c && c != null) return c.GetComponent<EnemyAI>();
		return null;
	}

	// Backwards: same idea as SpectateEnemies' own next/previous, but it skips enemies that
	// have died, and uses our key. Returns false when there is nobody left to go to.
	public static bool PreviousEnemy()
	{
		try
		{
			var i = Instance;
			if (i == null || _list == null || _index == null) return false;
			var list = _list.GetValue(i) as Array;
			if (list == null || list.Length == 0) return false;

			var start = (int)_index.GetValue(i);
			var index = start;
			// Tries each slot at most once. The last try lands back on the start, so with 3
			// entries from index 0 the order is 2, 1, 0, and a lone living enemy stays selected.
			for (var tried = 0; tried < list.Length; tried++)
			{
				// Adding the length keeps this non-negative, because C#'s % keeps the sign. For
				// example, (0 - 1 + 3) % 3 = 2.
				index = (index - 1 + list.Length) % list.Length;
				var item = list.GetValue(index);
				if (item is UnityEngine.Object o && o == null) continue;
				var e = EnemyOf(item);
				if (e != null && e.isEnemyDead) continue;
				_index.SetValue(i, index);
				return true;
			}
		}
		catch (Exception e) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("Previous enemy: " + e.Message); }
		return false;
	}

	// Back to the players, through SpectateEnemies' own toggle, as long as somebody is alive
	// to watch.
	public static void SwitchToPlayers(GameNetcodeStuff.PlayerControllerB local)
	{
		try
		{
			var i = Instance;
			// Checked first so that the prefix doesn't block the call and show its tip.
			if (i == null || !SpectatingEnemies || !AnyoneAlive(local)) return;
			var toggle = AccessTools.Method(_seType, "ToggleSpectatingMode");
			// Invoking the patched method runs BeforeToggle and AfterToggle too. The fallback only
			// clears the flag and skips both.
			if (toggle != null) toggle.Invoke(i, new object[] { local });
			else _spectating.SetValue(i, false);
		}
		catch (Exception e) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("Switching back to players: " + e.Message); }
	}

	private static bool AnyoneAlive(GameNetcodeStuff.PlayerControllerB local)
	{
		var sor = StartOfRound.Instance;
		if (sor == null) return false;
		foreach (var p in sor.allPlayerScripts)
			if (p != null && p != local && !p.isPlayerDead && p.isPlayerControlled) return true;
		return false;
	}

	// Keep their HUD showing the same zoom as ours, so they aren't told something different.
	public static void ShowZoom(float zoom)
	{
		try
		{
			var i = Instance;
			// Rounded to one decimal, so 2.36 becomes 2.4.
			if (i != null && _zoom != null) _zoom.SetValue(i, Mathf.Round(zoom * 10f) / 10f);
		}
		catch { }
	}

	// Pauses SpectateEnemies' swap key, and turns it back on afterwards only if we were the
	// ones who turned it off.
	public static void PauseSwap(bool pause)
	{
		if (!Found || _inputs == null || _swap == null) return;
		try
		{
			if (!(_swap.GetValue(_inputs) is InputAction a)) return;
			// Disabled only if it was on, so an action that was already off is never switched on
			// later.
			if (pause && !_swapPaused && a.enabled) { a.Disable(); _swapPaused = true; }
			else if (!pause && _swapPaused) { a.Enable(); _swapPaused = false; }
		}
		catch { }
	}

	public static void UpdateInputs(Settings cfg)
	{
		if (!Found || _inputs == null) return;
		_inputCheck -= Time.unscaledDeltaTime;
		if (_inputCheck > 0f) return;
		// Re-applied once a second rather than every frame, so changed settings take effect within
		// a second.
		_inputCheck = 1f;

		var mine = cfg.Enabled.Value;
		// The keys go back to SpectateEnemies whenever the mod, its zoom or the override is off.
		Set(_zoomIn, !mine || !cfg.Zoom.Value || !cfg.SEOverrideZoom.Value);
		Set(_zoomOut, !mine || !cfg.Zoom.Value || !cfg.SEOverrideZoom.Value);
		Set(_flashlight, !mine || !cfg.SEReplaceFlashlight.Value);
	}

	private static void Set(PropertyInfo p, bool enabled)
	{
		try
		{
			if (!(p?.GetValue(_inputs) is InputAction a)) return;
			// Nothing happens unless the state changes, so the light is turned off only on the
			// transition, not every second.
			if (a.enabled == enabled) return;
			if (enabled) a.Enable();
			else a.Disable();
			// Turning the flashlight off also turns off a light they were already using.
			if (!enabled && p == _flashlight) TurnOffSpectateLight();
		}
		catch { }
	}

	private static void TurnOffSpectateLight()
	{
		var sor = StartOfRound.Instance;
		if (sor != null && sor.spectateCamera != null && sor.spectateCamera.TryGetComponent<Light>(out var l)) l.enabled = false;
	}

	// Going from enemies back to players needs somebody alive to watch; otherwise the switch
	// is blocked and a tip says why.
	private static bool BeforeToggle(GameNetcodeStuff.PlayerControllerB __0)
	{
		// Any error lets the toggle through.
		try
		{
			if (!Plugin.Cfg.Enabled.Value || !SpectatingEnemies) return true;
			if (AnyoneAlive(__0)) return true;
			Spectator.Tip("Nobody alive to spectate");
			return false;
		}
		catch { return true; }
	}

	private static void AfterToggle(GameNetcodeStuff.PlayerControllerB __0)
	{
		try
		{
			if (!Plugin.Cfg.Enabled.Value || !Plugin.Cfg.SEFixSwitchBack.Value) return;
			// Harmony runs postfixes even when the prefix skipped the original. The flag is still
			// true in that case, so this returns.
			if (SpectatingEnemies || __0 == null) return;     // only when going back to players
			var sor = StartOfRound.Instance;
			if (sor == null || sor.spectateCamera == null) return;

			var cam = sor.spectateCamera.transform.position;
			GameNetcodeStuff.PlayerControllerB nearest = null;
			var best = float.MaxValue;
			foreach (var p in sor.allPlayerScripts)
			{
				if (p == null || p == __0 || p.isPlayerDead || !p.isPlayerControlled) continue;
				// Squared distance gives the same order without a square root.
				var d = (p.transform.position - cam).sqrMagnitude;
				if (d < best) { best = d; nearest = p; }
			}
			if (nearest == null) return;

			// SpectateEnemies' own pick is replaced only when someone other than the local player
			// is alive.
			__0.spectatedPlayerScript = nearest;
			__0.SetSpectatedPlayerEffects(false);
		}
		catch (Exception e) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("Switch back from enemies: " + e.Message); }
	}
}

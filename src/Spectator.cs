// Spectator state
// ---------------
//
// Small helpers about the local player and what they are spectating, the public
// API's view of it, and a label drawn under the spectating screen's portraits.

using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RefinedSpectating
{
    internal static class Spectator
    {
        // HUDManager.DisplaySpectatorTip is private. Reflection once, cheap after that.
        private static MethodInfo _tip;

        /// <summary>
        /// Null when no game is running or the local player is not set yet.
        /// </summary>
        public static PlayerControllerB Local()
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            return gnm != null ? gnm.localPlayerController : null;
        }

        // Someone is typing, reading a terminal or a quick menu. Anything we do with the
        // scroll wheel or a letter key has to wait, or it fights the game's own use of them.
        public static bool InputBlocked()
        {
            PlayerControllerB me = Local();
            if (me == null)
            {
                // With no local player, input counts as blocked.
                return true;
            }
            if (me.isTypingChat || me.inTerminalMenu)
            {
                return true;
            }
            if (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen)
            {
                return true;
            }
            return SpectateEnemiesCompat.MenuOpen;
        }

        // The same tip the game uses.
        public static void Tip(string text)
        {
            try
            {
                if (_tip == null)
                {
                    _tip = AccessTools.Method(typeof(HUDManager), "DisplaySpectatorTip");
                }
                if (_tip != null && HUDManager.Instance != null)
                {
                    _tip.Invoke(HUDManager.Instance, new object[] { text });
                }
            }
            catch
            {
                // The game changed the signature. No tip, no harm done.
            }
        }

        // Publishes the local spectating state to the public API.
        public static void Update()
        {
            // Feeds the public API each frame from the local state only, not from the network
            // table.
            PlayerControllerB me = Local();
            StartOfRound round = StartOfRound.Instance;

            bool watching = Plugin.Cfg.Enabled.Value && me != null && me.isPlayerDead
                            && round != null && round.spectateCamera != null;
            RefinedSpectatingApi.IsSpectating = watching;
            // Only SpectatedPlayer is cleared. CameraPosition keeps its last value while
            // IsSpectating is false.
            if (!watching)
            {
                RefinedSpectatingApi.SpectatedPlayer = null;
                return;
            }
            RefinedSpectatingApi.CameraPosition = round.spectateCamera.transform.position;
            // While the enemy camera is on, spectatedPlayerScript can still hold a player. So it
            // is reported as null, not as that player.
            RefinedSpectatingApi.SpectatedPlayer = SpectateEnemiesCompat.SpectatingEnemies
                                                   ? null
                                                   : me.spectatedPlayerScript;
        }
    }

    // A label written under each portrait box the spectating screen already has: "Watching
    // Bob too" under the portrait of a player who watches the same target as this one.
    internal static class SpectatorUi
    {
        private static HarmonyLib.AccessTools.FieldRef<HUDManager, System.Collections.Generic.Dictionary<UnityEngine.Animator, PlayerControllerB>> _boxes;
        private static bool _boxesTried;

        // A warm tint, so the label reads apart from the HUD's own text.
        private static readonly Color Tint = new Color(1f, 0.87f, 0.7f, 1f);

        private static readonly System.Collections.Generic.Dictionary<PlayerControllerB, FadeText> Labels =
            new System.Collections.Generic.Dictionary<PlayerControllerB, FadeText>();
        private static readonly System.Collections.Generic.List<PlayerControllerB> Gone =
            new System.Collections.Generic.List<PlayerControllerB>();

        private static HUDManager _hudFor;

        // Shrinks the label a little so it sits under the box instead of across it.
        private const float Size = 0.38f;

        private static bool Preview { get { return Plugin.Cfg.PreviewUi.Value; } }

        public static void Update()
        {
            HUDManager hud = HUDManager.Instance;
            PlayerControllerB me = Spectator.Local();
            StartOfRound round = StartOfRound.Instance;
            if (hud == null || me == null || round == null)
            {
                HideAll();
                return;
            }

            // Labels that belonged to the old HUD are dropped without Destroy, since their objects
            // went with that HUD.
            if (_hudFor != hud) // a new HUDManager is a new HUD, and the old labels went with it
            {
                Labels.Clear();
                _hudFor = hud;
            }

            WatchState mine = SpectateNet.Mine;
            var boxes = Boxes(hud);
            bool showLabels = Plugin.Cfg.Enabled.Value && Plugin.Cfg.WatchingTooLabel.Value
                         && me.isPlayerDead && boxes != null;

            // Marked again below for every portrait still on screen.
            foreach (FadeText f in Labels.Values)
            {
                // Every label starts unseen. Any label still unseen after the loop fades out
                // below.
                f.Seen = false;
            }

            if (showLabels)
            {
                foreach (var pair in boxes)
                {
                    Animator anim = pair.Key;
                    PlayerControllerB player = pair.Value;
                    // && binds tighter than ||, so only the player's own portrait depends on
                    // Preview.
                    if (anim == null || player == null || player == me && !Preview)
                    {
                        continue; // no label on the player's own portrait outside preview
                    }

                    if (!anim.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    var pic = anim.transform as UnityEngine.RectTransform;
                    if (pic == null)
                    {
                        continue;
                    }

                    FadeText f;
                    // Dead means the text object was destroyed under it, and a fresh one is made.
                    if (!Labels.TryGetValue(player, out f) || f.Dead)
                    {
                        // Copied from the portrait's own text, so the font matches the screen.
                        TextMeshProUGUI own = anim.GetComponentInChildren<TextMeshProUGUI>(true);
                        if (own == null)
                        {
                            continue;
                        }
                        // The label sits beside the portrait, under the same parent, not inside
                        // the animated box.
                        f = FadeText.Clone(own, pic.parent, "RS_WatchingToo", 0.85f);
                        Labels[player] = f;
                    }
                    f.Seen = true;
                    f.Under(pic, Size);

                    string want = "";
                    if (Preview)
                    {
                        want = "Watching Preview Bob too";
                    }
                    else
                    {
                        // -1 when the player is not in the table. Others never holds a negative
                        // key, so no label is shown.
                        int index = System.Array.IndexOf(round.allPlayerScripts, player);
                        WatchState theirs;
                        if (SpectateNet.Others.TryGetValue(index, out theirs) && theirs.SameTarget(mine))
                        {
                            want = "Watching " + SpectateNet.Describe(theirs) + " too";
                        }
                    }
                    // An empty string fades the label out instead of cutting it.
                    f.Set(want, Tint);
                    f.Tick();
                }
            }

            // Labels not seen this frame fade out; those whose player or text is gone are destroyed.
            Gone.Clear();
            foreach (var pair in Labels)
            {
                if (!pair.Value.Seen)
                {
                    // The tint stays, so the text fades out in the color it was shown in.
                    pair.Value.Set("", Tint);
                    pair.Value.Tick();
                }
                if (pair.Key == null || pair.Value.Dead)
                {
                    Gone.Add(pair.Key);
                }
            }
            // Removal happens outside the enumeration above, which would throw otherwise.
            foreach (PlayerControllerB p in Gone)
            {
                Labels[p].Destroy();
                Labels.Remove(p);
            }
        }

        private static System.Collections.Generic.Dictionary<Animator, PlayerControllerB> Boxes(HUDManager hud)
        {
            // The field is looked up once, so a missing field is logged once, not every frame.
            if (!_boxesTried)
            {
                _boxesTried = true;
                try
                {
                    _boxes = AccessTools.FieldRefAccess<HUDManager,
                        System.Collections.Generic.Dictionary<Animator, PlayerControllerB>>("spectatingPlayerBoxes");
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("\"Watching too\" label unavailable: " + ex.Message);
                }
            }
            try
            {
                return _boxes != null ? _boxes(hud) : null;
            }
            catch
            {
                return null; // the game renamed it; no labels, nothing else affected
            }
        }

        private static void HideAll()
        {
            foreach (FadeText f in Labels.Values)
            {
                // Hidden at once, not faded, and kept, so the same labels come back when the HUD
                // returns.
                f.SetNow("");
            }
        }
    }

    // Self-contained: its own object, its own alpha, its own lifetime. Knows nothing
    // about who says what or why.
    internal sealed class FadeText
    {
        private const float FadeOut = 0.12f;
        private const float FadeIn = 0.25f;

        private readonly TextMeshProUGUI _tmp;
        private readonly float _maxAlpha;
        private readonly float _baseSize;
        private readonly Color _baseColor;
        private string _target = "";
        private string _shown = "";
        private float _alpha;
        public bool Seen;

        public bool Dead { get { return _tmp == null; } }

        private static readonly Vector3[] Corners = new Vector3[4];

        // A copy of the game's own text, so the font, the material and the canvas it
        // was laid out for are all the same thing the screen already rendered.
        public static FadeText Clone(TextMeshProUGUI template, Transform parent, string name, float alpha)
        {
            // The clone keeps the template's font, material and canvas.
            GameObject go = Object.Instantiate(template.gameObject, parent, false);
            go.name = name;
            // Children are removed last to first by index.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(go.transform.GetChild(i).gameObject);
            }
            foreach (Component c in go.GetComponents<Component>())
            {
                // Transform cannot be removed, and a text Graphic needs its CanvasRenderer.
                // Everything else, such as animators and layout, is stripped.
                if (!(c is Transform) && !(c is CanvasRenderer) && !(c is TextMeshProUGUI))
                {
                    Object.Destroy(c);
                }
            }
            TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
            // Setting raycastTarget to false keeps the label from taking clicks meant for the HUD.
            // With no wrapping, a long name runs past the box width instead of breaking onto a
            // second line.
            tmp.raycastTarget = false;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.text = "";
            // The template may be inactive; the clone must be active to show.
            go.SetActive(true);
            var f = new FadeText(tmp, alpha);
            f.Apply();
            return f;
        }

        private FadeText(TextMeshProUGUI tmp, float maxAlpha)
        {
            _tmp = tmp;
            _maxAlpha = maxAlpha;
            _baseColor = tmp.color;
            _baseSize = tmp.fontSize;
        }

        // Sized and set down just below the bottom-left corner of a portrait box.
        public void Under(RectTransform box, float size)
        {
            if (Dead)
            {
                return;
            }
            _tmp.fontSize = _baseSize * size;
            _tmp.margin = Vector4.zero;
            _tmp.alignment = TextAlignmentOptions.TopLeft;

            // The visible part of the box is its RawImage, when it has one.
            RectTransform picBox = box;
            var img = box.GetComponent<UnityEngine.UI.RawImage>()
                      ?? box.GetComponentInChildren<UnityEngine.UI.RawImage>(true);
            if (img != null)
            {
                picBox = img.rectTransform;
            }
            picBox.GetWorldCorners(Corners); // Corners[0]..[3] bottom-left, top-left, top-right, bottom-right

            RectTransform rt = _tmp.rectTransform;
            // With both anchors at one point, sizeDelta is the rect's real size. The world
            // position set below decides placement.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 1f);

            // Converts world width to local units. Example: a box 200 wide in world units at
            // lossyScale 0.5 gives 400. The floor of 0.0001 avoids dividing by zero.
            float scale = Mathf.Max(0.0001f, rt.lossyScale.x);
            rt.sizeDelta = new Vector2(Vector3.Distance(Corners[0], Corners[3]) / scale, _tmp.fontSize);

            // Pivot is top-left, so the label's origin is its top-left corner: put it below
            // the box's bottom-left corner by 5% of the box's height or two screen pixels,
            // whichever is more.
            float w = Vector3.Distance(Corners[0], Corners[1]);
            float h = PixelHeight(img != null ? img.rectTransform : picBox, Corners);
            // World units per screen pixel. Example: a left edge of 1.0 that is 250 px tall gives
            // 0.004, so two pixels are 0.008. 5% of the height is 0.05, and the drop is 0.05. When
            // h is near zero, 1 is used to avoid dividing by zero.
            float ratio = h > 0.01f ? w / h : 1f;
            float drop = Mathf.Max(w * 0.05f, 2f * ratio);
            // The drop moves along the box's own down direction, so it stays under the box if the
            // box is rotated.
            rt.position = Corners[0] - (Corners[1] - Corners[0]).normalized * drop;
        }

        // Height of the box's left edge in screen pixels.
        private static float PixelHeight(RectTransform pic, Vector3[] corners)
        {
            Canvas canvas = pic.GetComponentInParent<Canvas>();
            // An overlay canvas has no camera, and WorldToScreenPoint takes null for it.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, corners[1]);
            return Vector2.Distance(a, b);
        }

        /// <summary>
        /// With no color given, the color falls back to the template's base color in Apply.
        /// </summary>
        public void Set(string text, Color? color = null)
        {
            _target = text ?? "";
            _targetColor = color;
        }

        // No fade at all: sets the text at once, fully transparent.
        public void SetNow(string text)
        {
            _target = _shown = text ?? "";
            _alpha = 0f;
            Apply();
        }

        public void Tick()
        {
            if (Dead)
            {
                return;
            }
            // Unscaled time, so the fade still runs when the game's timeScale is zero.
            float dt = Time.unscaledDeltaTime;
            if (_target != _shown)
            {
                // A changed text first fades out, full to zero in 0.12 s, and is only swapped when
                // invisible. It then fades in over 0.25 s.
                _alpha = Mathf.MoveTowards(_alpha, 0f, dt / FadeOut);
                if (_alpha <= 0f)
                {
                    _shown = _target; // nothing left to see; swap unseen, then fade back in
                }
            }
            else
            {
                // An empty text fades toward zero, not one.
                _alpha = Mathf.MoveTowards(_alpha, _shown.Length > 0 ? 1f : 0f, dt / FadeIn);
            }
            Apply();
        }

        private Color? _targetColor;

        private void Apply()
        {
            if (Dead)
            {
                return;
            }
            if (_tmp.text != _shown)
            {
                _tmp.text = _shown;
            }
            Color c = _targetColor ?? _baseColor;
            // Alpha is base × maximum × fade. Example: base 1, maximum 0.85, fade 0.5 gives 0.425.
            c.a = _baseColor.a * _maxAlpha * _alpha;
            _tmp.color = c;
            // The label is disabled whenever nothing would be visible.
            bool enabled = _alpha > 0f && _shown.Length > 0;
            if (_tmp.enabled != enabled)
            {
                _tmp.enabled = enabled;
            }
        }

        public void Destroy()
        {
            if (!Dead)
            {
                Object.Destroy(_tmp.gameObject);
            }
        }
    }
}

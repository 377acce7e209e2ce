/*
 * Plugin entry point and HUD hook. Awake binds Settings, publishes a MarkerOverlay as the static
 * Instance and patches EnemyHud.LateUpdate, so each HUD late update ends by calling Draw on that
 * overlay. Update polls the two hotkeys, and OnDestroy unpatches, disposes the overlay and clears
 * Instance, which turns the postfix into a no-op. MarkerOverlay, at the end, collects the targets
 * once a frame, hands them to the body highlight and draws the edge arrows with their labels.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace SolvoTia
{
    [HarmonyLib.HarmonyPatch(typeof(EnemyHud), "LateUpdate")]
    internal static class EnemyHudPatch
    {
        static void Postfix(EnemyHud __instance)
        {
            MarkerOverlay overlay = MarkerOverlay.Instance;
            // Instance is null in batch mode and after OnDestroy, so the hook then does nothing.
            if (overlay != null) overlay.Draw(__instance);
        }
    }

    [BepInEx.BepInPlugin(Plugin.PluginGuid, Plugin.PluginName, Plugin.PluginVersion)]
    public sealed class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string PluginGuid = "ixrator.playerlocator";
        public const string PluginName = "Player Locator";
        public const string PluginVersion = "1.1.0";

        internal static BepInEx.Logging.ManualLogSource Log;

        HarmonyLib.Harmony harmony;
        MarkerOverlay overlay;

        void Awake()
        {
            Log = Logger;
            // In batch mode nothing is bound, created or patched, and Update returns at once
            // because overlay stays null.
            if (Application.isBatchMode)
            {
                Logger.LogInfo("Headless-Modus: SolvoTia bleibt aus.");
                return;
            }
            Settings.Bind(Config);
            overlay = new MarkerOverlay();
            MarkerOverlay.Instance = overlay;
            harmony = new HarmonyLib.Harmony(PluginGuid);
            harmony.PatchAll(typeof(EnemyHudPatch));
            Logger.LogInfo(PluginName + " " + PluginVersion + " geladen.");
        }

        void Update()
        {
            if (overlay == null || IsTyping()) return;
            // The else-if allows one toggle per frame, and ToggleKey wins when both keys go down
            // together.
            if (Settings.ToggleKey.Value.IsDown()) Toggle(Settings.Enabled, PluginName);
            else if (Settings.HighlightToggleKey.Value.IsDown()) Toggle(Settings.HlEnabled, "Player Locator Markierung");
        }

        static void Toggle(BepInEx.Configuration.ConfigEntry<bool> entry, string label)
        {
            entry.Value = !entry.Value;
            // The toggle takes effect even without a message; the message needs ToggleMessage set
            // and a local player.
            if (Settings.ToggleMessage.Value && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, label + ": " + (entry.Value ? "an" : "aus"));
        }

        void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
            if (overlay != null) overlay.Dispose();
            MarkerOverlay.Instance = null;
        }

        static bool IsTyping()
        {
            // Hotkeys are ignored while chat has focus or the console or text input is visible.
            return (Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible() || TextInput.IsVisible();
        }
    }

    /// <summary>
    /// The overlay: one arrow at the screen edge for every other player who is off screen, with a
    /// label, plus the body highlight for those in view. Arrows are UI objects under the HUD root,
    /// kept by player id across frames; they fade in and out and are destroyed once their player
    /// has been gone for ForgetSeconds.
    /// </summary>
    internal sealed class MarkerOverlay
    {
        /// <summary>
        /// Set by Plugin.Awake and cleared by OnDestroy; the HUD postfix draws through it.
        /// </summary>
        internal static MarkerOverlay Instance;

        private const float ForgetSeconds = 5f;

        /// <summary>
        /// Root carries the outline image and is turned toward the target; the fill image is its
        /// stretched child, so it draws on top. The label is a separate, unturned object.
        /// </summary>
        private sealed class Arrow
        {
            internal GameObject Root;
            internal RectTransform Rect;
            internal Image Outline;
            internal Image Fill;
            internal GameObject LabelObject;
            internal Text Label;
            internal Outline LabelOutline;
            internal Color Color;
            internal float Opacity;
            internal float Alpha;
            internal float LastSeen;
            internal int Frame;
        }

        private readonly TargetCollector collector = new TargetCollector();
        private readonly ArrowSprites sprites = new ArrowSprites();
        private readonly HighlightRenderer highlight = new HighlightRenderer();
        private readonly List<Target> targets = new List<Target>();
        private readonly Dictionary<ZDOID, Arrow> arrows = new Dictionary<ZDOID, Arrow>();
        private readonly List<ZDOID> forgotten = new List<ZDOID>();
        private Font font;

        internal void Draw(EnemyHud hud)
        {
            Player local = Player.m_localPlayer;
            Camera camera = Camera.main;
            if (!Settings.Enabled.Value || local == null || camera == null || (Settings.HideInMenus.Value
                && (Minimap.IsOpen() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Menu.IsVisible())))
            {
                HideAll();
                return;
            }

            Transform parent = hud.m_hudRoot.transform;
            Canvas canvas = parent.GetComponentInParent<Canvas>();
            // HUD units to screen pixels.
            float scale = canvas != null ? canvas.scaleFactor : 1f;
            collector.Collect(local, targets);
            highlight.Draw(parent, camera, local, targets, scale);

            // Sprites that an earlier Draw replaced are no longer on any arrow, so they go now.
            sprites.DestroyRetired();
            bool newSprites = sprites.Refresh();

            int frame = Time.frameCount;
            float now = Time.unscaledTime;
            float inset = Settings.OnScreenInset.Value / 100f;
            Vector3 origin = local.transform.position;
            for (int i = 0; i < targets.Count; i++)
            {
                Target t = targets[i];
                arrows.TryGetValue(t.Id, out Arrow arrow);
                if (arrow != null) arrow.LastSeen = now;
                float distance = Vector3.Distance(origin, t.Feet);
                if (distance < Settings.MinDistance.Value
                    || (Settings.MaxDistance.Value > 0f && distance > Settings.MaxDistance.Value)) continue;
                // On screen means in front of the camera and inside the screen shrunk by the inset;
                // walls play no part.
                Vector3 view = camera.WorldToViewportPoint(t.Position);
                if (view.z > 0f && view.x >= inset && view.x <= 1f - inset && view.y >= inset && view.y <= 1f - inset) continue;

                if (arrow != null && (arrow.Root == null || arrow.Rect.parent != parent))
                {
                    DestroyArrow(arrow);
                    arrow = null;
                }
                if (arrow == null)
                {
                    arrow = NewArrow(parent);
                    arrow.LastSeen = now;
                    arrows[t.Id] = arrow;
                }
                arrow.Frame = frame;
                arrow.Alpha = Fade(arrow.Alpha, 1f);
                Place(arrow, t, camera.worldToCameraMatrix.MultiplyPoint3x4(t.Position), distance, scale);
            }

            // Arrows not placed this frame fade out; those whose player is gone are destroyed.
            forgotten.Clear();
            foreach (KeyValuePair<ZDOID, Arrow> entry in arrows)
            {
                Arrow arrow = entry.Value;
                if (arrow.Root == null || now - arrow.LastSeen > ForgetSeconds) { forgotten.Add(entry.Key); continue; }
                if (newSprites)
                {
                    arrow.Outline.sprite = sprites.Outline;
                    arrow.Fill.sprite = sprites.Fill;
                }
                if (arrow.Frame != frame) arrow.Alpha = Fade(arrow.Alpha, 0f);
                Paint(arrow);
            }
            foreach (ZDOID id in forgotten)
            {
                DestroyArrow(arrows[id]);
                arrows.Remove(id);
            }
        }

        internal void Dispose()
        {
            highlight.Dispose();
            foreach (Arrow arrow in arrows.Values) DestroyArrow(arrow);
            arrows.Clear();
            sprites.Dispose();
            if (font != null) UnityEngine.Object.Destroy(font);
            font = null;
        }

        /// <summary>
        /// The same colour for a name on every client and in every run: an FNV-1a hash of the
        /// name's characters picks the hue.
        /// </summary>
        internal static Color ColorOf(string name)
        {
            uint hash = 2166136261u;
            foreach (char c in name ?? "")
            {
                hash ^= c;
                hash *= 16777619u;
            }
            return Color.HSVToRGB(hash % 360u / 360f, 0.75f, 1f);
        }

        private void HideAll()
        {
            foreach (Arrow arrow in arrows.Values)
            {
                arrow.Alpha = 0f;
                if (arrow.Root != null) Paint(arrow);
            }
            highlight.HideAll();
        }

        /// <summary>
        /// Puts the arrow EdgeMargin inside the screen edge in the direction from the screen centre
        /// to the target, turns it that way and sets its size, colour and label.
        /// </summary>
        private static void Place(Arrow arrow, Target t, Vector3 eye, float distance, float scale)
        {
            // The target's x and y in camera space point the same way from the screen centre as its
            // projected point, and the way mirrored when it is behind the camera; unlike the
            // projection they stay finite beside the camera.
            Vector2 dir = new Vector2(eye.x, eye.y);
            dir = dir.magnitude > 1e-4f ? dir / dir.magnitude : new Vector2(0f, -1f);
            // Half the screen in HUD units, less the margin.
            float halfWidth = Mathf.Max(1f, Screen.width * 0.5f / scale - Settings.EdgeMargin.Value);
            float halfHeight = Mathf.Max(1f, Screen.height * 0.5f / scale - Settings.EdgeMargin.Value);
            Vector2 spot = Settings.EdgeShapeSetting.Value == EdgeShape.Ellipse
                ? dir / Mathf.Sqrt(dir.x * dir.x / (halfWidth * halfWidth) + dir.y * dir.y / (halfHeight * halfHeight))
                : dir * Mathf.Min(halfWidth / Mathf.Max(Mathf.Abs(dir.x), 1e-4f), halfHeight / Mathf.Max(Mathf.Abs(dir.y), 1e-4f));

            float ramp = Mathf.InverseLerp(Settings.NearDistance.Value, Settings.FarDistance.Value, distance);
            float size = Settings.Size.Value * Mathf.Lerp(1f, Settings.FarScale.Value, ramp);
            if (Settings.PulseAmount.Value > 0f)
                size *= 1f + Settings.PulseAmount.Value * Mathf.Sin(Time.unscaledTime * Settings.PulseSpeed.Value * Mathf.PI * 2f);

            // In an overlay canvas a world position is a screen position in pixels.
            arrow.Rect.position = new Vector3(Screen.width * 0.5f + spot.x * scale, Screen.height * 0.5f + spot.y * scale, 0f);
            // The sprites point up, so the angle is measured from +y.
            arrow.Rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
            arrow.Rect.sizeDelta = new Vector2(size, size);

            switch (Settings.ColorModeSetting.Value)
            {
                case ColorMode.PerPlayer: arrow.Color = ColorOf(t.Name); break;
                case ColorMode.Single: arrow.Color = Settings.NearColor.Value; break;
                default: arrow.Color = Color.Lerp(Settings.NearColor.Value, Settings.FarColor.Value, ramp); break;
            }
            arrow.Opacity = Mathf.Lerp(Settings.NearOpacity.Value, Settings.FarOpacity.Value, ramp);

            string name = Settings.ShowName.Value ? t.Name ?? "" : "";
            string meters = Settings.ShowDistance.Value ? FormatDistance(distance) : "";
            arrow.Label.text = name.Length > 0 && meters.Length > 0 ? name + "\n" + meters : name + meters;
            arrow.Label.fontSize = Settings.LabelFontSize.Value;
            arrow.LabelOutline.enabled = Settings.LabelOutline.Value;
            // Beside the arrow toward the screen centre, TextGap beyond its edge. The alignment lets
            // the text grow away from the arrow: an arrow at the top edge gets text hanging below.
            arrow.LabelObject.transform.position = arrow.Rect.position - (Vector3)(dir * ((size * 0.5f + Settings.LabelGap.Value) * scale));
            int row = dir.y > 0.38f ? 0 : dir.y < -0.38f ? 2 : 1;
            int column = dir.x > 0.38f ? 2 : dir.x < -0.38f ? 0 : 1;
            arrow.Label.alignment = (TextAnchor)(row * 3 + column);
        }

        /// <summary>
        /// "120 m" under 1000 m, "1.4 km" from there on.
        /// </summary>
        private static string FormatDistance(float meters)
        {
            return meters < 1000f
                ? Mathf.RoundToInt(meters).ToString(CultureInfo.InvariantCulture) + " m"
                : (meters / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
        }

        /// <summary>
        /// Applies colour and opacity times the fade; an arrow faded out is hidden, and so is a label
        /// without text.
        /// </summary>
        private static void Paint(Arrow arrow)
        {
            float opacity = arrow.Opacity * arrow.Alpha;
            Color outline = Settings.OutlineColor.Value;
            Color text = Settings.LabelColor.Value;
            arrow.Fill.color = new Color(arrow.Color.r, arrow.Color.g, arrow.Color.b, arrow.Color.a * opacity);
            arrow.Outline.color = new Color(outline.r, outline.g, outline.b, outline.a * opacity);
            arrow.Label.color = new Color(text.r, text.g, text.b, text.a * arrow.Alpha);
            arrow.LabelOutline.effectColor = new Color(0f, 0f, 0f, 0.8f * arrow.Alpha);
            bool shown = arrow.Alpha > 0.001f;
            arrow.Root.SetActive(shown);
            arrow.LabelObject.SetActive(shown && arrow.Label.text.Length > 0);
        }

        /// <summary>
        /// Moves toward the goal at 1/FadeTime per second; 0 switches at once.
        /// </summary>
        private static float Fade(float alpha, float goal)
        {
            float seconds = Settings.FadeTime.Value;
            return seconds > 0f ? Mathf.MoveTowards(alpha, goal, Time.unscaledDeltaTime / seconds) : goal;
        }

        private Arrow NewArrow(Transform parent)
        {
            if (font == null) font = Font.CreateDynamicFontFromOSFont("Arial", 16);
            Arrow arrow = new Arrow { Outline = NewGraphic<Image>("SolvoTia_Arrow", parent) };
            arrow.Root = arrow.Outline.gameObject;
            arrow.Rect = arrow.Root.GetComponent<RectTransform>();
            arrow.Fill = NewGraphic<Image>("SolvoTia_ArrowFill", arrow.Rect);
            RectTransform fill = arrow.Fill.GetComponent<RectTransform>();
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;
            arrow.Outline.sprite = sprites.Outline;
            arrow.Fill.sprite = sprites.Fill;

            arrow.Label = NewGraphic<Text>("SolvoTia_ArrowLabel", parent);
            arrow.LabelObject = arrow.Label.gameObject;
            arrow.Label.font = font;
            arrow.Label.horizontalOverflow = HorizontalWrapMode.Overflow;
            arrow.Label.verticalOverflow = VerticalWrapMode.Overflow;
            arrow.LabelOutline = arrow.LabelObject.AddComponent<Outline>();
            arrow.LabelOutline.effectDistance = new Vector2(1f, -1f);
            return arrow;
        }

        private static T NewGraphic<T>(string name, Transform parent) where T : Graphic
        {
            GameObject child = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
            child.GetComponent<RectTransform>().SetParent(parent, false);
            T graphic = child.GetComponent<T>();
            // UI that never takes input.
            graphic.raycastTarget = false;
            return graphic;
        }

        private static void DestroyArrow(Arrow arrow)
        {
            if (arrow.Root != null) UnityEngine.Object.Destroy(arrow.Root);
            if (arrow.LabelObject != null) UnityEngine.Object.Destroy(arrow.LabelObject);
        }
    }
}

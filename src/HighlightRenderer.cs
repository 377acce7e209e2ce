/*
 * Draws a highlight around nearby players on screen in two stages. Once per frame, Draw filters
 * and sorts the targets. For each slot it works out the opacity from distance, occlusion rays,
 * pulse and fade, fits a screen rectangle and render textures, sets the UI images, and puts the
 * slot on the planned list. ExecutePlanned then records every planned slot into one shared command
 * buffer and runs it. It runs from Camera.onPreRender for the camera last given to Draw, or
 * straight after Draw once three plans in a row went unexecuted. Slots are keyed by network id,
 * last across frames, fade out when they are not requested, and are destroyed after KeepSeconds.
 * EnsureInitialised must succeed first; it builds the materials and meshes and measures whether
 * render-to-texture output must be flipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace SolvoTia
{
    /// <summary>
    /// Owns every slot, GPU object and scratch list itself. The command buffer cmd is shared by the
    /// projection calibration and by each frame's execution, and both clear it when they finish.
    /// </summary>
    internal sealed class HighlightRenderer
    {
        /// <summary>
        /// A slot whose LastTime is more than 10 seconds old is destroyed and removed from the
        /// dictionary.
        /// </summary>
        private const float KeepSeconds = 10f;
        /// <summary>
        /// A slot that is inactive and has not been planned for 3 seconds gives up its render
        /// textures; it keeps its UI objects.
        /// </summary>
        private const float ReleaseTargetsAfter = 3f;
        /// <summary>
        /// Occlusion rays are recast this often for players up to 20 m away; the interval grows
        /// linearly to 0.2 s at 150 m.
        /// </summary>
        private const float SightInterval = 0.05f;
        /// <summary>
        /// How long a slot keeps its last good box, or its last drawn texture, while its body parts
        /// give no usable data.
        /// </summary>
        private const float GraceSeconds = 0.35f;
        private const float HumanoidHeight = 1.8f;
        /// <summary>
        /// Time constant for shrinking the smoothed box; after 1.2 s about 63% of the gap to a
        /// smaller box is closed, while growth is applied at once.
        /// </summary>
        private const float BoxShrinkSeconds = 1.2f;
        /// <summary>
        /// Hysteresis pair: a slot becomes Far when the projected figure is under 44 px and stops
        /// being Far only above 60 px, so sizes in between keep the current state.
        /// </summary>
        private const float FarEnterPixels = 44f;
        private const float FarExitPixels = 60f;
        /// <summary>
        /// Renderers whose bounds centre and pivot both lie more than 4 m from the point 1 m above
        /// the player's root are not collected.
        /// </summary>
        private const float MaxPartDistance = 4f;
        /// <summary>
        /// Heights in metres above the feet where occlusion rays end, so HiddenFraction moves in
        /// steps of 0.2.
        /// </summary>
        private static readonly float[] SampleHeights = { 0.15f, 0.7f, 1.2f, 1.7f, 1.95f };
        /// <summary>
        /// Cleared textures are transparent white, so any filtered edges keep white colour and only
        /// the alpha varies.
        /// </summary>
        private static readonly Color ClearColor = new Color(1f, 1f, 1f, 0f);
        /// <summary>
        /// Mirrors clip-space y; it is applied after the GPU projection only when calibration set
        /// projectionFlip.
        /// </summary>
        private static readonly Matrix4x4 FlipY = Matrix4x4.Scale(new Vector3(1f, -1f, 1f));

        /// <summary>
        /// One slot per player id; entries stay after a player leaves view until the cleanup in
        /// Draw drops them.
        /// </summary>
        private readonly Dictionary<ZDOID, HighlightSlot> slots = new Dictionary<ZDOID, HighlightSlot>();
        private readonly List<ZDOID> stale = new List<ZDOID>();
        private readonly List<Candidate> candidates = new List<Candidate>();
        /// <summary>
        /// Filled by Draw and emptied by ExecutePlanned. If it is still non-empty at the next Draw,
        /// no pre-render call consumed it.
        /// </summary>
        private readonly List<HighlightSlot> planned = new List<HighlightSlot>();
        /// <summary>
        /// Reusable buffers so that per-frame component queries do not allocate new lists.
        /// </summary>
        private readonly List<Renderer> scratch = new List<Renderer>();
        private readonly List<LODGroup> lodScratch = new List<LODGroup>();
        /// <summary>
        /// Renderers that belong to lower detail levels of a LODGroup, rebuilt for each player
        /// scan.
        /// </summary>
        private readonly HashSet<Renderer> lodSkip = new HashSet<Renderer>();
        private readonly List<Material> materialScratch = new List<Material>();
        /// <summary>
        /// One buffer collects the commands for all slots so that they run in a single
        /// ExecuteCommandBuffer call.
        /// </summary>
        private CommandBuffer cmd = new CommandBuffer { name = "SolvoTia.Highlight" };

        /// <summary>
        /// Ascending distance from the local player, so the nearest candidates come first.
        /// </summary>
        private static readonly Comparison<Candidate> ByDistance = (a, b) => a.Distance.CompareTo(b.Distance);

        // The settings, read once per frame.
        private struct HStyle
        {
            /// <summary>
            /// A MaxDistance of 0 or less disables the range limit. FarDistance is kept at least
            /// 0.1 above NearDistance so the distance ramp never has zero width.
            /// </summary>
            internal float MaxDistance, NearDistance, FarDistance;
            /// <summary>
            /// Opacities at the near and far ends, for a fully visible and a fully hidden player;
            /// Draw blends all four.
            /// </summary>
            internal float VisibleNear, VisibleFar, HiddenNear, HiddenFar;
            internal float Smoothing, FadeTime, PulseAmount, PulseSpeed;
            internal float FillOpacity, StrokeWidth, StrokeOpacity;
            internal float GlowSize, GlowIntensity, GlowOpacity;
            internal float Resolution;
            /// <summary>
            /// These caps come from the quality setting, not from individual sliders.
            /// </summary>
            internal int MaxPlayers, StrokeCap, GlowCap, AntiAliasing, MaxTexture;
            internal bool Distant;
            internal bool FillEnabled, StrokeEnabled, GlowEnabled, FlipImage;
            internal HighlightColorMode Mode;
            internal Color Fill, Stroke, Glow;

            /// <summary>
            /// Reads every setting once into a struct so that one frame uses consistent values even
            /// if a setting changes during it.
            /// </summary>
            internal static HStyle Read()
            {
                var s = new HStyle
                {
                    MaxDistance = Settings.HlMaxDistance.Value,
                    NearDistance = Settings.HlNearDistance.Value,
                    FarDistance = Mathf.Max(Settings.HlFarDistance.Value, Settings.HlNearDistance.Value + 0.1f),
                    VisibleNear = Settings.HlVisibleNearOpacity.Value,
                    VisibleFar = Settings.HlVisibleFarOpacity.Value,
                    HiddenNear = Settings.HlHiddenNearOpacity.Value,
                    HiddenFar = Settings.HlHiddenFarOpacity.Value,
                    Smoothing = Settings.HlOcclusionSmoothing.Value,
                    FadeTime = Settings.HlFadeTime.Value,
                    PulseAmount = Settings.HlPulseAmount.Value,
                    PulseSpeed = Settings.HlPulseSpeed.Value,
                    FillEnabled = Settings.HlFillEnabled.Value,
                    FillOpacity = Settings.HlFillOpacity.Value,
                    StrokeEnabled = Settings.HlStrokeEnabled.Value,
                    StrokeWidth = Settings.HlStrokeWidth.Value,
                    StrokeOpacity = Settings.HlStrokeOpacity.Value,
                    GlowEnabled = Settings.HlGlowEnabled.Value,
                    GlowSize = Settings.HlGlowSize.Value,
                    GlowIntensity = Settings.HlGlowIntensity.Value,
                    GlowOpacity = Settings.HlGlowOpacity.Value,
                    Resolution = Settings.HlResolution.Value,
                    FlipImage = Settings.HlFlipImage.Value,
                    MaxPlayers = Settings.HlMaxPlayers.Value,
                    Distant = Settings.HlDistantPlayers.Value,
                    Mode = Settings.HlColorMode.Value,
                    Fill = Settings.HlFillColor.Value,
                    Stroke = Settings.HlStrokeColor.Value,
                    Glow = Settings.HlGlowColor.Value,
                };
                // Any quality value other than Low, Medium or Ultra gets the 32/13/4×/1024 set.
                switch (Settings.HlQuality.Value)
                {
                    case HighlightQuality.Low:    s.StrokeCap = 12; s.GlowCap = 7;  s.AntiAliasing = 1; s.MaxTexture = 512;  break;
                    case HighlightQuality.Medium: s.StrokeCap = 20; s.GlowCap = 9;  s.AntiAliasing = 2; s.MaxTexture = 768;  break;
                    case HighlightQuality.Ultra:  s.StrokeCap = 48; s.GlowCap = 17; s.AntiAliasing = 4; s.MaxTexture = 1536; break;
                    default:                      s.StrokeCap = 32; s.GlowCap = 13; s.AntiAliasing = 4; s.MaxTexture = 1024; break;
                }
                return s;
            }
        }

        /// <summary>
        /// A target that passed the range and view checks, with its distance from the local player
        /// used for sorting.
        /// </summary>
        private struct Candidate
        {
            internal Target Target;
            internal float Distance;
        }

        /// <summary>
        /// Shader handed to each slot in Bind; EnsureInitialised checks it exists.
        /// </summary>
        private Shader spriteShader;
        /// <summary>
        /// Writes white with alpha 1 into the silhouette mask; solidOff writes alpha 0 and, since
        /// blending is One/Zero, cuts the body out of the stroke and glow.
        /// </summary>
        private Material solidOn;
        private Material solidOff;
        private Mesh quad;
        private Mesh humanoid;
        private int occlusionMask;
        /// <summary>
        /// Set by CalibrateProjection: true means ToTexture must add FlipY to match the orientation
        /// of a plain blit.
        /// </summary>
        private bool projectionFlip;
        /// <summary>
        /// Together these make initialisation a one-time attempt: initialised marks that it ran,
        /// and unavailable records that it failed.
        /// </summary>
        private bool initialised;
        private bool unavailable;
        /// <summary>
        /// Only pre-render calls for this camera run the plan, so other cameras rendering the same
        /// frame are ignored.
        /// </summary>
        private Camera planCamera;
        private bool preRenderHooked;
        /// <summary>
        /// Keeps a drawing failure from being logged more than once.
        /// </summary>
        private bool preRenderFailed;
        /// <summary>
        /// Counts consecutive frames where Draw found last frame's plan unexecuted; at 3 it turns
        /// on immediateMode, and no code here turns it off again.
        /// </summary>
        private int missedPlans;
        private bool immediateMode;

        /// <summary>
        /// Per-frame entry point. It needs the camera, the local player, the current targets, and
        /// the canvas scale that converts screen pixels into RootRect size units. The GPU work is
        /// only planned here and runs later in ExecutePlanned.
        /// </summary>
        internal void Draw(Transform parent, Camera camera, Player local, List<Target> targets, float scale)
        {
            // When the feature is off or setup failed, every slot is hidden on each call and
            // nothing is planned.
            if (!Settings.HlEnabled.Value || !EnsureInitialised())
            {
                HideAll();
                return;
            }

            HStyle s = HStyle.Read();
            int frame = Time.frameCount;
            float now = Time.unscaledTime;
            float delta = Time.unscaledDeltaTime;
            Vector3 camPos = camera.transform.position;
            Vector3 pos = local.transform.position;

            candidates.Clear();
            for (int i = 0; i < targets.Count; i++)
            {
                Target t = targets[i];
                if (t.Player == null && (!s.Distant || humanoid == null)) continue;
                // Range and sorting use the distance from the local player; projected size later
                // uses the distance from the camera.
                float dist = Vector3.Distance(pos, t.Feet);
                if (s.MaxDistance > 0f && dist > s.MaxDistance) continue;
                // Cheap viewport test before any raycasts or texture work.
                if (!InView(camera, t)) continue;
                candidates.Add(new Candidate { Target = t, Distance = dist });
            }

            if (candidates.Count > 1) candidates.Sort(ByDistance);
            // Only the nearest MaxPlayers candidates get a slot this frame; the rest fall into the
            // fade-out cleanup below.
            int shown = Mathf.Min(candidates.Count, s.MaxPlayers);
            // A plan left over from the last frame means Camera.onPreRender did not arrive.
            if (planned.Count > 0)
            {
                // When this reaches 3, immediate mode starts and every later frame draws straight
                // after planning.
                missedPlans++;
                if (missedPlans >= 3 && !immediateMode)
                {
                    immediateMode = true;
                    Plugin.Log.LogWarning("Highlight: Camera.onPreRender kam nicht an, zeichne sofort.");
                }
            }
            else
            {
                missedPlans = 0;
            }
            // Drops any plan that never ran, so a slot is never drawn with stale matrices.
            planned.Clear();
            planCamera = camera;

            float screenH = Mathf.Max(1f, Screen.height);
            // Scale factor for pixel-sized settings against a 1080-row screen; at 1440 rows it is
            // 1.333, so a 3 px stroke becomes 4 px.
            float pixel = screenH / 1080f;
            // Tangent of half the vertical field of view, floored at 0.05 to keep the size formula
            // below finite.
            float tan = Mathf.Max(0.05f, Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad));

            for (int i = 0; i < shown; i++)
            {
                Candidate c = candidates[i];
                HighlightSlot slot = SlotFor(parent, c.Target.Id);
                slot.LastFrame = frame;
                slot.LastTime = now;

                // Fades the slot in toward 1 at a rate of 1/FadeTime per second.
                Fade(slot, 1f, s.FadeTime, delta);
                // Occlusion is sampled on a fresh slot and then only when NextSight is reached. At
                // 85 m the interval is Lerp(0.05, 0.2, 0.5) = 0.125 s.
                if (slot.Fresh || now >= slot.NextSight)
                {
                    slot.HiddenGoal = HiddenFraction(camPos, c.Target);
                    slot.NextSight = now + Mathf.Lerp(SightInterval, 0.2f, Mathf.InverseLerp(20f, 150f, c.Distance));
                }
                // A fresh slot takes the measured occlusion at once instead of easing in from an
                // old value.
                if (slot.Fresh)
                {
                    slot.Hidden = slot.HiddenGoal;
                    slot.Fresh = false;
                }
                else
                {
                    // Moves Hidden at 1/Smoothing per second, so with Smoothing 0.5 a full change
                    // from visible to hidden takes 0.5 s; 0 means no easing.
                    slot.Hidden = s.Smoothing > 0f
                        ? Mathf.MoveTowards(slot.Hidden, slot.HiddenGoal, delta / s.Smoothing)
                        : slot.HiddenGoal;
                }

                float distT = Mathf.InverseLerp(s.NearDistance, s.FarDistance, c.Distance);
                // Smoothstep of the distance ramp. With near 10 and far 50, a distance of 20 gives
                // t = 0.25, which becomes 0.156, and 30 stays 0.5.
                distT = distT * distT * (3f - 2f * distT);
                float visible = Mathf.Lerp(s.VisibleNear, s.VisibleFar, distT);
                float hidden = Mathf.Lerp(s.HiddenNear, s.HiddenFar, distT);
                // The occlusion fraction picks a point between the visible and hidden opacities
                // for this distance.
                float alpha = Mathf.Lerp(visible, hidden, slot.Hidden);
                if (s.PulseAmount > 0f)
                {
                    // The wave runs from 0 to 1 at PulseSpeed cycles per second and is shifted by
                    // the slot's Phase. Alpha is scaled by 1 − PulseAmount·wave, so an amount of
                    // 0.4 dips to 60%.
                    float wave = 0.5f + 0.5f * Mathf.Sin(now * s.PulseSpeed * Mathf.PI * 2f + slot.Phase);
                    alpha *= 1f - s.PulseAmount * wave;
                }
                // The fade factor is applied last, so fading in and out scales every layer.
                alpha *= slot.Alpha;

                Color fillC = s.Fill, strokeC = s.Stroke, glowC = s.Glow;
                // In per-player mode the colour is cached per slot and recomputed only when the
                // target's name changes.
                if (s.Mode == HighlightColorMode.PerPlayer)
                {
                    if (slot.Name != c.Target.Name)
                    {
                        slot.Name = c.Target.Name;
                        slot.PlayerColor = MarkerOverlay.ColorOf(c.Target.Name);
                    }
                    Color pc = slot.PlayerColor;
                    fillC = new Color(pc.r, pc.g, pc.b, 1f);
                    glowC = fillC;
                    // The outline is lighter than the fill.
                    Color sc = Color.Lerp(pc, Color.white, 0.35f);
                    strokeC = new Color(sc.r, sc.g, sc.b, 1f);
                }

                // Each layer's final alpha multiplies its colour alpha, its opacity setting and
                // the shared alpha; layers under 0.004 (about one 8-bit step) are treated as off.
                float fillA = fillC.a * s.FillOpacity * alpha;
                float strokeA = strokeC.a * s.StrokeOpacity * alpha;
                float glowA = glowC.a * s.GlowOpacity * alpha;
                bool needsFill = s.FillEnabled && fillA > 0.004f;
                bool needsStroke = s.StrokeEnabled && s.StrokeWidth > 0.01f && strokeA > 0.004f;
                bool needsGlow = s.GlowEnabled && s.GlowSize > 0.1f && s.GlowIntensity > 0.01f && glowA > 0.004f;
                // Nothing would be visible, so the slot is hidden and its box and centre are
                // cleared; the next appearance starts from a new box.
                if (!needsFill && !needsStroke && !needsGlow)
                {
                    slot.SetActive(false);
                    slot.HasCenter = false;
                    slot.BoxValid = false;
                    continue;
                }

                // Camera distance, floored at 0.5 m. A 1.8 m figure at 20 m on 1080 rows with a
                // 60° view is about 1.8·1080/(2·0.577·20) ≈ 84 px, so it is not Far.
                float dist = Mathf.Max(0.5f, Vector3.Distance(camPos, c.Target.Feet));
                float px = HumanoidHeight * screenH / (2f * tan * dist);
                if (!slot.Far && px < FarEnterPixels) slot.Far = true;
                else if (slot.Far && px > FarExitPixels) slot.Far = false;

                // Rescans the player's renderers when they are due or when one was destroyed.
                RefreshItems(slot, c.Target.Player, now);
                // Hold case: the player is loaded but has no collected parts right now, and the
                // last box came from real parts less than GraceSeconds ago. The old box is kept,
                // no bounds are measured, and ExecutePlanned may keep the last texture.
                bool holdBox = c.Target.Player != null && slot.Items.Count == 0
                    && slot.BoxValid && !slot.BoxProxy && now - slot.LastGood < GraceSeconds;
                slot.UseProxy = !holdBox && slot.Items.Count == 0;
                if (slot.UseProxy && humanoid == null) { slot.SetActive(false); slot.HasCenter = false; slot.BoxValid = false; continue; }
                float proxyHeight = ProxyHeight(c.Target);

                Bounds raw = default;
                bool found = false;
                // Bounds are measured only outside the hold case; with holdBox, found stays false
                // and the grace check below decides.
                if (!holdBox) found = BoundsOf(slot, c.Target, proxyHeight, out raw);
                if (found)
                {
                    slot.LastGood = now;
                    // A successful measurement restarts the grace timer and folds the new bounds
                    // into the smoothed box.
                    UpdateBox(slot, c.Target.Feet, raw, delta);
                }
                else if (!slot.BoxValid || now - slot.LastGood > GraceSeconds)
                { slot.SetActive(false); slot.HasCenter = false; slot.BoxValid = false; continue; }

                // The box is stored as offsets from the feet, so it follows the player's movement
                // without lag while only its size is smoothed.
                Bounds box = new Bounds();
                box.SetMinMax(c.Target.Feet + slot.BoxMin, c.Target.Feet + slot.BoxMax);
                // Screen margin for stroke and glow. At 1080 rows, stroke 3 and glow 10 give (3 +
                // 16 + 6)·1 + 3 = 28 px around the projected box.
                float pad = ((needsStroke ? s.StrokeWidth : 0f) + (needsGlow ? s.GlowSize * 1.6f : 0f) + 6f)
                    * pixel + 3f;

                // Fails when the padded box covers less than 4 px in either direction after
                // clamping to the screen.
                if (!ScreenRect(camera, box, pad, out Rect rect))
                {
                    slot.HasCenter = false;
                    slot.BoxValid = false;
                    slot.SetActive(false);
                    continue;
                }
                if (slot.HasCenter)
                {
                    // When the centre moved since the last frame, the rect is rebuilt with an
                    // extra margin of 1.5 times that movement, capped at a quarter of the screen
                    // height.
                    float move = Mathf.Min((rect.center - slot.LastCenter).magnitude * 1.5f, screenH * 0.25f);
                    if (move > 1f && !ScreenRect(camera, box, pad + move, out rect))
                    {
                        slot.HasCenter = false;
                        slot.BoxValid = false;
                        slot.SetActive(false);
                        continue;
                    }
                }
                slot.LastCenter = rect.center;
                slot.HasCenter = true;
                // Texture pixels per screen pixel, reduced until the longer side fits MaxTexture.
                float ts = ChooseScale(rect.width, rect.height, s.Resolution, s.MaxTexture);
                int texW = Round16(rect.width * ts);
                int texH = Round16(rect.height * ts);
                // Reuses the current texture size when the new size is a little smaller, so small
                // changes in the box do not recreate textures each frame.
                if (slot.Mask != null) { texW = Hold(texW, slot.Mask.width); texH = Hold(texH, slot.Mask.height); }

                // The screen area is derived back from the rounded texture size so one texture
                // pixel covers exactly 1/ts screen pixels. It is centred on the rect and floored
                // to whole pixels.
                float w = Mathf.Round(texW / ts), h = Mathf.Round(texH / ts);
                float x = Mathf.Floor(rect.center.x - w * 0.5f), y = Mathf.Floor(rect.center.y - h * 0.5f);
                // Stroke width is converted from 1080-relative screen pixels into texture pixels.
                slot.StrokePattern.Configure(s.StrokeWidth * pixel * ts, s.StrokeCap, false, 1f);
                int level = 1;
                float blurWeight = 1.5f, boost = 3f * Mathf.Max(0.01f, s.GlowIntensity);
                // Glow radius in texture pixels picks how many halvings to blur at: up to 4 while
                // the radius at that level exceeds a quarter of the kernel cap. With cap 13 (half
                // 3), a radius of 4.5 stays at level 1 (2.27), while 18.2 goes to level 3 (2.27).
                // Levels then drop while the smaller side shifted by the level is under 4 texels.
                if (needsGlow)
                {
                    float wanted = Mathf.Max(s.GlowSize * pixel * ts / 2.2f, 0.5f);
                    float half = Mathf.Max(1f, (s.GlowCap - 1) / 4f);
                    while (level < 4 && wanted / (1 << level) > half) level++;
                    while (level > 1 && Mathf.Min(texW, texH) >> level < 4) level--;
                    slot.GlowKernel.Configure(wanted / (1 << level), s.GlowCap);
                }

                // Far slots are small on screen, so their targets are created without
                // multisampling.
                int aa = slot.Far ? 1 : s.AntiAliasing;
                slot.EnsureTargets(texW, texH, needsStroke, needsGlow, level, aa);
                // Without a created mask there is nothing to draw into, so the slot is hidden for
                // this frame.
                if (slot.Mask == null || !slot.Mask.IsCreated()) { slot.SetActive(false); continue; }

                slot.Bind(spriteShader, blurWeight, boost);
                slot.PlanProxy = Matrix4x4.TRS(c.Target.Feet, Quaternion.identity,
                    Vector3.one * (proxyHeight / HumanoidHeight));
                slot.PlanStroke = needsStroke;
                slot.PlanGlow = needsGlow;
                slot.PlanX = x; slot.PlanY = y; slot.PlanWidth = w; slot.PlanHeight = h;
                // Planning counts as use for the 3-second release check, even if the plan never
                // executes.
                slot.LastDrawn = now;
                planned.Add(slot);

                // Ready is set only after a command buffer has run for this slot, so a new slot's
                // images stay off until its textures hold real content.
                bool show = slot.Ready;
                slot.RootRect.position = new Vector3(x + w * 0.5f, y + h * 0.5f, 0f);
                slot.RootRect.sizeDelta = new Vector2(w, h) / scale;
                // A negative uv height mirrors the images vertically when the flip setting is on.
                Rect uv = s.FlipImage ? new Rect(0f, 1f, 1f, -1f) : new Rect(0f, 0f, 1f, 1f);
                slot.FillImage.uvRect = uv;
                slot.StrokeImage.uvRect = uv;
                slot.GlowImage.uvRect = uv;
                slot.FillImage.enabled = show && needsFill;
                slot.StrokeImage.enabled = show && needsStroke;
                slot.GlowImage.enabled = show && needsGlow;
                slot.FillImage.color = new Color(fillC.r, fillC.g, fillC.b, Mathf.Clamp01(fillA));
                slot.StrokeImage.color = new Color(strokeC.r, strokeC.g, strokeC.b, Mathf.Clamp01(strokeA));
                slot.GlowImage.color = new Color(glowC.r, glowC.g, glowC.b, Mathf.Clamp01(glowA));
                slot.SetActive(show);
            }

            // Without Camera.onPreRender the plan is drawn at once.
            if (immediateMode && planned.Count > 0) ExecutePlanned(camera);

            // Slots not requested this frame fade out or are removed; removal waits until after
            // the loop because the dictionary cannot change during enumeration.
            stale.Clear();
            foreach (KeyValuePair<ZDOID, HighlightSlot> entry in slots)
            {
                HighlightSlot slot = entry.Value;
                if (slot.LastFrame == frame) continue;
                // A slot whose root object is gone, or that has been unused for more than
                // KeepSeconds, is marked for destruction.
                if (slot.Root == null || now - slot.LastTime > KeepSeconds) { stale.Add(entry.Key); continue; }
                // Once faded out, the slot is hidden and marked fresh so that its next appearance
                // takes the measured occlusion at once.
                Fade(slot, 0f, s.FadeTime, delta);
                if (slot.Alpha <= 0.001f)
                {
                    slot.SetActive(false);
                    slot.Fresh = true;
                    slot.HasCenter = false;
                    slot.BoxValid = false;
                }
                if (!slot.Active && now - slot.LastDrawn > ReleaseTargetsAfter)
                    slot.ReleaseTargets();
            }
            // Destroys the slot's objects before dropping it from the dictionary.
            foreach (ZDOID id in stale) { slots[id].Destroy(); slots.Remove(id); }
        }

        /// <summary>
        /// Hides every slot at once with no fade, and drops any pending plan so nothing is drawn
        /// later this frame.
        /// </summary>
        internal void HideAll()
        {
            planned.Clear();
            foreach (HighlightSlot slot in slots.Values)
            {
                slot.Alpha = 0f;
                slot.Fresh = true;
                slot.HasCenter = false;
                slot.BoxValid = false;
                slot.SetActive(false);
                // Render textures are kept for 3 seconds after the last plan, so switching the
                // feature off and on quickly does not rebuild them.
                if (slot.Root != null && Time.unscaledTime - slot.LastDrawn > ReleaseTargetsAfter)
                    slot.ReleaseTargets();
            }
        }

        /// <summary>
        /// Unhooks the pre-render callback, destroys every slot and the shared objects, and swaps
        /// the released buffer for a new one. initialised is reset, so a later Draw runs setup again.
        /// </summary>
        internal void Dispose()
        {
            Camera.onPreRender -= OnPreRender;
            preRenderHooked = false;
            planned.Clear();
            foreach (HighlightSlot slot in slots.Values) slot.Destroy();
            slots.Clear();
            cmd.Release();
            cmd = new CommandBuffer { name = "SolvoTia.Highlight" };
            DestroyObject(solidOn);
            DestroyObject(solidOff);
            DestroyObject(quad);
            DestroyObject(humanoid);
            solidOn = solidOff = null;
            quad = humanoid = null;
            initialised = false;
        }

        /// <summary>
        /// Camera.onPreRender fires for every camera, so only the planning camera triggers
        /// execution, and not while immediate mode already draws from Draw.
        /// </summary>
        private void OnPreRender(Camera rendering)
        {
            if (planned.Count == 0 || rendering != planCamera || immediateMode) return;
            ExecutePlanned(rendering);
        }

        /// <summary>
        /// Records all planned slots into one buffer and runs it. The active render texture is
        /// restored, the buffer is cleared and the plan is emptied in every case, so each plan runs
        /// at most once. Errors are logged once and then ignored.
        /// </summary>
        private void ExecutePlanned(Camera camera)
        {
            RenderTexture saved = RenderTexture.active;
            try
            {
                Matrix4x4 view = camera.worldToCameraMatrix;
                // The same projection that ScreenRect used for the rect, so the texture lines up
                // with the planned area.
                Matrix4x4 projection = CleanProjection(camera);
                // Maps the unit quad onto the whole target texture for the stroke and glow passes.
                Matrix4x4 quadProjection = ToTexture(Matrix4x4.Ortho(0f, 1f, 0f, 1f, -1f, 1f));

                cmd.Clear();
                int recorded = 0;
                for (int i = 0; i < planned.Count; i++)
                {
                    HighlightSlot slot = planned[i];
                    if (slot.Root == null || slot.Mask == null || !slot.Mask.IsCreated()) continue;

                    // Crop after the camera projection stretches the planned screen rect to fill
                    // clip space, so the mask texture holds exactly that part of the screen.
                    Matrix4x4 crop = ToTexture(Crop(camera, slot.PlanX, slot.PlanY,
                        slot.PlanWidth, slot.PlanHeight) * projection);
                    BuildParts(slot);
                    float now = Time.unscaledTime;
                    if (slot.UseProxy || slot.Parts.Count > 0) slot.LastGoodDraw = now;
                    else if (slot.Ready && now - slot.LastGoodDraw < GraceSeconds) continue;
                    Record(slot, view, crop, quadProjection);
                    recorded++;
                }
                // Ready is set only when at least one slot was recorded. It is then set on every
                // planned slot that still has a root and a mask, including skipped ones.
                if (recorded > 0)
                {
                    Graphics.ExecuteCommandBuffer(cmd);
                    for (int i = 0; i < planned.Count; i++)
                        if (planned[i].Root != null && planned[i].Mask != null) planned[i].Ready = true;
                }
            }
            catch (Exception ex)
            {
                if (!preRenderFailed)
                {
                    preRenderFailed = true;
                    Plugin.Log.LogWarning("Highlight: Zeichnen fehlgeschlagen: " + ex);
                }
            }
            finally
            {
                RenderTexture.active = saved;
                // Always clear, even when a command could not run.
                cmd.Clear();
                planned.Clear();
            }
        }

        /// <summary>
        /// Three passes into the slot's textures. Mask gets the body silhouette in the camera view.
        /// Stroke gets the silhouette spread out by offset copies, with the body then cut out. Glow
        /// is handled by RecordGlow. With One/Zero blending, each solidOff draw overwrites pixels
        /// with alpha 0.
        /// </summary>
        private void Record(HighlightSlot slot, Matrix4x4 view, Matrix4x4 projection, Matrix4x4 quadProjection)
        {
            // The silhouette,
            cmd.SetRenderTarget(slot.Mask);
            // Only colour is cleared; depth is not used, because the solid materials neither test
            // nor write depth.
            cmd.ClearRenderTarget(false, true, ClearColor);
            cmd.SetViewProjectionMatrices(view, projection);
            DrawBody(slot, slot.PlanProxy, solidOn);

            // the outline around it,
            if (slot.PlanStroke && slot.Stroke != null && slot.StrokeMaterial != null)
            {
                cmd.SetRenderTarget(slot.Stroke);
                cmd.ClearRenderTarget(false, true, ClearColor);
                // The offset copies are drawn as full-texture quads, so the view switches to
                // identity with the unit-quad projection.
                cmd.SetViewProjectionMatrices(Matrix4x4.identity, quadProjection);
                DrawTaps(slot.StrokePattern, slot.Stroke, slot.StrokeMaterial);

                // The body shape is cut back out of the outline.
                cmd.SetViewProjectionMatrices(view, projection);
                DrawBody(slot, slot.PlanProxy, solidOff);
            }

            // and the glow.
            if (slot.PlanGlow && slot.Glow != null && slot.GlowTmp != null
                && slot.GlowLevelCount > 0 && slot.UpMaterials.Length >= slot.GlowLevelCount)
                RecordGlow(slot, view, projection, quadProjection);
        }

        /// <summary>
        /// Glow pyramid. Each level is filled by a quad with its down material, the deepest level
        /// gets a separable blur through GlowTmp, the levels are combined back upward, and the
        /// result goes into Glow. The body is then cut out so only the outer glow remains.
        /// </summary>
        private void RecordGlow(HighlightSlot slot, Matrix4x4 view, Matrix4x4 projection, Matrix4x4 quadProjection)
        {
            int levels = slot.GlowLevelCount;
            RenderTexture bottom = slot.GlowLevels[levels - 1];
            // Any missing level or material stops the glow pass without drawing, leaving the
            // previous Glow content.
            if (bottom == null) return;

            for (int i = 0; i < levels; i++)
            {
                if (slot.GlowLevels[i] == null || slot.DownMaterials[i] == null || slot.UpMaterials[i] == null) return;
            }

            cmd.SetViewProjectionMatrices(Matrix4x4.identity, quadProjection);

            // Levels are filled in order from 0 down to the deepest, each from its own down
            // material.
            for (int i = 0; i < levels; i++)
            {
                cmd.SetRenderTarget(slot.GlowLevels[i]);
                cmd.ClearRenderTarget(false, true, ClearColor);
                cmd.DrawMesh(quad, Matrix4x4.identity, slot.DownMaterials[i], 0, 0);
            }

            cmd.SetRenderTarget(slot.GlowTmp);
            cmd.ClearRenderTarget(false, true, ClearColor);
            // Horizontal blur from the deepest level into GlowTmp, then vertical back into that
            // level; both use the deepest level's size for texel offsets.
            DrawKernel(slot.GlowKernel, slot.HMaterials, bottom.width, bottom.height, true);
            cmd.SetRenderTarget(bottom);
            cmd.ClearRenderTarget(false, true, ClearColor);
            DrawKernel(slot.GlowKernel, slot.VMaterials, bottom.width, bottom.height, false);

            // Upsample level by level.
            for (int i = levels - 1; i >= 1; i--)
            {
                cmd.SetRenderTarget(slot.GlowLevels[i - 1]);
                cmd.ClearRenderTarget(false, true, ClearColor);
                cmd.DrawMesh(quad, Matrix4x4.identity, slot.UpMaterials[i], 0, 0);
            }

            cmd.SetRenderTarget(slot.Glow);
            cmd.ClearRenderTarget(false, true, ClearColor);
            cmd.DrawMesh(quad, Matrix4x4.identity, slot.UpMaterials[0], 0, 0);

            // The body shape is cut out of the glow.
            cmd.SetViewProjectionMatrices(view, projection);
            DrawBody(slot, slot.PlanProxy, solidOff);
        }

        /// <summary>
        /// One quad per kernel tap, shifted along one axis. The offset is divided by the texture
        /// size because the quad spans 0..1, so an offset of 2 on a 256-wide texture moves it by
        /// 0.0078.
        /// </summary>
        private void DrawKernel(BlurKernel kernel, Material[] materials, float width, float height, bool horizontal)
        {
            for (int i = 0; i < kernel.Count; i++)
            {
                float d = kernel.Offset[i];
                Vector3 move = horizontal ? new Vector3(d / width, 0f, 0f) : new Vector3(0f, d / height, 0f);
                cmd.DrawMesh(quad, Matrix4x4.Translate(move), materials[i], 0, 0);
            }
        }

        private void DrawBody(HighlightSlot slot, Matrix4x4 proxy, Material material)
        {
            if (slot.UseProxy)
            {
                cmd.DrawMesh(humanoid, proxy, material, 0, 0);
                return;
            }
            for (int i = 0; i < slot.Parts.Count; i++)
            {
                DrawPart part = slot.Parts[i];
                if (part.Renderer != null) cmd.DrawRenderer(part.Renderer, material, part.Sub, 0);
            }
        }

        /// <summary>
        /// Rebuilt just before recording, so parts hidden or destroyed since planning are left out.
        /// One part is added per submesh index below both the mesh's submesh count and the
        /// renderer's material count, and only where that material is non-null.
        /// </summary>
        private void BuildParts(HighlightSlot slot)
        {
            slot.Parts.Clear();
            if (slot.UseProxy) return;
            for (int i = 0; i < slot.Items.Count; i++)
            {
                DrawItem item = slot.Items[i];
                Renderer r = item.Renderer;
                if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy) continue;

                Mesh mesh = item.Skinned != null ? item.Skinned.sharedMesh
                          : item.Filter != null ? item.Filter.sharedMesh : null;
                if (mesh == null) continue;

                // Fills the shared list; it is cleared at the end so it holds no material
                // references between calls.
                r.GetSharedMaterials(materialScratch);
                int n = Mathf.Min(mesh.subMeshCount, materialScratch.Count);
                for (int s = 0; s < n; s++)
                {
                    if (materialScratch[s] == null) continue;
                    slot.Parts.Add(new DrawPart { Renderer = r, Sub = s });
                }
            }
            materialScratch.Clear();
        }

        private static float ProxyHeight(Target t) => Mathf.Clamp(t.Position.y - t.Feet.y - 0.5f, 1.2f, 4f);

        private static void UpdateBox(HighlightSlot slot, Vector3 feet, Bounds raw, float delta)
        {
            Vector3 min = raw.min - feet;
            Vector3 max = raw.max - feet;
            if (!slot.BoxValid || slot.BoxProxy != slot.UseProxy)
            {
                slot.BoxMin = min;
                slot.BoxMax = max;
                slot.BoxValid = true;
                slot.BoxProxy = slot.UseProxy;
                return;
            }
            // Frame-rate independent blend factor; at 60 fps delta is 1/60 and k ≈ 0.0138.
            float k = 1f - Mathf.Exp(-delta / BoxShrinkSeconds);
            slot.BoxMin = new Vector3(Follow(slot.BoxMin.x, min.x, k, true),
                                      Follow(slot.BoxMin.y, min.y, k, true),
                                      Follow(slot.BoxMin.z, min.z, k, true));
            slot.BoxMax = new Vector3(Follow(slot.BoxMax.x, max.x, k, false),
                                      Follow(slot.BoxMax.y, max.y, k, false),
                                      Follow(slot.BoxMax.z, max.z, k, false));
        }

        /// <summary>
        /// Moves a bound outward at once; otherwise it eases toward the target by k. For BoxMin,
        /// lower values are outward; for BoxMax, higher ones are.
        /// </summary>
        private static float Follow(float old, float target, float k, bool lower)
            => (lower ? target < old : target > old) ? target : Mathf.Lerp(old, target, k);

        /// <summary>
        /// For each LODGroup with at least two levels and at least one live renderer in level 0,
        /// every renderer in the coarser levels goes into lodSkip, so only the finest level is
        /// collected.
        /// </summary>
        private void CollectLodSkips(Player player)
        {
            lodSkip.Clear();
            player.GetComponentsInChildren(true, lodScratch);
            for (int i = 0; i < lodScratch.Count; i++)
            {
                LODGroup group = lodScratch[i];
                if (group == null) continue;
                LOD[] lods = group.GetLODs();
                if (lods.Length < 2 || lods[0].renderers == null) continue;
                bool seen = false;
                for (int a = 0; a < lods[0].renderers.Length; a++)
                    if (lods[0].renderers[a] != null) { seen = true; break; }
                if (!seen) continue;
                for (int l = 1; l < lods.Length; l++)
                {
                    Renderer[] renderers = lods[l].renderers;
                    for (int r = 0; renderers != null && r < renderers.Length; r++)
                    {
                        Renderer renderer = renderers[r];
                        if (renderer != null) lodSkip.Add(renderer);
                    }
                }
            }
            lodScratch.Clear();
        }

        /// <summary>A part's extent from its mesh, when the renderer's own bounds are unusable.</summary>
        private static bool MeshBounds(DrawItem item, out Bounds bounds)
        {
            // Fallback when the renderer's own bounds fail IsSane. The bounds start as NaN, so a
            // missing mesh also fails the later IsSane check.
            Mesh mesh = item.Skinned != null ? item.Skinned.sharedMesh
                      : item.Filter != null ? item.Filter.sharedMesh : null;
            bounds = new Bounds(new Vector3(float.NaN, float.NaN, float.NaN), Vector3.zero);
            if (mesh == null) return false;
            // The eight corners of the mesh's local bounds are moved into world space with the
            // renderer's matrix, and a box is grown around them.
            Matrix4x4 l2w = item.Renderer.localToWorldMatrix;
            Bounds local = mesh.bounds;
            Vector3 c = local.center;
            Vector3 e = local.extents;
            bool first = true;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 p = l2w.MultiplyPoint3x4(c + new Vector3(
                    (corner & 1) == 0 ? -e.x : e.x,
                    (corner & 2) == 0 ? -e.y : e.y,
                    (corner & 4) == 0 ? -e.z : e.z));
                if (first) { bounds = new Bounds(p, Vector3.zero); first = false; }
                else bounds.Encapsulate(p);
            }
            return true;
        }

        /// <summary>
        /// Like DrawKernel but with 2D offsets from the stroke pattern, one quad per offset with
        /// the same material, converted from texels to quad units.
        /// </summary>
        private void DrawTaps(TapPattern pattern, RenderTexture target, Material material)
        {
            float width = target.width, height = target.height;
            for (int i = 0; i < pattern.Offsets.Count; i++)
            {
                Vector2 o = pattern.Offsets[i];
                cmd.DrawMesh(quad, Matrix4x4.Translate(new Vector3(o.x / width, o.y / height, 0f)),
                    material, 0, 0);
            }
        }

        /// <summary>
        /// Keeps the current size when the wanted size is not larger and at least three quarters of
        /// it. With 256 current, a want of 208 keeps 256 (832 ≥ 768), while 176 becomes 176.
        /// </summary>
        private static int Hold(int wanted, int have) => (wanted <= have && wanted * 4 >= have * 3) ? have : wanted;

        /// <summary>The fraction of sight rays that hit an obstacle before reaching the player.</summary>
        private float HiddenFraction(Vector3 cameraPosition, Target target)
        {
            // One ray per sample height from the camera; the result is hits divided by all five
            // samples.
            int hits = 0;
            for (int i = 0; i < SampleHeights.Length; i++)
            {
                Vector3 point = target.Feet + Vector3.up * SampleHeights[i];
                Vector3 ray = point - cameraPosition;
                float distance = ray.magnitude;
                // Sample points within 0.6 m of the camera count as clear.
                if (distance < 0.6f) continue;
                // The ray stops 0.3 m short of the sample point and ignores trigger colliders.
                if (Physics.Raycast(cameraPosition, ray / distance, distance - 0.3f, occlusionMask,
                    QueryTriggerInteraction.Ignore)) hits++;
            }
            return (float)hits / SampleHeights.Length;
        }

        /// <summary>
        /// Visible when the feet, the head position or their midpoint falls within the expanded
        /// viewport.
        /// </summary>
        private static bool InView(Camera camera, Target t)
        {
            if (OnScreen(camera, t.Feet) || OnScreen(camera, t.Position)) return true;
            return OnScreen(camera, (t.Feet + t.Position) * 0.5f);
        }

        /// <summary>
        /// In front of the camera, and within a margin of 20% of the viewport on each side.
        /// </summary>
        private static bool OnScreen(Camera camera, Vector3 world)
        {
            Vector3 p = camera.WorldToViewportPoint(world);
            return p.z > 0f && p.x > -0.2f && p.x < 1.2f && p.y > -0.2f && p.y < 1.2f;
        }

        private static bool BoundsOf(HighlightSlot slot, Target t, float proxyHeight, out Bounds bounds)
        {
            if (slot.UseProxy)
            {
                float sc = proxyHeight / HumanoidHeight;
                bounds = new Bounds(t.Feet + Vector3.up * (proxyHeight * 0.5f),
                    new Vector3(0.8f * sc, proxyHeight, 0.8f * sc));
                return true;
            }
            float height = Mathf.Clamp(t.Position.y - t.Feet.y - 0.35f, 1.4f, 4f);
            bounds = new Bounds(t.Feet + Vector3.up * (height * 0.5f), new Vector3(1.4f, height, 1.4f));

            bool any = false;
            for (int i = 0; i < slot.Items.Count; i++)
            {
                Renderer r = slot.Items[i].Renderer;
                if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy) continue;
                any = true;
                Bounds b = r.bounds;
                // A renderer's bounds are used if sane, otherwise its transformed mesh bounds; if
                // neither is sane the part is left out of the box but still counts as active.
                if (!IsSane(b, t.Feet) && (!MeshBounds(slot.Items[i], out b) || !IsSane(b, t.Feet))) continue;
                bounds.Encapsulate(b);
            }
            return any;
        }

        /// <summary>
        /// Rejects NaN and boxes larger than 12 m across or centred more than 6 m from the feet.
        /// </summary>
        private static bool IsSane(Bounds b, Vector3 feet)
        {
            Vector3 c = b.center, s = b.size;
            if (float.IsNaN(c.x) || float.IsNaN(c.y) || float.IsNaN(c.z)
                || float.IsNaN(s.x) || float.IsNaN(s.y) || float.IsNaN(s.z)) return false;
            return s.sqrMagnitude < 12f * 12f && (c - feet).sqrMagnitude < 6f * 6f;
        }

        /// <summary>
        /// Projects the eight box corners to screen pixels. If any corner lies at a depth of
        /// 0.05 or less, the whole screen is used. Otherwise the rect gets 6% of its longer
        /// side plus the pad on every side. It is clamped to the screen and rejected below 4 px.
        /// </summary>
        private static bool ScreenRect(Camera camera, Bounds b, float pad, out Rect rect)
        {
            float screenWidth = Mathf.Max(1f, Screen.width);
            float screenHeight = Mathf.Max(1f, Screen.height);
            Matrix4x4 viewProjection = CleanProjection(camera) * camera.worldToCameraMatrix;
            Vector3 c = b.center;
            Vector3 e = b.extents;
            float left = float.MaxValue, bottom = float.MaxValue;
            float right = float.MinValue, top = float.MinValue;
            bool behind = false;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 p = c + new Vector3(
                    (corner & 1) == 0 ? -e.x : e.x,
                    (corner & 2) == 0 ? -e.y : e.y,
                    (corner & 4) == 0 ? -e.z : e.z);
                Vector4 clip = viewProjection * new Vector4(p.x, p.y, p.z, 1f);
                // Clip w is floored at 1e-4 before dividing so corners near the camera plane
                // cannot divide by zero.
                Vector3 sp = new Vector3((clip.x / Mathf.Max(clip.w, 1e-4f) * 0.5f + 0.5f) * screenWidth,
                    (clip.y / Mathf.Max(clip.w, 1e-4f) * 0.5f + 0.5f) * screenHeight, clip.w);
                if (sp.z <= 0.05f) { behind = true; break; }
                left = Mathf.Min(left, sp.x); right = Mathf.Max(right, sp.x);
                bottom = Mathf.Min(bottom, sp.y); top = Mathf.Max(top, sp.y);
            }
            if (behind)
            {
                left = 0f; bottom = 0f; right = screenWidth; top = screenHeight;
            }
            else
            {
                float slack = Mathf.Max(right - left, top - bottom) * 0.06f;
                left -= pad + slack; bottom -= pad + slack; right += pad + slack; top += pad + slack;
            }
            left = Mathf.Max(left, 0f); bottom = Mathf.Max(bottom, 0f);
            right = Mathf.Min(right, screenWidth); top = Mathf.Min(top, screenHeight);
            if (right - left < 4f || top - bottom < 4f) { rect = default; return false; }
            rect = Rect.MinMaxRect(left, bottom, right, top);
            return true;
        }

        /// <summary>
        /// Reduces the scale by 0.7 up to six times until the longer side fits. With base 1, a 2000
        /// px side and a 1024 cap, it goes 1 → 0.7 → 0.49 (980 px). The floor is about 0.118 times
        /// the base.
        /// </summary>
        private static float ChooseScale(float width, float height, float baseScale, float maxTexture)
        {
            float longest = Mathf.Max(width, height);
            float scale = baseScale;
            for (int i = 0; i < 6; i++)
            {
                if (longest * scale <= maxTexture) break;
                scale *= 0.7f;
            }
            return scale;
        }

        /// <summary>
        /// Rounds up to a multiple of 16 with a minimum of 16; 100 becomes 112.
        /// </summary>
        private static int Round16(float value) => Mathf.Max(16, Mathf.CeilToInt(value / 16f) * 16);

        /// <summary>
        /// The projection without jitter, when it differs only slightly from the active one.
        /// </summary>
        private static Matrix4x4 CleanProjection(Camera camera)
        {
            Matrix4x4 active = camera.projectionMatrix;
            Matrix4x4 clean = camera.nonJitteredProjectionMatrix;
            // The non-jittered matrix is used only if it is finite and non-zero and its x and y
            // scales are within 1% of the active matrix's; otherwise the active matrix is
            // returned.
            if (!float.IsNaN(clean.m00) && !float.IsNaN(clean.m11)
                && Mathf.Abs(clean.m00) > 1e-4f && Mathf.Abs(clean.m11) > 1e-4f
                && Mathf.Abs(clean.m00 / active.m00 - 1f) < 0.01f
                && Mathf.Abs(clean.m11 / active.m11 - 1f) < 0.01f) return clean;
            return active;
        }

        /// <summary>
        /// Maps the screen rect's NDC range onto −1..1. For the left half of the screen, left = −1
        /// and right = 0, giving m00 = 2 and m03 = 1, so NDC 0 maps to 1.
        /// </summary>
        private static Matrix4x4 Crop(Camera camera, float x, float y, float width, float height)
        {
            float sw = Mathf.Max(1f, Screen.width), sh = Mathf.Max(1f, Screen.height);
            float left = 2f * x / sw - 1f;
            float right = 2f * (x + width) / sw - 1f;
            float bottom = 2f * y / sh - 1f;
            float top = 2f * (y + height) / sh - 1f;
            Matrix4x4 crop = Matrix4x4.identity;
            crop.m00 = 2f / (right - left); crop.m03 = -(right + left) / (right - left);
            crop.m11 = 2f / (top - bottom); crop.m13 = -(top + bottom) / (top - bottom);
            return crop;
        }

        /// <summary>
        /// The list is rebuilt when the player object changes, when any collected renderer has been
        /// destroyed, or when the timer expires: every 0.5 s with parts and every 0.3 s while
        /// empty. A null player always leaves the list empty.
        /// </summary>
        private void RefreshItems(HighlightSlot slot, Player player, float now)
        {
            if (slot.Source != player)
            {
                slot.Source = player;
                slot.Items.Clear();
                slot.NextRefresh = 0f;
            }
            if (player == null) { slot.Items.Clear(); return; }

            bool lost = false;
            for (int i = 0; i < slot.Items.Count; i++)
                if (slot.Items[i].Renderer == null) { lost = true; break; }
            if (now < slot.NextRefresh && !lost) return;
            slot.NextRefresh = now + (slot.Items.Count > 0 ? 0.5f : 0.3f);

            scratch.Clear();
            player.GetComponentsInChildren(true, scratch);
            CollectLodSkips(player);
            int before = slot.Items.Count;
            slot.Items.Clear();
            // Point 1 m above the player's root, used for the MaxPartDistance test.
            Vector3 center = player.transform.position + Vector3.up;
            for (int i = 0; i < scratch.Count; i++)
            {
                Renderer r = scratch[i];
                // Shadow-only renderers, coarser LOD renderers and renderers with near-zero scale
                // are skipped.
                if (r == null || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly
                    || lodSkip.Contains(r)) continue;
                if (r.transform.lossyScale.sqrMagnitude < 1e-6f) continue;
                // Uses the closer of bounds centre and pivot, so a part counts if either lies
                // within range.
                float distance = Mathf.Min((r.bounds.center - center).sqrMagnitude,
                    (r.transform.position - center).sqrMagnitude);
                if (distance > MaxPartDistance * MaxPartDistance) continue;

                // Only skinned renderers with a mesh, and mesh renderers with a filter and mesh,
                // are kept, since BuildParts and MeshBounds need the shared mesh.
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    if (skinned.sharedMesh != null)
                        slot.Items.Add(new DrawItem { Renderer = r, Skinned = skinned });
                }
                else if (r is MeshRenderer)
                {
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    if (filter != null && filter.sharedMesh != null)
                        slot.Items.Add(new DrawItem { Renderer = r, Filter = filter });
                }
            }
            scratch.Clear();
            if (Settings.DebugLogging.Value && before != slot.Items.Count)
                Plugin.Log.LogInfo("Highlight: " + player.GetPlayerName() + " hat "
                    + slot.Items.Count + " Körperteile zum Zeichnen.");
        }

        /// <summary>
        /// Returns the existing slot if its root is alive and still under the given parent;
        /// otherwise the slot is destroyed and rebuilt under the new parent.
        /// </summary>
        private HighlightSlot SlotFor(Transform parent, ZDOID id)
        {
            if (slots.TryGetValue(id, out HighlightSlot slot))
            {
                if (slot.Root != null && slot.Root.transform.parent == parent) return slot;
                slot.Destroy();
                slots.Remove(id);
            }
            slot = HighlightSlot.Create(parent, slots.Count);
            slots[id] = slot;
            return slot;
        }

        private static void Fade(HighlightSlot slot, float goal, float seconds, float delta)
        {
            // Linear fade at 1/seconds per step unit of delta; 0 seconds switches at once.
            slot.Alpha = seconds > 0f ? Mathf.MoveTowards(slot.Alpha, goal, delta / seconds) : goal;
        }

        // One-time setup

        private bool EnsureInitialised()
        {
            // Setup is tried once; later calls return the stored outcome.
            if (initialised) return !unavailable;
            initialised = true;
            Shader flat = Shader.Find("Hidden/Internal-Colored");
            spriteShader = Shader.Find("Sprites/Default");
            if (flat == null || spriteShader == null)
            {
                Fail("Benötigte Standard-Shader fehlen (Hidden/Internal-Colored: " + (flat != null)
                    + ", Sprites/Default: " + (spriteShader != null) + ").");
                return false;
            }
            solidOn = NewSolid(flat, 1f);
            solidOff = NewSolid(flat, 0f);
            // Both solid materials depend on these properties for colour, blending and depth test,
            // so setup stops if the shader lacks them.
            if (!solidOn.HasProperty("_Color") || !solidOn.HasProperty("_SrcBlend")
                || !solidOn.HasProperty("_DstBlend") || !solidOn.HasProperty("_ZTest"))
            {
                Fail("Hidden/Internal-Colored hat in dieser Spielversion nicht die erwarteten Eigenschaften.");
                return false;
            }
            quad = NewQuad();
            humanoid = NewHumanoid();
            // Layers that block the occlusion rays.
            occlusionMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "terrain", "vehicle");
            projectionFlip = CalibrateProjection();
            // Removing before adding keeps a second setup from registering the callback twice.
            Camera.onPreRender -= OnPreRender;
            Camera.onPreRender += OnPreRender;
            preRenderHooked = true;
            if (Settings.DebugLogging.Value)
                Plugin.Log.LogInfo("Highlight bereit. Sichtcheck-Maske: " + occlusionMask
                    + ", Menschenform für ferne Spieler: " + (humanoid != null)
                    + ", Projektions-Korrektur: " + projectionFlip
                    + ", Grafik-API: " + SystemInfo.graphicsDeviceType
                    + ", UV beginnt oben: " + SystemInfo.graphicsUVStartsAtTop);
            return true;
        }

        /// <summary>
        /// Converts a projection to the GPU convention for drawing into a texture, then applies the
        /// measured flip if needed.
        /// </summary>
        private Matrix4x4 ToTexture(Matrix4x4 projection)
        {
            Matrix4x4 gpuProjection = GL.GetGPUProjectionMatrix(projection, true);
            return projectionFlip ? FlipY * gpuProjection : gpuProjection;
        }

        /// <summary>
        /// Measures whether command-buffer drawing into a texture ends up mirrored against a plain
        /// blit. A marker with its lower four rows opaque is blitted and read at rows 1 and 6. A
        /// quad covering the lower-left quarter is then drawn through the same matrix path that
        /// ToTexture uses and read the same way. Differing results return true. Unreadable results
        /// or errors return false.
        /// </summary>
        private bool CalibrateProjection()
        {
            RenderTexture saved = RenderTexture.active;
            RenderTexture markerResult = null, testResult = null;
            Texture2D marker = null, read = null;
            try
            {
                marker = new Texture2D(8, 8, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave
                };
                Color32[] pixels = new Color32[64];
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                        pixels[y * 8 + x] = new Color32(255, 255, 255, (byte)(y < 4 ? 255 : 0));
                marker.SetPixels32(pixels);
                marker.Apply(false);

                read = new Texture2D(8, 8, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                markerResult = NewTestTexture();
                Graphics.Blit(marker, markerResult);
                float markerBottom = Probe(markerResult, read, 1, 1);
                float markerTop = Probe(markerResult, read, 1, 6);
                bool markerUpright = markerBottom > 0.5f && markerTop < 0.5f;
                bool markerFlipped = markerBottom < 0.5f && markerTop > 0.5f;
                if (!markerUpright && !markerFlipped)
                {
                    Plugin.Log.LogWarning("Highlight: Bildausrichtung nicht messbar (Referenz), nehme Standard.");
                    return false;
                }

                testResult = NewTestTexture();
                Matrix4x4 ortho = Matrix4x4.Ortho(0f, 1f, 0f, 1f, -1f, 1f);
                cmd.Clear();
                cmd.SetRenderTarget(testResult);
                cmd.ClearRenderTarget(false, true, ClearColor);
                cmd.SetViewProjectionMatrices(Matrix4x4.identity, GL.GetGPUProjectionMatrix(ortho, true));
                // The unit quad scaled by half covers 0..0.5 in both axes, which is the same four
                // rows as the marker's opaque half, and column 1 lies inside it.
                cmd.DrawMesh(quad, Matrix4x4.Scale(new Vector3(0.5f, 0.5f, 1f)), solidOn, 0, 0);
                Graphics.ExecuteCommandBuffer(cmd);
                float pipelineBottom = Probe(testResult, read, 1, 1);
                float pipelineTop = Probe(testResult, read, 1, 6);
                bool pipelineUpright = pipelineBottom > 0.5f && pipelineTop < 0.5f;
                bool pipelineFlipped = pipelineBottom < 0.5f && pipelineTop > 0.5f;
                if (!pipelineUpright && !pipelineFlipped)
                {
                    Plugin.Log.LogWarning("Highlight: Bildausrichtung nicht messbar (Test), nehme Standard.");
                    return false;
                }
                // The flip is needed exactly when the drawn quad does not land where the blitted
                // marker did.
                bool agree = markerUpright ? pipelineUpright : pipelineFlipped;
                return !agree;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Highlight: Kalibrierung fehlgeschlagen: " + ex.Message);
                return false;
            }
            finally
            {
                // Restores the previous active target and destroys every temporary texture,
                // whether calibration succeeded, returned early or threw.
                RenderTexture.active = saved;
                cmd.Clear();
                if (markerResult != null) { markerResult.Release(); UnityEngine.Object.Destroy(markerResult); }
                if (testResult != null) { testResult.Release(); UnityEngine.Object.Destroy(testResult); }
                DestroyObject(marker);
                DestroyObject(read);
            }
        }

        /// <summary>
        /// 8×8 linear, point-filtered, single-sample, so the probed pixels hold exact values.
        /// </summary>
        private static RenderTexture NewTestTexture()
        {
            RenderTexture rt = new RenderTexture(8, 8, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Linear) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, antiAliasing = 1,
                hideFlags = HideFlags.HideAndDontSave };
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Reads the whole 8×8 target into the CPU texture and returns the alpha of one pixel.
        /// </summary>
        private static float Probe(RenderTexture rt, Texture2D read, int x, int y)
        {
            RenderTexture.active = rt;
            read.ReadPixels(new Rect(0f, 0f, 8f, 8f), 0, 0);
            return read.GetPixel(x, y).a;
        }

        private void Fail(string reason)
        {
            // Stops later setup attempts from reporting success; the rest of the plugin keeps
            // running.
            unavailable = true;
            Plugin.Log.LogWarning("Körper-Markierung deaktiviert: " + reason + " Die Pfeile laufen weiter.");
        }

        /// <summary>
        /// White with the given alpha. One/Zero blending replaces whatever is in the target.
        /// Culling is off, and with no depth test or write every triangle of a part is drawn
        /// regardless of order.
        /// </summary>
        private static Material NewSolid(Shader shader, float alpha)
        {
            Material m = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            m.SetColor("_Color", new Color(1f, 1f, 1f, alpha));
            m.SetInt("_SrcBlend", (int)BlendMode.One);
            m.SetInt("_DstBlend", (int)BlendMode.Zero);
            m.SetInt("_Cull", (int)CullMode.Off);
            m.SetInt("_ZWrite", 0);
            m.SetInt("_ZTest", (int)CompareFunction.Always);
            return m;
        }

        private static Mesh NewQuad()
        {
            // Unit square from 0 to 1 in x and y with matching UVs and white vertex colours, so a
            // plain identity matrix covers the whole target under the unit-quad projection.
            Mesh m = new Mesh { name = "SolvoTia_Quad", hideFlags = HideFlags.HideAndDontSave };
            m.vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f),
                new Vector3(1f, 1f, 0f), new Vector3(0f, 1f, 0f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            m.colors32 = new[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255),
                new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) };
            m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            // The bounds are set explicitly instead of computed, and are much larger than the
            // square.
            m.bounds = new Bounds(new Vector3(0.5f, 0.5f, 0f), new Vector3(100f, 100f, 100f));
            return m;
        }

        /// <summary>
        /// A simple human figure made of ellipsoids, for players without a loaded body.
        /// </summary>
        private static Mesh NewHumanoid()
        {
            // Seven ellipsoids make up the figure: head, chest, hips, two legs and two arms tilted
            // 7° outward. The head's top is at 1.68 + 0.12 = 1.80 m and the legs reach down to
            // 0.47 − 0.48 = −0.01 m, matching HumanoidHeight. Any error returns null.
            try
            {
                List<Vector3> vertices = new List<Vector3>();
                List<int> triangles = new List<int>();
                AddEllipsoid(vertices, triangles, new Vector3(0f, 1.68f, 0f), new Vector3(0.105f, 0.12f, 0.105f), 0f);
                AddEllipsoid(vertices, triangles, new Vector3(0f, 1.33f, 0f), new Vector3(0.21f, 0.27f, 0.12f), 0f);
                AddEllipsoid(vertices, triangles, new Vector3(0f, 1.02f, 0f), new Vector3(0.18f, 0.13f, 0.11f), 0f);
                for (int side = -1; side <= 1; side += 2)
                {
                    AddEllipsoid(vertices, triangles, new Vector3(0.095f * side, 0.47f, 0f), new Vector3(0.085f, 0.48f, 0.085f), 0f);
                    AddEllipsoid(vertices, triangles, new Vector3(0.3f * side, 1.22f, 0f), new Vector3(0.06f, 0.34f, 0.06f), 7f * side);
                }
                Color32[] colors = new Color32[vertices.Count];
                for (int i = 0; i < colors.Length; i++) colors[i] = new Color32(255, 255, 255, 255);
                Mesh mesh = new Mesh { name = "SolvoTia_Humanoid", hideFlags = HideFlags.HideAndDontSave };
                mesh.SetVertices(vertices);
                mesh.SetTriangles(triangles, 0);
                mesh.colors32 = colors;
                mesh.RecalculateBounds();
                return mesh;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Menschenform für ferne Spieler nicht verfügbar: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A unit sphere of 8 rings by 12 slices is scaled by the radii, rotated about z by the
        /// roll angle and moved to the centre. The seam repeats one column, so each ellipsoid adds
        /// 9 × 13 = 117 vertices and 192 triangles.
        /// </summary>
        private static void AddEllipsoid(List<Vector3> vertices, List<int> triangles,
            Vector3 center, Vector3 radii, float rollDegrees)
        {
            const int rings = 8, slices = 12;
            int start = vertices.Count;
            Quaternion roll = Quaternion.Euler(0f, 0f, rollDegrees);
            for (int i = 0; i <= rings; i++)
            {
                float phi = Mathf.PI * i / rings;
                float y = Mathf.Cos(phi), ringRadius = Mathf.Sin(phi);
                for (int j = 0; j <= slices; j++)
                {
                    float theta = 2f * Mathf.PI * j / slices;
                    Vector3 local = new Vector3(ringRadius * Mathf.Cos(theta) * radii.x, y * radii.y,
                        ringRadius * Mathf.Sin(theta) * radii.z);
                    vertices.Add(center + roll * local);
                }
            }
            for (int i = 0; i < rings; i++)
                for (int j = 0; j < slices; j++)
                {
                    // a is the vertex on this ring and b the one below it on the next ring; two
                    // triangles close each cell between slices j and j + 1.
                    int a = start + i * (slices + 1) + j, b = a + slices + 1;
                    triangles.Add(a); triangles.Add(b); triangles.Add(a + 1);
                    triangles.Add(a + 1); triangles.Add(b); triangles.Add(b + 1);
                }
        }

        private static void DestroyObject(UnityEngine.Object o)
        {
            // Null-tolerant destroy used for all shared objects built here.
            if (o != null) UnityEngine.Object.Destroy(o);
        }
    }
}

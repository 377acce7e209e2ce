/*
 * Holds one player's highlight: a UI root with three stretched RawImage layers (glow, fill,
 * outline) and the render targets and materials that feed them. EnsureTargets must run before
 * Bind, because Bind points every material and image at whatever targets exist at that moment; a
 * released target leaves its layer with a null texture. The glow uses a pyramid of halved
 * textures. Down materials read the mask or the previous level, up materials read each level, and
 * per-tap H and V materials read the smallest level and GlowTmp, with alpha set from GlowKernel
 * weights times a gain. ReleaseTargets frees only the textures, while Destroy also frees the
 * materials and the UI objects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SolvoTia
{
    internal sealed class HighlightSlot
    {
        /// <summary>
        /// Upper bound on pyramid depth: GlowLevels is sized to it, and EnsureTargets clamps the
        /// requested level count into 1..MaxGlowLevels.
        /// </summary>
        internal const int MaxGlowLevels = 4;

        internal GameObject Root;
        internal RectTransform RootRect;
        internal RawImage GlowImage;
        internal RawImage FillImage;
        internal RawImage StrokeImage;
        internal RenderTexture Mask;
        internal RenderTexture Stroke;
        internal RenderTexture Glow;
        internal RenderTexture GlowTmp;
        /// <summary>
        /// Level 0 is half the target size and each later level halves again, never below 4 pixels
        /// per side; slots at or past GlowLevelCount are null.
        /// </summary>
        internal readonly RenderTexture[] GlowLevels = new RenderTexture[MaxGlowLevels];
        internal int GlowLevelCount;

        internal Material StrokeMaterial;
        internal readonly TapPattern StrokePattern = new TapPattern();
        /// <summary>
        /// TapPattern.Version starts at 0 and only increases, so -1 never matches and the first
        /// Bind with a stroke target always applies the pattern.
        /// </summary>
        internal int StrokeVersion = -1;

        internal readonly BlurKernel GlowKernel = new BlurKernel();
        internal Material[] DownMaterials = new Material[0];
        internal Material[] UpMaterials = new Material[0];
        internal Material[] HMaterials = new Material[0];
        internal Material[] VMaterials = new Material[0];
        /// <summary>
        /// These hold the kernel version, tap count and gains last written into the H/V materials;
        /// starting at -1 makes the first glow Bind retune.
        /// </summary>
        private int kernelVersion = -1;
        private float appliedGainH = -1f;
        private float appliedGainV = -1f;
        private int appliedCount = -1;

        internal Player Source;
        internal float NextRefresh;
        internal bool UseProxy;
        internal bool Far;
        internal float NextSight;
        internal float HiddenGoal;

        internal float Alpha;
        internal float Hidden;
        internal float Phase;
        internal bool Active;
        internal bool Ready;

        /// <summary>
        /// Cached after the first read of GlowFormat, so the support query runs only once.
        /// </summary>
        static RenderTextureFormat? glowFormat;

        static RenderTextureFormat GlowFormat
        {
            get
            {
                if (glowFormat == null)
                {
                    // Half-float is used when the device can render to it; otherwise the glow uses
                    // 8-bit ARGB32 like the mask.
                    glowFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
                        ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;
                }
                return glowFormat.Value;
            }
        }

        internal readonly List<DrawItem> Items = new List<DrawItem>();
        internal readonly List<DrawPart> Parts = new List<DrawPart>();
        internal bool Fresh = true;
        internal int LastFrame;
        internal float LastTime;
        internal float LastDrawn;
        internal float LastGood;
        internal float LastGoodDraw;
        internal bool HasCenter;
        internal Vector2 LastCenter;
        internal bool BoxValid;
        internal bool BoxProxy;
        internal Vector3 BoxMin;
        internal Vector3 BoxMax;
        internal Matrix4x4 PlanProxy;
        internal bool PlanStroke;
        internal bool PlanGlow;
        internal float PlanX;
        internal float PlanY;
        internal float PlanWidth;
        internal float PlanHeight;
        internal string Name;
        internal Color PlayerColor = Color.white;

        internal static HighlightSlot Create(Transform parent, int index)
        {
            // Phase is staggered by 0.9 per index, so slot 3 starts at 2.7; the root stays
            // inactive until SetActive(true).
            HighlightSlot slot = new HighlightSlot { Phase = index * 0.9f };
            slot.Root = new GameObject("SolvoTia_Highlight", typeof(RectTransform));
            slot.RootRect = slot.Root.GetComponent<RectTransform>();
            slot.RootRect.SetParent(parent, false);
            slot.RootRect.anchorMin = slot.RootRect.anchorMax = slot.RootRect.pivot = new Vector2(0.5f, 0.5f);
            // Later UI siblings render on top, so being the first sibling puts the highlight
            // beneath the parent's other children.
            slot.RootRect.SetAsFirstSibling();

            // Creation order sets draw order: glow at the back, then fill, then outline on top.
            slot.GlowImage = NewImage("Glow", slot.RootRect);
            slot.FillImage = NewImage("Fill", slot.RootRect);
            slot.StrokeImage = NewImage("Outline", slot.RootRect);

            slot.Root.SetActive(false);
            return slot;
        }

        internal void SetActive(bool active)
        {
            // Skips redundant calls; once Destroy has nulled Root, nothing changes and Active
            // keeps its old value.
            if (Active != active && Root != null)
            {
                Active = active;
                Root.SetActive(active);
            }
        }

        internal void EnsureTargets(int width, int height, bool needStroke, bool needGlow, int levels, int antiAliasing)
        {
            Ensure(ref Mask, true, width, height, "SolvoTia_Mask", RenderTextureFormat.ARGB32, antiAliasing);
            Ensure(ref Stroke, needStroke, width, height, "SolvoTia_Outline", RenderTextureFormat.ARGB32, antiAliasing);
            Ensure(ref Glow, needGlow, width, height, "SolvoTia_Glow", GlowFormat, antiAliasing);

            // Every pyramid level is no-AA: blur input only ever wants a soft edge.
            levels = Mathf.Clamp(levels, 1, MaxGlowLevels);
            int w = width;
            int h = height;
            // Every level is visited, so levels past the requested count are released. Example:
            // 300x200 with levels 2 gives 150x100 and 75x50, GlowTmp at 75x50, and levels 2 and 3
            // are killed; a 6-pixel side becomes 4, not 3.
            for (int level = 0; level < MaxGlowLevels; level++)
            {
                w = Mathf.Max(4, w / 2);
                h = Mathf.Max(4, h / 2);
                bool wanted = needGlow && level < levels;
                Ensure(ref GlowLevels[level], wanted, w, h, "SolvoTia_GlowLevel" + level, GlowFormat, 1);
                // The ping texture matches the size of the last pyramid level.
                if (needGlow && level == levels - 1)
                    Ensure(ref GlowTmp, true, w, h, "SolvoTia_GlowTmp", GlowFormat, 1);
            }
            // With glow off, GlowTmp is freed and GlowLevelCount drops to 0, which makes Bind skip
            // the glow materials.
            if (!needGlow) Kill(ref GlowTmp);
            GlowLevelCount = needGlow ? levels : 0;
        }

        internal void Bind(Shader sprite, float gainH, float gainV)
        {
            if (Stroke != null)
            {
                // A freshly created stroke material gets its version reset, so the pattern branch
                // below runs for it.
                if (StrokeMaterial == null)
                {
                    StrokeMaterial = NewTapMaterial(sprite);
                    StrokeVersion = -1;
                }
                if (StrokeVersion != StrokePattern.Version)
                {
                    StrokeMaterial.color = Color.white;
                    StrokeVersion = StrokePattern.Version;
                }
                if (StrokeMaterial.mainTexture != Mask) StrokeMaterial.mainTexture = Mask;
            }

            // The glow path needs the target, at least one level and the ping texture. Material
            // pools only grow, so fewer levels or taps leave spare materials alive until Destroy.
            if (Glow != null && GlowLevelCount > 0 && GlowTmp != null)
            {
                int levels = GlowLevelCount;
                bool grew = false;
                DownMaterials = Grow(DownMaterials, levels, sprite, ref grew);
                UpMaterials = Grow(UpMaterials, levels, sprite, ref grew);
                HMaterials = Grow(HMaterials, GlowKernel.Count, sprite, ref grew);
                VMaterials = Grow(VMaterials, GlowKernel.Count, sprite, ref grew);

                for (int level = 0; level < levels; level++)
                {
                    // Downsampling chains from the full-size mask into level 0 and from each level
                    // into the next; upsampling reads each level itself.
                    SetTexture(DownMaterials[level], level == 0 ? Mask : GlowLevels[level - 1]);
                    SetTexture(UpMaterials[level], GlowLevels[level]);
                    // Colours are reset only when a pool grew, which re-initialises the new
                    // materials along with the kept ones.
                    if (grew)
                    {
                        DownMaterials[level].color = Color.white;
                        UpMaterials[level].color = Color.white;
                    }
                }

                // H taps read the smallest level and V taps read GlowTmp, which EnsureTargets
                // sized to match it.
                RenderTexture top = GlowLevels[levels - 1];
                bool retune = grew || kernelVersion != GlowKernel.Version
                    || appliedCount != GlowKernel.Count || !Mathf.Approximately(appliedGainH, gainH)
                    || !Mathf.Approximately(appliedGainV, gainV);
                for (int tap = 0; tap < GlowKernel.Count; tap++)
                {
                    if (retune)
                    {
                        float weight = GlowKernel.Weight[tap];
                        // Alpha carries the tap weight times the gain, capped at 0.98. For
                        // example, weight 0.3 with gain 2 gives 0.6, while weight 0.6 with gain 2
                        // would give 1.2 and is capped to 0.98.
                        HMaterials[tap].color = new Color(1f, 1f, 1f, Mathf.Clamp(weight * gainH, 0f, 0.98f));
                        VMaterials[tap].color = new Color(1f, 1f, 1f, Mathf.Clamp(weight * gainV, 0f, 0.98f));
                    }
                    SetTexture(HMaterials[tap], top);
                    SetTexture(VMaterials[tap], GlowTmp);
                }
                if (retune)
                {
                    kernelVersion = GlowKernel.Version;
                    appliedCount = GlowKernel.Count;
                    appliedGainH = gainH;
                    appliedGainV = gainV;
                }
            }

            // The images always take the current targets, so a layer whose target is absent gets a
            // null texture.
            FillImage.texture = Mask;
            StrokeImage.texture = Stroke;
            GlowImage.texture = Glow;
        }

        /// <summary>
        /// Disables the layers and releases every render target. The targets are
        /// re-created by the next EnsureTargets call.
        /// </summary>
        internal void ReleaseTargets()
        {
            // All three images are made together in Create, so checking FillImage covers the
            // others.
            if (FillImage != null)
            {
                FillImage.enabled = false;
                StrokeImage.enabled = false;
                GlowImage.enabled = false;
            }
            Kill(ref Mask);
            Kill(ref Stroke);
            Kill(ref Glow);
            for (int i = 0; i < GlowLevels.Length; i++) Kill(ref GlowLevels[i]);
            Kill(ref GlowTmp);
            // With zero levels, Bind skips the glow until EnsureTargets runs again.
            GlowLevelCount = 0;
            Ready = false;
        }

        internal void Destroy()
        {
            ReleaseTargets();
            if (StrokeMaterial != null) { UnityEngine.Object.Destroy(StrokeMaterial); StrokeMaterial = null; }
            // The pools become empty arrays, so any later Bind would create fresh materials
            // through Grow.
            DestroyAll(ref DownMaterials);
            DestroyAll(ref UpMaterials);
            DestroyAll(ref HMaterials);
            DestroyAll(ref VMaterials);
            if (Root != null) UnityEngine.Object.Destroy(Root);
            Root = null;
        }

        static void SetTexture(Material material, Texture texture)
        {
            if (material.mainTexture != texture) material.mainTexture = texture;
        }

        /// <summary>Grows a material pool, keeping the existing materials.</summary>
        static Material[] Grow(Material[] source, int count, Shader sprite, ref bool grown)
        {
            // Returns the same array when it is already large enough and leaves grown untouched;
            // grown is only ever set, never cleared, so one flag can collect several calls.
            if (source.Length >= count) return source;
            Material[] bigger = new Material[count];
            for (int i = 0; i < count; i++) bigger[i] = i < source.Length ? source[i] : NewTapMaterial(sprite);
            grown = true;
            return bigger;
        }

        static void DestroyAll(ref Material[] materials)
        {
            for (int i = 0; i < materials.Length; i++)
                if (materials[i] != null) UnityEngine.Object.Destroy(materials[i]);
            // Reset to an empty array rather than null, so Length reads and Grow keep working
            // afterwards.
            materials = new Material[0];
        }

        static void Ensure(ref RenderTexture texture, bool needed, int width, int height, string name, RenderTextureFormat format, int antiAliasing)
        {
            if (!needed)
            {
                Kill(ref texture);
                return;
            }
            // The texture is reused only when size, anti-aliasing and format match and the GPU
            // resource still exists; IsCreated is false after a release or a lost context.
            if (texture != null && texture.width == width && texture.height == height
                && texture.antiAliasing == antiAliasing && texture.format == format && texture.IsCreated()) return;
            Kill(ref texture);
            // No depth buffer, linear colour and clamped bilinear sampling without mips;
            // HideAndDontSave keeps it out of the hierarchy and scene saves, so Kill must free it
            // explicitly.
            texture = new RenderTexture(width, height, 0, format, RenderTextureReadWrite.Linear)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                autoGenerateMips = false,
                antiAliasing = antiAliasing,
                hideFlags = HideFlags.HideAndDontSave,
            };
            texture.Create();
        }

        static void Kill(ref RenderTexture texture)
        {
            if (texture != null)
            {
                // Release frees the GPU memory at once; Destroy then removes the object itself.
                texture.Release();
                UnityEngine.Object.Destroy(texture);
                texture = null;
            }
        }

        static Material NewTapMaterial(Shader sprite)
        {
            return new Material(sprite) { hideFlags = HideFlags.HideAndDontSave };
        }

        static RawImage NewImage(string name, Transform parent)
        {
            // Each layer stretches over the root's full rect, ignores raycasts so it never blocks
            // input, and starts disabled.
            GameObject child = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            RectTransform rect = child.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            RawImage image = child.GetComponent<RawImage>();
            image.raycastTarget = false;
            image.enabled = false;
            return image;
        }
    }

    /// <summary>
    /// A collected body renderer with the component that holds its mesh: Skinned for a skinned
    /// renderer, Filter for a mesh renderer.
    /// </summary>
    internal struct DrawItem
    {
        internal Renderer Renderer;
        internal SkinnedMeshRenderer Skinned;
        internal MeshFilter Filter;
    }

    /// <summary>
    /// One submesh of a renderer to draw into the mask.
    /// </summary>
    internal struct DrawPart
    {
        internal Renderer Renderer;
        internal int Sub;
    }
}

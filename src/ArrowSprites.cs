/*
 * Rasterises the marker polygon chosen in Settings into two white 128x128 alpha sprites, a fill
 * and an outline, from a signed distance to the polygon's edges. Refresh compares the current
 * shape and outline thickness with the last build and returns true only when it rebuilt. Replaced
 * sprites and their textures wait in retired until DestroyRetired runs. Dispose retires the
 * current pair too, so everything ever built is destroyed there.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SolvoTia
{
    /// <summary>
    /// The arrow shapes, rasterised once at a fixed 128x128 and sampled with
    /// trilinear filtering. A fixed resolution keeps memory independent
    /// of the saved size and of how far the arrow has been scaled up.
    /// </summary>
    internal sealed class ArrowSprites
    {
        const int Side = 128;

        // Authored in -1..1 with +y up.
        static readonly Vector2[] Pointer =
        {
            new Vector2(0f, 1f), new Vector2(0.8f, -0.85f), new Vector2(0f, -0.45f), new Vector2(-0.8f, -0.85f),
        };
        /// <summary>
        /// Vertices run in order and the last joins the first, as SignedDistance walks them.
        /// </summary>
        static readonly Vector2[] Arrow =
        {
            new Vector2(0f, 0.95f), new Vector2(0.8f, 0.05f), new Vector2(0.3f, 0.05f),
            new Vector2(0.3f, -0.95f), new Vector2(-0.3f, -0.95f), new Vector2(-0.3f, 0.05f), new Vector2(-0.8f, 0.05f),
        };
        static readonly Vector2[] Chevron =
        {
            new Vector2(0f, 0.8f), new Vector2(0.95f, -0.15f), new Vector2(0.95f, -0.8f),
            new Vector2(0f, -0.15f), new Vector2(-0.95f, -0.8f), new Vector2(-0.95f, -0.15f),
        };
        static readonly Vector2[] Triangle =
        {
            new Vector2(0f, 1f), new Vector2(0.87f, -0.5f), new Vector2(-0.87f, -0.5f),
        };

        internal Sprite Fill { get; private set; }

        internal Sprite Outline { get; private set; }

        ArrowShape shape;
        float thickness;
        bool built;
        /// <summary>
        /// Holds the sprites and textures replaced by Refresh, kept alive until DestroyRetired.
        /// </summary>
        readonly List<UnityEngine.Object> retired = new List<UnityEngine.Object>();

        /// <summary>Rebuilds only on an actual change of shape or outline thickness.</summary>
        internal bool Refresh()
        {
            ArrowShape wanted = Settings.Shape.Value;
            float outline = Settings.OutlineThickness.Value;
            // Thickness is compared with Mathf.Approximately, so tiny float drift does not trigger
            // a rebuild.
            if (built && wanted == shape && Mathf.Approximately(outline, thickness)) return false;

            if (built)
            {
                // A superseded sprite can still be named by an arrow image's
                // retained draw state until the renderer lets go of it, so it is
                // moved aside rather than destroyed or recoloured in place.
                Retire(Fill);
                Retire(Outline);
            }

            Build(wanted, outline);
            shape = wanted;
            thickness = outline;
            built = true;
            // True tells the caller that new Fill and Outline sprites are in place.
            return true;
        }

        internal void DestroyRetired()
        {
            foreach (UnityEngine.Object retiredObject in retired)
                if (retiredObject != null) UnityEngine.Object.Destroy(retiredObject);
            retired.Clear();
        }

        internal void Dispose()
        {
            // Clearing built makes the next Refresh build from scratch.
            if (built)
            {
                Retire(Fill);
                Retire(Outline);
                Fill = null;
                Outline = null;
                built = false;
            }
            DestroyRetired();
        }

        void Retire(Sprite sprite)
        {
            if (sprite == null) return;
            // Both are queued, since destroying a sprite does not destroy its texture.
            retired.Add(sprite.texture);
            retired.Add(sprite);
        }

        void Build(ArrowShape wanted, float outline)
        {
            Vector2[] polygon = PolygonOf(wanted);

            // Width of the antialiased edge.
            float edge = 1f / Side;

            // One pixel spans 2/Side in the -1..1 space, so edge is half a pixel. The polygon
            // shrinks to leave room for the outline band: outline 0.1 gives 1 - 0.1 - 0.0117 ≈
            // 0.888, and large outlines bottom out at 0.3.
            float fillScale = Mathf.Clamp(1f - outline - edge * 1.5f, 0.3f, 1f);

            Color32[] fillPixels = new Color32[Side * Side];
            Color32[] outlinePixels = new Color32[Side * Side];

            for (int row = 0; row < Side; row++)
            for (int col = 0; col < Side; col++)
            {
                // Pixel centres map to -1..1; row 0 is the bottom row of a Texture2D, which
                // matches +y up.
                Vector2 p = new Vector2((col + 0.5f) / Side * 2f - 1f, (row + 0.5f) / Side * 2f - 1f);
                // Evaluating at p/fillScale and multiplying back gives the distance to the shrunk
                // polygon in texture units.
                float d = SignedDistance(p / fillScale, polygon) * fillScale;

                // Alpha ramps across one edge width: d = -edge/2 gives 255, d = 0 about 128, and d
                // = +edge/2 gives 0.
                byte fillAlpha = ToByte(0.5f - d / edge);
                // The outline is the same shape grown by outline, solid inside as well; at
                // thickness 0.001 or less it is fully transparent.
                byte outlineAlpha = outline > 0.001f ? ToByte(0.5f - (d - outline) / edge) : (byte)0;
                // RGB stays white; only alpha carries the shape.
                fillPixels[row * Side + col] = new Color32(255, 255, 255, fillAlpha);
                outlinePixels[row * Side + col] = new Color32(255, 255, 255, outlineAlpha);
            }

            Fill = MakeSprite("SolvoTia_Arrow", fillPixels);
            Outline = MakeSprite("SolvoTia_ArrowOutline", outlinePixels);
        }

        static Sprite MakeSprite(string name, Color32[] pixels)
        {
            Texture2D texture = new Texture2D(Side, Side, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            texture.SetPixels32(pixels);
            // Builds the mip chain and drops the CPU copy, so the pixels cannot be read back
            // afterwards.
            texture.Apply(true, true);

            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, Side, Side), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        static byte ToByte(float alpha)
        {
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f);
        }

        static Vector2[] PolygonOf(ArrowShape wanted)
        {
            switch (wanted)
            {
                case ArrowShape.Arrow: return Arrow;
                case ArrowShape.Chevron: return Chevron;
                case ArrowShape.Triangle: return Triangle;
                default: return Pointer;
            }
        }

        /// <summary>Negative when the point is inside the polygon.</summary>
        static float SignedDistance(Vector2 p, Vector2[] vertices)
        {
            // Starts from the squared distance to vertex 0 and keeps the minimum over every edge
            // segment; the square root is taken once at the end.
            float distance = Vector2.Dot(p - vertices[0], p - vertices[0]);
            float inside = 1f;

            for (int i = 0, j = vertices.Length - 1; i < vertices.Length; j = i, i++)
            {
                Vector2 edge = vertices[j] - vertices[i];
                Vector2 toPoint = p - vertices[i];
                // Clamping the projection to 0..1 keeps the closest point on the segment, not on
                // the infinite line.
                Vector2 closest = toPoint - edge * Mathf.Clamp01(Vector2.Dot(toPoint, edge) / Vector2.Dot(edge, edge));
                distance = Mathf.Min(distance, Vector2.Dot(closest, closest));

                bool aboveI = p.y >= vertices[i].y;
                bool belowJ = p.y < vertices[j].y;
                bool leftOfEdge = edge.x * toPoint.y > edge.y * toPoint.x;
                // The sign flips for each edge crossing a horizontal ray from p, so an odd
                // crossing count leaves it negative, meaning inside.
                if ((aboveI && belowJ && leftOfEdge) || (!aboveI && !belowJ && !leftOfEdge)) inside = -inside;
            }
            return inside * Mathf.Sqrt(distance);
        }
    }
}

/*
 * Checks the rules beneath the jobs, one part at a time. Target collection merges loaded players
 * with the server list, and the blur kernel and tap pattern are built under caps with versioned
 * rebuilds. Further tests cover arrow sprite building and swapping, name colours, arrow placement
 * on the screen edge and highlight opacity over distance. Most parts are built directly and fed
 * settings, and a few run frames through the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SolvoTia.Tests
{
    /// <summary>The rules that the jobs rest on, grouped by the part that holds them.</summary>
    public sealed class RuleTests : HostTest
    {
        [Fact]
        public void TargetCollectorRepeatsNoLoadedPlayerAndNeverReturnsTheDeadThroughTheServer()
        {
            // Anna is loaded and alive, Tot is loaded but dead, and the server lists Anna, Tot and
            // Fern. The result holds Anna once, from the loaded player, and Fern as a server-only
            // target with no Player. Tot is left out both as a loaded player and from the server.
            Host.AddPlayer("Anna", 2, new Vector3(5f, 0f, 5f));
            Host.AddPlayer("Tot", 3, new Vector3(6f, 0f, 6f)).m_dead = true;
            foreach (var (name, id) in new[] { ("Anna", 2u), ("Tot", 3u), ("Fern", 4u) })
                Host.Net.m_players.Add(new ZNet.PlayerInfo { m_name = name, m_characterID = new ZDOID(1000L, id), m_position = new Vector3(100f, 0f, 100f) });
            Load();
            var collector = new TargetCollector();
            var targets = new List<Target>();

            collector.Collect(Host.Local, targets);
            Assert.Equal(new[] { "Anna", "Fern" }, targets.Select(t => t.Name));
            Assert.NotNull(targets[0].Player);
            Assert.Null(targets[1].Player);
            // Fern was listed at y 0, so the collector lifts a server-only position to 2.4.
            Assert.Equal(2.4f, targets[1].Position.y, 4);

            Settings.ShowDeadPlayers.Value = true;
            // The same list is passed again and ends with exactly these three names, so Tot now
            // appears and nothing is left over from the first call.
            collector.Collect(Host.Local, targets);
            Assert.Equal(new[] { "Anna", "Tot", "Fern" }, targets.Select(t => t.Name));
        }

        [Fact]
        public void BlurKernelWeightsSumToOneAndTheCapSpreadsTapsInsteadOfDroppingThem()
        {
            var kernel = new BlurKernel();
            // With a width of 1.5 and a cap of 13, the kernel uses 11 taps starting at offset -5,
            // and their weights sum to 1.
            kernel.Configure(1.5f, 13);
            Assert.Equal(11, kernel.Count);
            Assert.Equal(-5f, kernel.Offset[0]);
            Assert.Equal(1f, kernel.Weight.Take(kernel.Count).Sum(), 4);

            // A width of 4 needs more taps than the cap of 9 allows. The 9 taps instead span -12
            // to 12, three units apart, so the blur keeps its reach.
            kernel.Configure(4f, 9);
            Assert.Equal(9, kernel.Count);
            Assert.Equal(-12f, kernel.Offset[0], 3);
            Assert.Equal(12f, kernel.Offset[8], 3);
            Assert.Equal(1f, kernel.Weight.Sum(), 4);

            int version = kernel.Version;
            // A change this small leaves the version as it is, so nothing is rebuilt.
            kernel.Configure(4.001f, 9);
            Assert.Equal(version, kernel.Version);
        }

        [Fact]
        public void TapPatternKeepsItsRingsWithinTheCapAndRebuildsOnlyOnAChange()
        {
            var pattern = new TapPattern();
            // With radius 6 and a cap of 32, there are 20 to 32 taps on more than two rings. Each
            // tap lies at 6 × ring / (RingCount - 1), so ring 0 is the centre and the last ring is
            // at radius 6. Adding up each tap's ring weight gives 1.
            pattern.Configure(6f, 32, true, 1f);
            Assert.InRange(pattern.Offsets.Count, 20, 32);
            Assert.True(pattern.RingCount > 2);
            for (int i = 0; i < pattern.Offsets.Count; i++)
                Assert.Equal(6f * pattern.RingOf[i] / (pattern.RingCount - 1), pattern.Offsets[i].magnitude, 3);
            Assert.Equal(1f, pattern.RingOf.Sum(r => pattern.RingWeight[r]), 3);

            int version = pattern.Version;
            // A radius change of 0.005 keeps the version. Lowering the cap to 12 raises it by
            // exactly one and leaves 7 to 12 taps.
            pattern.Configure(6.005f, 32, true, 1f);
            Assert.Equal(version, pattern.Version);
            pattern.Configure(6f, 12, true, 1f);
            Assert.Equal(version + 1, pattern.Version);
            Assert.InRange(pattern.Offsets.Count, 7, 12);
        }

        [Fact]
        public void ArrowSpritesAreOpaqueInsideAndClearOutsideAndRebuildOnlyOnAChange()
        {
            Load();
            var sprites = new ArrowSprites();
            // For each shape, the 128-pixel centre is opaque and both corners are clear, in the
            // fill and in the outline. The outline also covers more total alpha than the fill.
            foreach (ArrowShape shape in Enum.GetValues(typeof(ArrowShape)))
            {
                Settings.Shape.Value = shape;
                Assert.True(sprites.Refresh());
                foreach (Sprite sprite in new[] { sprites.Fill, sprites.Outline })
                {
                    Assert.Equal(1f, sprite.texture.GetPixel(64, 64).a);
                    Assert.Equal(0f, sprite.texture.GetPixel(0, 0).a);
                    Assert.Equal(0f, sprite.texture.GetPixel(127, 127).a);
                }
                Assert.True(Coverage(sprites.Outline.texture) > Coverage(sprites.Fill.texture));
            }
            // Refresh reports true only when a setting that shapes the sprites has changed.
            Assert.False(sprites.Refresh());
            Settings.OutlineThickness.Value = 0.2f;
            Assert.True(sprites.Refresh());
        }

        /// <summary>
        /// Adds up the alpha of all 128 × 128 pixels as a measure of how much of the texture is
        /// covered.
        /// </summary>
        static float Coverage(Texture2D texture)
        {
            float sum = 0f;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++) sum += texture.GetPixel(x, y).a;
            return sum;
        }

        [Fact]
        public void ReplacedArrowSpritesAreDestroyedOnTheDrawAfterTheSwap()
        {
            Host.AddPlayer("Rechts", 2, new Vector3(40f, 0f, 0f));
            Load();
            Frames(1);
            // After the shape change the Image holds a new sprite, while the old one still exists
            // during that frame. It is destroyed on the next frame. Unity's overloaded == reports
            // a destroyed object as null, so this is checked with == rather than Assert.Null.
            Image fill = Shown<Image>("SolvoTia_ArrowFill").Single();
            Sprite old = fill.sprite;

            Settings.Shape.Value = ArrowShape.Chevron;
            Frames(1);
            Assert.NotSame(old, fill.sprite);
            Assert.True(old != null);
            Frames(1);
            Assert.True(old == null);
            Assert.True(fill.sprite != null);
        }

        [Fact]
        public void ColorOfGivesANameTheSameFullColourInEveryRun()
        {
            Color birte = MarkerOverlay.ColorOf("Birte");
            // A hash that changes between runs, such as string.GetHashCode, would not hold this.
            Assert.Equal("RGBA(0.51, 0.25, 1.00, 1.00)", birte.ToString());
            Assert.NotEqual(birte.ToString(), MarkerOverlay.ColorOf("Carl").ToString());
        }

        [Fact]
        public void ArrowsSitOnTheScreenRectangleOrOnTheEllipseInsideIt()
        {
            // Oben is up and to the right, so both shares are positive. On the rectangle the
            // larger share is 1; on the ellipse the squared shares add up to 1.
            Host.AddPlayer("Oben", 2, new Vector3(60f, 40f, 20f));
            Load();
            Frames(1);
            Vector2 edge = EdgeShare(Arrows().Single());
            Assert.Equal(1f, Mathf.Max(Mathf.Abs(edge.x), Mathf.Abs(edge.y)), 3);
            Assert.True(edge.x > 0f && edge.y > 0f);

            Settings.EdgeShapeSetting.Value = EdgeShape.Ellipse;
            Frames(1);
            edge = EdgeShare(Arrows().Single());
            Assert.Equal(1f, edge.x * edge.x + edge.y * edge.y, 3);
        }

        /// <summary>The arrow's offset from the screen centre, as a share of the half screen less the 28 unit margin.</summary>
        static Vector2 EdgeShare(Graphic arrow)
            => new Vector2((arrow.transform.position.x - 960f) / 932f, (arrow.transform.position.y - 540f) / 512f);

        [Fact]
        public void HighlightOpacityFollowsTheDistanceRamp()
        {
            Player birte = Host.AddPlayer("Birte", 2, Vector3.zero);
            Host.AddBody(birte);
            Load();
            Settings.HlVisibleNearOpacity.Value = 0.2f;
            // 4 m and 16 m are the ends of the ramp; a quarter of the way the smooth step gives 0.156.
            foreach (var (distance, opacity) in new[] { (4f, 0.2f), (7f, 0.325f), (30f, 1f) })
            {
                birte.transform.position = new Vector3(0f, 0f, distance);
                Frames(2);
                Assert.Equal(0.28f * opacity, Shown<RawImage>("Fill").Single().color.a, 3);
            }
        }
    }
}

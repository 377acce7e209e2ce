/*
 * Runs each end-to-end job of the plug-in against the HostTest host. Each test adds players,
 * bodies and walls, loads the plug-in and runs frames, sometimes with keys held. It then checks
 * the config file, the HUD graphics on show, the log output and the recorded graphics commands.
 * Settings are changed between frames to check that the next frame follows them. One shared
 * MethodInfo for EnemyHud.LateUpdate is used to check that the Harmony postfix is added and later
 * removed.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SolvoTia.Tests
{
    /// <summary>One test a job, each driving the plug-in as BepInEx and the engine do.</summary>
    public sealed class JobTests : HostTest
    {
        /// <summary>
        /// Looked up once so that several tests can ask Harmony for the postfixes on this method.
        /// </summary>
        static readonly MethodInfo LateUpdate = typeof(EnemyHud).GetMethod("LateUpdate");

        [Fact]
        public void LoadingWritesEverySettingKeepsSavedValuesAndPatchesTheHud()
        {
            // A config file written before loading holds one value changed by hand, so the test
            // can check that binding keeps it instead of writing the default.
            File.WriteAllText(Host.ConfigPath, "[04 - Arrow]\nSize = 50\n");
            Host.LoadPlugin();

            string[] lines = File.ReadAllLines(Host.ConfigPath);
            // 14 section headers and 65 "key = value" lines mean each setting is written out, not
            // only the one that was saved.
            Assert.Equal(14, lines.Count(l => l.StartsWith("[")));
            Assert.Equal(65, lines.Count(l => l.Contains(" = ")));
            Assert.Contains("Size = 50", lines);
            Assert.Equal(50f, Settings.Size.Value);

            var tagged = typeof(Settings).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
                .ToDictionary(f => f.Name, f => (ConfigurationManagerAttributes)((ConfigEntryBase)f.GetValue(null)).Description.Tags[0]);
            // The 65 orders are exactly 936 to 1000 with no gap or repeat, so each entry has its
            // own slot. Enabled takes the top, 1000, and DebugLogging the bottom, 936.
            Assert.Equal(Enumerable.Range(936, 65), tagged.Values.Select(a => a.Order.Value).OrderBy(o => o));
            Assert.Equal(1000, tagged["Enabled"].Order);
            Assert.Equal(936, tagged["DebugLogging"].Order);
            // Only these three entries are marked advanced; sorting the keys makes the check
            // independent of field order.
            Assert.Equal(new[] { "DebugLogging", "HlFlipImage", "TestTarget" }, tagged.Where(t => t.Value.IsAdvanced == true).Select(t => t.Key).OrderBy(k => k));

            Assert.Equal(Plugin.PluginGuid, Harmony.GetPatchInfo(LateUpdate).Postfixes.Single().owner);
        }

        [Fact]
        public void InBatchModeNothingIsBoundCreatedOrPatched()
        {
            Application.isBatchMode = true;
            Host.LoadPlugin();
            Host.RunFrame();

            Assert.False(File.Exists(Host.ConfigPath));
            Assert.Null(MarkerOverlay.Instance);
            // GetPatchInfo gives null for a method that was never patched, and the lifted
            // comparison null > 0 is false, so this holds whether there is no patch info or it has
            // no postfixes.
            Assert.False(Harmony.GetPatchInfo(LateUpdate)?.Postfixes.Count > 0);
            Assert.Contains("Headless-Modus", Output.ToString());
        }

        [Fact]
        public void AltBSwitchesTheAddOnWithAMessageButNotWhileChatting()
        {
            Host.AddPlayer("Carl", 3, new Vector3(40f, 0f, 0f));
            Load();
            Frames(1);
            Assert.Single(Arrows());

            // Alt+B turns Enabled off and logs a message; on the next frame nothing at all is
            // shown.
            Host.RunFrame(KeyCode.LeftAlt, KeyCode.B);
            Assert.False(Settings.Enabled.Value);
            Assert.Contains("[TopLeft] Player Locator: aus", Output.ToString());
            Frames(1);
            Assert.Empty(Host.Shown());

            // While chat has focus the same keys must not switch anything.
            Chat.instance.m_hasFocus = true;
            Host.RunFrame(KeyCode.LeftAlt, KeyCode.B);
            Assert.False(Settings.Enabled.Value);

            Chat.instance.m_hasFocus = false;
            // B without Alt does nothing. The last Alt+B switches the add-on back on, and the
            // arrow returns.
            Host.RunFrame(KeyCode.B);
            Assert.False(Settings.Enabled.Value);
            Host.RunFrame(KeyCode.LeftAlt, KeyCode.B);
            Assert.Contains("[TopLeft] Player Locator: an", Output.ToString());
            Assert.Single(Arrows());
        }

        [Fact]
        public void AltHSwitchesOnlyTheHighlight()
        {
            Host.AddBody(Host.AddPlayer("Birte", 2, new Vector3(0f, 0f, 10f)));
            Host.AddPlayer("Carl", 3, new Vector3(40f, 0f, 0f));
            Load();
            Frames(2);
            // Birte is in view and gets the three highlight images (glow, fill and outline). Carl,
            // 40 m to the side, gets only an arrow.
            Assert.Equal(3, Host.Shown().OfType<RawImage>().Count());

            Host.RunFrame(KeyCode.LeftAlt, KeyCode.H);
            Frames(1);
            Assert.False(Settings.HlEnabled.Value);
            Assert.Contains("[TopLeft] Player Locator Markierung: aus", Output.ToString());
            // Alt+H clears the highlight images but leaves Carl's arrow, so it switches only the
            // highlight.
            Assert.Empty(Host.Shown().OfType<RawImage>());
            Assert.Single(Arrows());
        }

        [Fact]
        public void PlayersOffScreenGetAnArrowOnTheEdgePointingAtThem()
        {
            Host.AddPlayer("Rechts", 2, new Vector3(40f, 0f, 0f));
            Host.AddPlayer("Hinten", 3, new Vector3(-30f, 0f, -30f));
            Host.AddPlayer("Vorn", 4, new Vector3(0f, 0f, 20f));
            Load();
            Frames(1);

            // Vorn is ahead and gets no arrow. Sorted by x, arrows[0] sits 28 units from the left
            // edge and points left (it is Hinten, behind). arrows[1] sits 28 units from the right
            // edge, at 1892, and points right (it is Rechts).
            var arrows = Arrows().OrderBy(a => a.transform.position.x).ToList();
            Assert.Equal(2, arrows.Count);
            Assert.Equal(28f, arrows[0].transform.position.x, 1);
            Assert.True(Pointing(arrows[0]).x < -0.9f);
            Assert.Equal(1920f - 28f, arrows[1].transform.position.x, 1);
            Assert.True(Pointing(arrows[1]).x > 0.9f);

            // Rechts is 40 m away and Hinten about 42.4 m. A minimum of 41 drops Rechts, and a
            // maximum of 42 then drops Hinten as well.
            Settings.MinDistance.Value = 41f;
            Frames(1);
            Assert.Single(Arrows());
            Settings.MaxDistance.Value = 42f;
            Frames(1);
            Assert.Empty(Arrows());

            Settings.MinDistance.Value = Settings.MaxDistance.Value = 0f;
            // With the minimap open nothing is shown.
            Minimap.m_open = true;
            Frames(1);
            Assert.Empty(Host.Shown());
        }

        [Fact]
        public void LabelsShowDistanceInMetresOrKilometresAndTheName()
        {
            Host.AddPlayer("Rechts", 2, new Vector3(40f, 0f, 0f));
            Host.AddPlayer("Fern", 3, new Vector3(1450f, 0f, -10f));
            Load();
            Frames(1);
            // Fern is about 1450.03 m away, shown as "1.5 km" with one decimal; Rechts shows as
            // "40 m". Ordinal sorting puts "1.5 km" first.
            Assert.Equal(new[] { "1.5 km", "40 m" }, Labels().OrderBy(l => l));

            Settings.ShowName.Value = true;
            Frames(1);
            // With names on, the name comes first and a newline separates it from the distance.
            Assert.Contains("Rechts\n40 m", Labels());

            Settings.ShowDistance.Value = false;
            Frames(1);
            Assert.Equal(new[] { "Fern", "Rechts" }, Labels().OrderBy(l => l));

            Settings.ShowName.Value = false;
            Frames(1);
            // With both name and distance off there are no labels, but both arrows stay.
            Assert.Empty(Labels());
            Assert.Equal(2, Arrows().Count);
        }

        [Fact]
        public void PlayersInViewGetFillOutlineAndGlowAlsoBehindWalls()
        {
            Host.AddBody(Host.AddPlayer("Birte", 2, new Vector3(0f, 0f, 10f)));
            Load();
            // The smoothing is 0 and each near/far pair of opacities is equal. So the fill alpha
            // depends only on whether the body is hidden: 0.28 when visible and 0.28 × 0.5 = 0.14
            // behind the wall.
            Settings.HlOcclusionSmoothing.Value = 0f;
            Settings.HlHiddenNearOpacity.Value = Settings.HlHiddenFarOpacity.Value = 0.5f;
            Settings.HlVisibleNearOpacity.Value = Settings.HlVisibleFarOpacity.Value = 1f;
            Frames(2);
            Assert.Equal(new[] { "Glow", "Fill", "Outline" }, Host.Shown().OfType<RawImage>().Select(i => i.gameObject.name));
            Assert.Equal(0.28f, Shown<RawImage>("Fill")[0].color.a, 3);
            // The body is drawn with its own renderer, in white, into the recorded graphics
            // commands.
            Assert.Contains("DrawRenderer Rumpf submesh 0 RGBA(1.00, 1.00, 1.00, 1.00)", Graphics.LastExecuted);

            // A wall between the camera and the whole body.
            Host.AddWall(new Vector3(0f, 1f, 5f), new Vector3(4f, 3f, 0.3f));
            Frames(5);
            Assert.Equal(0.14f, Shown<RawImage>("Fill")[0].color.a, 3);
            // A player hidden behind a wall but inside the view still gets no arrow.
            Assert.Empty(Arrows());

            // After Dispose the next draw sets everything up again.
            MarkerOverlay.Instance.Dispose();
            // The log is cleared so that the next check sees only commands recorded after Dispose.
            Graphics.LastExecuted.Clear();
            Frames(2);
            Assert.Contains("DrawRenderer Rumpf submesh 0 RGBA(1.00, 1.00, 1.00, 1.00)", Graphics.LastExecuted);
        }

        [Fact]
        public void APlayerKnownOnlyFromTheServerIsDrawnAsTheHumanoidProxy()
        {
            // Dora is known only from the server list and has no loaded player object. She still
            // gets the three highlight images, but from the humanoid mesh and with no renderer
            // draw.
            Host.Net.m_players.Add(new ZNet.PlayerInfo { m_name = "Dora", m_characterID = new ZDOID(1000L, 4), m_position = new Vector3(0f, 0f, 30f) });
            Load();
            Frames(2);
            Assert.Equal(3, Host.Shown().OfType<RawImage>().Count());
            Assert.Contains(Graphics.LastExecuted, c => c.StartsWith("DrawMesh SolvoTia_Humanoid"));
            Assert.DoesNotContain(Graphics.LastExecuted, c => c.StartsWith("DrawRenderer"));
        }

        [Fact]
        public void OnlyTheNearestMaxPlayersAreHighlighted()
        {
            // Nah is about 8.2 m away and Weiter about 12.2 m. With a limit of 1, only Nah, left
            // of the centre at 960, keeps a fill.
            Host.AddBody(Host.AddPlayer("Nah", 2, new Vector3(-2f, 0f, 8f)));
            Host.AddBody(Host.AddPlayer("Weiter", 3, new Vector3(2f, 0f, 12f)));
            Load();
            Settings.HlMaxPlayers.Value = 1;
            Frames(2);
            var fills = Shown<RawImage>("Fill");
            Assert.Single(fills);
            Assert.True(fills[0].transform.position.x < 960f);
        }

        [Fact]
        public void TheTestTargetCirclesTheLocalPlayer()
        {
            Load();
            Settings.TestTarget.Value = true;
            Settings.ShowName.Value = true;
            Frames(1);
            // It starts 35 m to the right, off screen.
            Assert.Equal(new[] { "Ixrator\n35 m" }, Labels());
            Assert.True(Pointing(Arrows().Single()).x > 0.9f);

            // A quarter turn later it is straight ahead: no arrow, a highlight instead.
            Time.time = Mathf.PI / 2f / 0.35f;
            Frames(2);
            Assert.Empty(Arrows());
            Assert.Equal(3, Host.Shown().OfType<RawImage>().Count());
        }

        [Fact]
        public void UnloadingRemovesThePatchAndEveryHudObject()
        {
            Host.AddBody(Host.AddPlayer("Birte", 2, new Vector3(0f, 0f, 10f)));
            Host.AddPlayer("Carl", 3, new Vector3(40f, 0f, 0f));
            Load();
            Frames(2);
            Assert.NotEqual(0, Host.Hud.m_hudRoot.transform.childCount);

            // Destroying the loader's object unloads everything. The instance is gone, the postfix
            // is removed, the HUD root has no children left and no pre-render callback remains.
            Object.Destroy(Host.Loader);
            Assert.Null(MarkerOverlay.Instance);
            Assert.False(Harmony.GetPatchInfo(LateUpdate)?.Postfixes.Count > 0);
            Assert.Equal(0, Host.Hud.m_hudRoot.transform.childCount);
            Assert.Null(Camera.onPreRender);
        }
    }
}

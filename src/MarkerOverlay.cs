/*
 * Plugin entry point and HUD hook. Awake binds Settings, publishes a MarkerOverlay as the static
 * Instance and patches EnemyHud.LateUpdate, so each HUD late update ends by calling Draw on that
 * overlay. Update polls the two hotkeys, and OnDestroy unpatches, disposes the overlay and clears
 * Instance, which turns the postfix into a no-op.
 */
using System;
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
}

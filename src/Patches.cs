/*
 * Harmony postfixes that run after the game's methods and hand what happened to MMRPlugin: the
 * main menu showing or going, the settings panel opening or closing, the local player's survivor
 * pick, and a run ending in a win.
 */
using HarmonyLib;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;

namespace LocalRatingSystem
{
    // The game's events that MMRPlugin follows, applied by the PatchAll in its Awake.

    [HarmonyPatch(typeof(MainMenuController), "Start")]
    internal static class MainMenuShowPatch
    {
        private static void Postfix()
        {
            // While Instance is null the event is dropped: no flag is set and no animation starts.
            if (MMRPlugin.Instance == null) return;
            MMRPlugin.Instance.IsMainMenuActive = true;
            MMRPlugin.Instance.StartPTSAnimation();
        }
    }

    [HarmonyPatch(typeof(MainMenuController), "OnDestroy")]
    internal static class MainMenuHidePatch
    {
        private static void Postfix()
        {
            if (MMRPlugin.Instance != null) MMRPlugin.Instance.IsMainMenuActive = false;
        }
    }

    [HarmonyPatch(typeof(SettingsPanelController), "OnEnable")]
    internal static class SettingsOpenPatch
    {
        private static void Postfix() => MMRPlugin.IsSettingsOpen = true;
    }

    [HarmonyPatch(typeof(SettingsPanelController), "OnDisable")]
    internal static class SettingsClosePatch
    {
        private static void Postfix() => MMRPlugin.IsSettingsOpen = false;
    }

    /// <summary>Keeps the local player's survivor by its display name token, e.g. COMMANDO_BODY_NAME.</summary>
    [HarmonyPatch(typeof(NetworkUser), nameof(NetworkUser.SetSurvivorPreferenceClient))]
    internal static class SurvivorPickPatch
    {
        /// <summary>
        /// Harmony fills __instance with the patched user and survivorDef by matching the original
        /// parameter's name, so renaming it breaks the binding; picks by remote users are ignored.
        /// </summary>
        private static void Postfix(NetworkUser __instance, SurvivorDef survivorDef)
        {
            if (__instance.isLocalPlayer && survivorDef != null) MMRPlugin.CurrentSelectedCharacter = survivorDef.displayNameToken;
        }
    }

    /// <summary>Only a winning ending makes the run a win.</summary>
    [HarmonyPatch(typeof(Run), nameof(Run.BeginGameOver))]
    internal static class GameOverPatch
    {
        private static void Postfix(GameEndingDef gameEndingDef)
        {
            // A null ending or a loss calls nothing, and ?. skips the call while Instance is null.
            if (gameEndingDef != null && gameEndingDef.isWin) MMRPlugin.Instance?.OnGameVictory();
        }
    }
}

/*
 * After the gameplay screen's to-lobby click handler runs, rerolls random skins when the per-match
 * reroll setting is enabled.
 */
using HandsOverSkins.Core;
using HarmonyLib;
using Jaws.Gameplay.UI;

namespace HandsOverSkins.Patches;

[HarmonyPatch(typeof(GameplayUiPresenter), nameof(GameplayUiPresenter.HandleToLobbyClicked))]
internal static class GameplayUi_ToLobby
{
    private static void Postfix()
    {
        if (Plugin.Cfg.RandomRerollEachMatch.Value)
            RandomSkins.Reroll(null);
    }
}

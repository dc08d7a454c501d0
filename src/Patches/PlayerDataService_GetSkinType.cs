/*
 * Postfix on the PlayerDataService.SkinType getter: when RandomSkins.IsRandom accepts the returned
 * value, replaces it with the skin RandomSkins.Resolve gives.
 */
using HandsOverSkins.Core;
using HarmonyLib;
using Jaws.Characters;
using Jaws.General;

namespace HandsOverSkins.Patches;

[HarmonyPatch(typeof(PlayerDataService), nameof(PlayerDataService.SkinType), MethodType.Getter)]
internal static class PlayerDataService_GetSkinType
{
    private static void Postfix(ref ESkinType __result)
    {
        // Errors are logged and swallowed, so the getter keeps its original value.
        try
        {
            if (RandomSkins.IsRandom(__result))
                __result = RandomSkins.Resolve(__result);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Random skin: {ex.Message}");
        }
    }
}

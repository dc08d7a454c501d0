/*
 * Before WardrobeService.TrySelectSkin runs, stores its instance in RandomSkins and, when the
 * chosen skin is random, rerolls that skin's character type.
 */
using HandsOverSkins.Core;
using HarmonyLib;
using Jaws.Characters;
using Jaws.Wardrobe;

namespace HandsOverSkins.Patches;

[HarmonyPatch(typeof(WardrobeService), nameof(WardrobeService.TrySelectSkin))]
internal static class WardrobeService_TrySelectSkin
{
    private static void Prefix(WardrobeService __instance, CharacterSkinConfig skin)
    {
        RandomSkins.Wardrobe = __instance;
        if (skin != null && RandomSkins.IsRandom(skin.skinType))
            RandomSkins.Reroll(skin.characterType);
    }
}

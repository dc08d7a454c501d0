/*
 * Harmony hooks that tie custom skins into the game's character provider, skin logic, visual
 * controller, chat and wardrobe screens. Every CharactersProvider entry point first calls
 * SkinInjector.EnsureInjected, so skin lookups see the injected skins whichever entry point runs
 * first. The TrySetSkin prefix rewrites the requested skin in a fixed order (live override, then
 * Random resolution, then a Default fallback) and hands the final value to the postfix through
 * __state. The postfix and the renderer, death and disposal hooks then keep hidden parts,
 * materials, stumps, held items and follow rigs in step with that skin. Most hooks catch and log
 * exceptions, so a failure here doesn't abort the game's own method.
 */
using HarmonyLib;
using Jaws.Characters;
using Jaws.MainMenu.UI.Wardrobe;
using Jaws.Providers;
using Jaws.Wardrobe;
using TMPro;
using UnityEngine.Localization;
using UnityEngine.UI;
using HandsOverSkins.API;
using HandsOverSkins.Core;

namespace HandsOverSkins.Patches
{
    /// <summary>
    /// Injects as soon as a provider is constructed; the GetSkins and TryGetSkin prefixes below
    /// call the same method again, so EnsureInjected runs on every lookup and not only once.
    /// </summary>
    [HarmonyPatch(typeof(CharactersProvider), MethodType.Constructor)]
    internal static class CharactersProvider_Ctor
    {
        private static void Postfix(CharactersProvider __instance)
            => SkinInjector.EnsureInjected(__instance);
    }

    [HarmonyPatch(typeof(CharactersProvider), nameof(CharactersProvider.GetSkins))]
    internal static class CharactersProvider_GetSkins
    {
        private static void Prefix(CharactersProvider __instance)
            => SkinInjector.EnsureInjected(__instance);
    }

    [HarmonyPatch(typeof(CharactersProvider), nameof(CharactersProvider.TryGetSkin))]
    internal static class CharactersProvider_TryGetSkin
    {
        private static void Prefix(CharactersProvider __instance)
            => SkinInjector.EnsureInjected(__instance);
    }

    // Undo the hidden parts right before the change and resolve live and Random skins
    // to a concrete skin before the game looks it up.
    [HarmonyPatch(typeof(CharacterSkinLogic), nameof(CharacterSkinLogic.TrySetSkin))]
    internal static class CharacterSkinLogic_TrySetSkin
    {
        /// <summary>
        /// __state is set to the requested skin before anything can throw or return early. If the
        /// provider is null or an exception is caught, the postfix still runs with the original
        /// request.
        /// </summary>
        private static void Prefix(CharacterSkinLogic __instance, ref ESkinType targetSkin, out ESkinType __state)
        {
            __state = targetSkin;
            try
            {
                HiddenParts.Restore(__instance);

                var provider = __instance._provider;
                // With no provider the skin is left untouched, and the game handles the call as if
                // this prefix did nothing.
                if (provider == null) return;
                SkinInjector.EnsureInjected(provider);

                // The live override is applied before the Random check, so an override that is
                // itself the Random entry is resolved to a concrete skin in the next step.
                if (LiveSkins.TryOverride(__instance, out var live))
                {
                    targetSkin = live;
                    __state = live;
                }
                if (RandomSkins.IsRandom(targetSkin))
                {
                    targetSkin = RandomSkins.Resolve(targetSkin);
                    __state = targetSkin;
                }
                // Numbers below SkinAPI.FirstSkinNumber are passed to the game unchanged. Only
                // custom numbers are checked against the provider.
                if ((int)targetSkin < SkinAPI.FirstSkinNumber) return;

                // Fall back to Default when the custom skin isn't installed here.
                if (!provider.TryGetSkin(__instance._characterType, targetSkin, out var cfg) || cfg == null)
                {
                    if (Plugin.Cfg.VerboseLogging.Value)
                        Plugin.Logger.LogInfo($"Skin #{(int)targetSkin} for {__instance._characterType} is not installed here, using Default.");
                    // For example, a player syncs a custom skin number that has no bundle on this
                    // machine: TryGetSkin fails, so the game sets Default instead of failing the
                    // lookup.
                    targetSkin = ESkinType.Default;
                }
                // __state is written once more so the postfix works with the skin the game will
                // actually set, including the Default fallback.
                __state = targetSkin;
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"TrySetSkin prefix: {e}"); }
        }

        private static void Postfix(CharacterSkinLogic __instance, ESkinType __state)
        {
            try
            {
                // Shaders that failed to resolve earlier get another try before materials and
                // hidden parts are applied for the new skin.
                ShaderResolver.RetryUnresolved();
                HiddenParts.Apply(__instance, __state);
                MaterialStates.Reapply(__instance);
                LiveSkins.Note(__instance, __state);
                Stumps.Track(__instance, __state);
                HeldItems.Apply(__instance, __state);
                // Only a skin that SkinAPI knows gets rendering matched and a follow rig attached.
                // Any other skin detaches a rig left over from a previous custom skin on this
                // character.
                if (SkinAPI.TryGetSkin(__state, out var skin))
                {
                    SkinRendering.Match(__instance);
                    FollowRigs.Attach(__instance, skin);
                }
                else
                {
                    FollowRigs.Detach(__instance);
                }
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"TrySetSkin postfix: {e}"); }
        }
    }

    // Reapply hidden parts, stumps and follow rigs after the game toggles the renderers.
    [HarmonyPatch(typeof(CharacterSkinLogic), nameof(CharacterSkinLogic.ShowHead))]
    internal static class CharacterSkinLogic_ShowHead
    {
        /// <summary>
        /// Head and full-body visibility are also recorded in LiveSkins. The hand hooks below only
        /// reapply the visuals.
        /// </summary>
        private static void Postfix(CharacterSkinLogic __instance, bool state)
        { LiveSkins.NoteShowHead(__instance, state); HiddenParts.Reapply(__instance); Stumps.Update(__instance); FollowRigs.Refresh(__instance); }
    }
    [HarmonyPatch(typeof(CharacterSkinLogic), nameof(CharacterSkinLogic.ShowFullBody))]
    internal static class CharacterSkinLogic_ShowFullBody
    {
        private static void Postfix(CharacterSkinLogic __instance, bool state)
        { LiveSkins.NoteShowFullBody(__instance, state); HiddenParts.Reapply(__instance); Stumps.Update(__instance); FollowRigs.Refresh(__instance); }
    }
    [HarmonyPatch(typeof(CharacterSkinLogic), nameof(CharacterSkinLogic.RestoreHands))]
    internal static class CharacterSkinLogic_RestoreHands
    {
        private static void Postfix(CharacterSkinLogic __instance)
        { HiddenParts.Reapply(__instance); Stumps.Update(__instance); FollowRigs.Refresh(__instance); }
    }
    [HarmonyPatch(typeof(CharacterSkinLogic), nameof(CharacterSkinLogic.CutHand))]
    internal static class CharacterSkinLogic_CutHand
    {
        private static void Postfix(CharacterSkinLogic __instance)
        { HiddenParts.Reapply(__instance); Stumps.Update(__instance); FollowRigs.Refresh(__instance); }
    }

    // Drop the per-character bookkeeping when the character goes away.
    [HarmonyPatch(typeof(CharacterSkinLogic), nameof(CharacterSkinLogic.Dispose))]
    internal static class CharacterSkinLogic_Dispose
    {
        /// <summary>
        /// Runs before the game's Dispose, so each store can still look up this instance while
        /// removing its entries.
        /// </summary>
        private static void Prefix(CharacterSkinLogic __instance)
        { HiddenParts.Forget(__instance); MaterialStates.Forget(__instance); LiveSkins.Forget(__instance); FollowRigs.Detach(__instance); Stumps.Untrack(__instance); HeldItems.Forget(__instance); }
    }

    // Reapply the dead/ghost materials after the game swaps materials.
    [HarmonyPatch(typeof(Jaws.Gameplay.Character.Visual.CharacterVisualController), nameof(Jaws.Gameplay.Character.Visual.CharacterVisualController.ReplaceMaterials))]
    internal static class CharacterVisual_ReplaceMaterials
    {
        private static void Postfix(Jaws.Gameplay.Character.Visual.CharacterVisualController __instance, Jaws.Utilities.Materials.EMaterialContentType contentType)
        {
            try { MaterialStates.OnReplaceMaterials(__instance, contentType); }
            catch (System.Exception e) { Plugin.Logger.LogError($"Ghost materials: {e}"); }
        }
    }

    // Reset to the alive appearance when a character controller is (re)initialized.
    [HarmonyPatch(typeof(Jaws.Gameplay.Character.Visual.CharacterVisualController), nameof(Jaws.Gameplay.Character.Visual.CharacterVisualController.Initialize))]
    internal static class CharacterVisual_Initialize
    {
        private static void Postfix(Jaws.Gameplay.Character.Visual.CharacterVisualController __instance)
        {
            try
            {
                // Clears the dead flag first, so OnDeadBody then applies the materials for a
                // living character. The controller is registered with LiveSkins afterwards.
                MaterialStates.SetDead(__instance, false);
                MaterialStates.OnDeadBody(__instance);
                LiveSkins.Register(__instance);
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"Dead materials (init): {e}"); }
        }
    }

    // Switch to the "dead" appearance when the body activates for a dead player.
    [HarmonyPatch(typeof(Jaws.Gameplay.Character.Visual.CharacterVisualController), nameof(Jaws.Gameplay.Character.Visual.CharacterVisualController.ActivateDeadBody))]
    internal static class CharacterVisual_ActivateDeadBody
    {
        /// <summary>
        /// OnDeadBody runs both before and after the game's method, so materials the game assigns
        /// in between are followed by a second pass.
        /// </summary>
        private static void Prefix(Jaws.Gameplay.Character.Visual.CharacterVisualController __instance)
        {
            try { MaterialStates.OnDeadBody(__instance); }
            catch (System.Exception e) { Plugin.Logger.LogError($"Dead materials: {e}"); }
        }
        private static void Postfix(Jaws.Gameplay.Character.Visual.CharacterVisualController __instance)
        {
            try { MaterialStates.OnDeadBody(__instance); }
            catch (System.Exception e) { Plugin.Logger.LogError($"Dead materials: {e}"); }
        }
    }

    // Follow the character's dead state.
    [HarmonyPatch(typeof(Jaws.Gameplay.Character.CharacterManager), "ClientHandleIsDeadChanged")]
    internal static class CharacterManager_IsDeadChanged
    {
        private static void Postfix(Jaws.Gameplay.Character.CharacterManager __instance, bool newValue)
        {
            // newValue is the character's new dead flag, passed on to MaterialStates for its
            // visual controller.
            try { MaterialStates.SetDead(__instance.characterVisualController, newValue); }
            catch (System.Exception e) { Plugin.Logger.LogError($"Ghost materials (dead state): {e}"); }
        }
    }

    // "HOSKIN …" chat lines synced by other players with the mod.
    [HarmonyPatch(typeof(Jaws.Chat.ChatContainerView), nameof(Jaws.Chat.ChatContainerView.AddPlayerMessage))]
    internal static class Chat_AddPlayerMessage
    {
        /// <summary>
        /// Returning false skips the game's AddPlayerMessage, so a chat line that LiveSkins handled
        /// is never displayed. If an exception is caught, the method returns true and the message
        /// shows as usual.
        /// </summary>
        private static bool Prefix(string messageText)
        {
            try { return !LiveSkins.TryHandleChat(messageText); }
            catch (System.Exception e) { Plugin.Logger.LogError($"Live skin chat: {e}"); return true; }
        }
    }

    // Star buttons on the wardrobe skin cards.
    [HarmonyPatch(typeof(WardrobeCharactersView), "BuildSkinCards")]
    internal static class WardrobeCharacters_BuildSkinCards
    {
        private static void Postfix(WardrobeCharactersView __instance)
        {
            try { Favorites.Decorate(__instance); }
            catch (System.Exception e) { Plugin.Logger.LogError($"Favorites: {e}"); }
        }
    }
    [HarmonyPatch(typeof(WardrobeCharactersView), "ClearSkinCards")]
    internal static class WardrobeCharacters_ClearSkinCards
    {
        /// <summary>
        /// Drops the star-card references before the game clears its cards, so Favorites holds none
        /// of the removed cards.
        /// </summary>
        private static void Prefix() => Favorites.ForgetCards();
    }

    // The Random card is always unlocked; custom skins too when UnlockCustomSkins is on.
    [HarmonyPatch(typeof(WardrobeService), nameof(WardrobeService.IsUnlocked),
        new System.Type[] { typeof(CharacterSkinConfig) })]
    internal static class WardrobeService_IsUnlockedSkin
    {
        private static void Postfix(WardrobeService __instance, CharacterSkinConfig skin, ref bool __result)
        {
            // The service is stored in RandomSkins on every unlock query.
            RandomSkins.Wardrobe = __instance;
            if (skin != null && RandomSkins.IsRandom(skin.skinType))
            {
                __result = true;   // the Random card is always selectable
                return;
            }
            // A true result from the game is never turned false. Otherwise a custom skin becomes
            // unlocked only when the setting is on. For example, a locked custom skin with
            // UnlockCustomSkins off stays locked.
            if (__result || skin == null || !Plugin.Cfg.UnlockCustomSkins.Value) return;
            if (SkinAPI.IsCustom(skin.skinType)) __result = true;
        }
    }

    // Custom skins show their own formatted description in the wardrobe text.
    [HarmonyPatch(typeof(WardrobeView), "HandleDescriptionRequested")]
    internal static class WardrobeView_HandleDescriptionRequested
    {
        /// <summary>
        /// __state carries the matched custom skin to the postfix. For a game description it stays
        /// null, and any earlier description override is cleared.
        /// </summary>
        private static void Prefix(LocalizedString description, out CustomSkin __state)
        {
            __state = null;
            if (LocalizationBridge.TryGetSkin(description, out var skin))
            {
                __state = skin;
                LocalizationBridge.EnsureEntries(false);
            }
            else DescriptionGuard.Clear();
        }

        private static void Postfix(WardrobeView __instance, CustomSkin __state)
        {
            // Game descriptions are left as the game rendered them. For a custom skin, the text is
            // replaced with its formatted description for the current locale.
            if (__state == null) return;
            try
            {
                var target = __instance.descriptionText;
                if (target != null) DescriptionGuard.Set(target, __state.FormatDescription(
                    LocalizationBridge.CurrentLocaleCode()));
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"Description postfix: {e}"); }
        }
    }

    // Create the table entries up front (before the first character-select description refresh).
    [HarmonyPatch(typeof(WardrobeView), "Open")]
    internal static class WardrobeView_Open
    {
        /// <summary>
        /// Creates the localization entries before the view opens.
        /// </summary>
        private static void Prefix() => LocalizationBridge.EnsureEntries(false);
    }

    [HarmonyPatch(typeof(WardrobeView), nameof(WardrobeView.Close))]
    internal static class WardrobeView_Close
    {
        /// <summary>
        /// Clears the description override on close, so it can't linger after the wardrobe closes.
        /// </summary>
        private static void Prefix() => DescriptionGuard.Clear();
    }
}

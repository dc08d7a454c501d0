/*
 * Runs each plugin job end to end against the shared Host fixture. Tests read Host.Log and files
 * written at start, open the wardrobe through Host.WardrobeView, play matches with Host.Play,
 * press keys on Keyboard.current and advance time with Host.Frames. All tests share global state:
 * Plugin.Cfg values, Host.PlayerData, the favourites file, the locale and registered skins. Config
 * values, player level and locale that a test changes are set back in finally blocks. The Type,
 * Alive and Dead helpers turn a skin Id into its assigned ESkinType and reach a character's two
 * skin logics.
 */
using BepInEx;
using HandsOverSkins.API;
using HandsOverSkins.Core;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Jaws;
using Jaws.Characters;
using Jaws.Chat;
using Jaws.Providers;
using Jaws.Utilities.Materials;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace HandsOverSkins.Tests;

/// <summary>One test a job of JOBS.md, acting through the game's own calls as the host does.</summary>
public class JobTests
{
    /// <summary>
    /// Custom skins get their ESkinType number at load, at or above SkinAPI.FirstSkinNumber, so
    /// tests look the number up by manifest Id rather than writing it out.
    /// </summary>
    private static ESkinType Type(string id) => Host.Skin(id).SkinType;

    /// <summary>
    /// Each character carries two CharacterSkinLogic instances, one on the living model and one on
    /// the death model; Alive and Dead reach them so tests can check that a switch moves both.
    /// </summary>
    private static CharacterSkinLogic Alive(Jaws.Gameplay.Character.CharacterManager m) => m.characterVisualController._aliveSkinLogic;

    private static CharacterSkinLogic Dead(Jaws.Gameplay.Character.CharacterManager m) => m.characterVisualController._deathSkinLogic;

    [Fact]
    public void Start_WritesConfig_AddsRuntime_RegistersDriver_PatchesAndQueuesBundles()
    {
        // The exact load line also pins how many bundles were queued at start.
        Assert.Contains("HandsOverSkins 1.1.0 loaded. 5 skin bundle(s) queued.", Host.Log);
        // The config file is named after Plugin.Guid, and each listed key must appear in its "key
        // = " form, showing the settings were bound and saved at start.
        var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
        foreach (var key in new[] { "UnlockCustomSkins", "Pool", "DescriptionFormat", "ArmIKForwardEnd", "RandomFavoriteKey", "StarSize" })
            Assert.Contains(key + " = ", cfg);
        // SkinsRuntime is an injected IL2CPP component, so it is searched for through
        // Il2CppType.Of rather than a managed type.
        Assert.NotEmpty(Object.FindObjectsByType(Il2CppType.Of<SkinsRuntime>(), FindObjectsSortMode.None));
        // FollowRigDriver has to be registered with ClassInjector before a follow rig can add it
        // as a component.
        Assert.True(ClassInjector.IsTypeRegisteredInIl2Cpp<FollowRigDriver>());
        // The plugin's Harmony id appears among the owners of the TrySetSkin patch, which shows
        // the skin-switch hook is installed.
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(CharacterSkinLogic), nameof(CharacterSkinLogic.TrySetSkin))).Owners);
        // The extra folder's bundle was discovered as well.
        Assert.Contains(SkinAPI.Skins, s => s.Id == "test-lucas-extra");
    }

    [Fact]
    public void Bundles_BecomeSkins_AndBrokenInputIsReportedAndSkipped()
    {
        // One well-formed bundle is checked field by field, from the character and body parts down
        // to held items.
        var coat = Host.Skin("test-gloria-coat");
        Assert.Equal(ECharacterType.Gloria, coat.Character);
        Assert.True((int)coat.SkinType >= SkinAPI.FirstSkinNumber);
        // Renderers keep their prefab names: Shirt holds the coat, and Arms holds both stumps in
        // manifest order.
        Assert.Equal(["Coat"], coat.BodyParts[ESkinBodyPart.Shirt].Select(r => r.name));
        Assert.Equal(["StumpL", "StumpR"], coat.BodyParts[ESkinBodyPart.Arms].Select(r => r.name));
        Assert.Equal([false, true], coat.StumpMeshes.Values);
        Assert.Equal([ESkinBodyPart.Hair], coat.HiddenParts);
        // The Skin material has a ghost variant but AutoDead off; the ghost test relies on this
        // when the dead hand keeps a non-dead material.
        Assert.NotNull(coat.Materials["Skin"].Ghost);
        Assert.False(coat.Materials["Skin"].AutoDead);
        Assert.Equal(64, coat.Portrait!.texture.width);
        // The German name read here is the one the wardrobe test later expects in the German
        // string table.
        Assert.Equal("Roter Mantel", coat.GetName("de"));
        Assert.Equal((2, 5, "Tester"), (coat.RequiredLevel, coat.Order, coat.Author));
        Assert.Single(coat.HeldItems);
        // The rig skin declares three follow slots.
        Assert.Equal(3, Host.Skin("test-lisa-rig").FollowSlots.Count);

        // Each kind of broken input leaves a log line that names the file or skin and the reason,
        // and loading carries on past it.
        Assert.Contains("broken.hoskin' is not a valid AssetBundle", Host.Log);
        Assert.Contains("empty.hoskin contains no skin manifest", Host.Log);
        Assert.Contains("Bad manifest 'manifest' in badjson.hoskin", Host.Log);
        Assert.Contains("Skin 'test-bob': unknown character 'Bob'", Host.Log);
        Assert.Contains("Skin 'test-noprefab': prefab 'Nope' not found in bundle.", Host.Log);
        // An unknown body part drops only that part, so the coat skin is still registered.
        Assert.Contains("Skin 'test-gloria-coat': unknown body part 'Tail' skipped.", Host.Log);
        // Skins rejected for an unknown character, a missing manifest or a missing prefab are not
        // registered at all.
        Assert.DoesNotContain(SkinAPI.Skins, s => s.Id is "test-bob" or "test-none" or "test-noprefab");
    }

    [Fact]
    public void Injection_AddsAConfigPerSkinSortedByOrder_AndInjectsLateSkins()
    {
        // GetSkins returns the provider's per-character list after injection, already sorted by
        // order.
        var list = Host.Provider.GetSkins(ECharacterType.Gloria);
        var coat = list.Single(c => c.skinType == Type("test-gloria-coat"));
        Assert.Equal(1, list.IndexOf(coat)); // order 5: after Default (0), before Gold (10)
        Assert.Equal((ECharacterType.Gloria, 2, 5), (coat.characterType, coat.requiredLevel, coat.order));
        Assert.Empty(coat.bodyParts[ESkinBodyPart.Hair]); // a hidden part gets an empty slot

        // Order -1 sorts before Default's 0, so this skin lands first in Garp's list only if
        // registering after injection inserts it into the live provider.
        var late = new CustomSkin { Id = "test-garp-late", DisplayName = "Late", Character = ECharacterType.Garp, Order = -1 };
        Assert.True(SkinAPI.RegisterSkin(late));
        Assert.Equal(late.SkinType, Host.Provider.GetSkins(ECharacterType.Garp)[0].skinType);
    }

    [Fact]
    public void Wardrobe_DescriptionNamesAndPortrait_GuardedAndRewrittenOnLocaleChange()
    {
        var coat = Host.Skin("test-gloria-coat");
        Host.PlayerData.Character = ECharacterType.Gloria;
        Host.WardrobeView.Open();
        var card = Host.WardrobeView.charactersView.Cards.Single(c => c.Config.skinType == coat.SkinType);
        // The expected text shows the layout: the name in bold at 120%, then the description, then
        // the author small and faded.
        card.RequestDescription();
        var text = Host.WardrobeView.descriptionText;
        Assert.Equal("<size=120%><b>Red Coat</b></size>\nA red coat.\n<size=75%><alpha=#99>by Tester</size>", text.text);
        // The guard puts the text back when the game overwrites it.
        text.text = "game text";
        // One frame is enough for the guard to notice the overwrite and write the skin's text
        // back.
        Host.Frames(1);
        Assert.StartsWith("<size=120%><b>Red Coat", text.text);
        // The custom card shows the skin's own portrait sprite.
        Assert.Same(coat.Portrait, card.portrait.sprite);
        // A skin without a portrait shows its base skin's card.
        Host.PlayerData.Character = ECharacterType.Lisa;
        Host.WardrobeView.Open();
        var cards = Host.WardrobeView.charactersView.Cards.ToList();
        Assert.Same(cards.Single(c => c.Config.skinType == ESkinType.Default).portrait.sprite,
            cards.Single(c => c.Config.skinType == Type("test-lisa-rig")).portrait.sprite);
        Host.WardrobeView.Close();

        try
        {
            // After the locale switch, the test waits 70 frames before it reads the General table
            // entry under the skin's LocalizationKey; the finally block sets English back.
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("de");
            Host.Frames(70);
            var entry = LocalizationSettings.StringDatabase.GetTable("General")!.GetEntry(coat.LocalizationKey);
            Assert.StartsWith("<size=120%><b>Roter Mantel</b>", entry!.Value);
        }
        finally { LocalizationSettings.SelectedLocale = Locale.CreateLocale("en"); }
    }

    [Fact]
    public void Unlocking_KeepsRequiredLevel_UnlockCustomSkinsAndTheRandomCard()
    {
        var configs = Host.Provider.GetSkins(ECharacterType.Ben);
        var locked = configs.Single(c => c.skinType == Type("test-ben-locked"));
        var random = configs.Single(c => RandomSkins.IsRandom(c.skinType));
        var night = configs.Single(c => c.skinType == ESkinType.Night);
        var level = Host.PlayerData.Level;
        try
        {
            // At level 0 the custom skin with a required level stays locked, yet the Random card
            // is still offered.
            Host.PlayerData.Level = 0;
            Assert.False(Host.Wardrobe.IsUnlocked(locked));
            Assert.True(Host.Wardrobe.IsUnlocked(random));
            // UnlockCustomSkins opens custom skins whatever the level, but game skins with a level
            // lock, such as Night, stay locked.
            Plugin.Cfg.UnlockCustomSkins.Value = true;
            Assert.True(Host.Wardrobe.IsUnlocked(locked));
            Assert.False(Host.Wardrobe.IsUnlocked(night));
        }
        finally { Plugin.Cfg.UnlockCustomSkins.Value = false; Host.PlayerData.Level = level; }
    }

    [Fact]
    public void WearingACustomSkin_HidesDefaults_MatchesLayer_OffsetsHeldItems_AndFallsBack()
    {
        var m = Host.Play(ECharacterType.Gloria, Type("test-gloria-coat"));
        // Host.Materials returns an empty list for a hidden default renderer; this is how both
        // replaced and hidden parts show here.
        Assert.Empty(Host.Materials(Host.Renderer(m, "Gloria_outfit"))); // replaced
        Assert.Empty(Host.Materials(Host.Renderer(m, "Gloria_hair")));   // hidden part
        // The default left hand is hidden too, since the skin brings its own left arm part.
        Assert.Empty(Host.Materials(Host.Renderer(m, "Gloria_hand_l")));
        Assert.NotEmpty(Host.Materials(Host.Renderer(m, "Gloria_head")));
        var coat = Host.Renderer(m, "Coat(Clone)");
        // The instantiated skin renderer takes the game's character layer and rendering layer
        // mask.
        Assert.Equal((GameContent.CharacterLayer, GameContent.CharacterMask), (coat.gameObject.layer, coat.renderingLayerMask));
        // The cards bone carries the held-item offset and scale from the skin's HeldItems entry.
        var cards = Alive(m)._rigBones["cards"];
        Assert.True(cards.localPosition == new Vector3(0f, 0.02f, 0.03f) && cards.localScale == new Vector3(2f, 2f, 2f));

        // Switching to a game skin shows the default outfit again and returns the cards bone to
        // the position it has under game skins.
        Alive(m).TrySetSkin(ESkinType.Gold);
        Assert.NotEmpty(Host.Materials(Host.Renderer(m, "Gloria_outfit")));
        Assert.True(cards.localPosition == new Vector3(0f, -0.08f, 0.03f));
        // A custom skin that is not installed here falls back to Default.
        Assert.True(Alive(m).TrySetSkin((ESkinType)123456789));
        // TrySetSkin reports success even though it wore Default instead of the missing skin.
        Assert.Equal(ESkinType.Default, Alive(m).CurrentSkinType);
    }

    [Fact]
    public void RandomCard_ResolvesFromThePool_RerollsOnSelectAndAfterEachMatch()
    {
        var random = Host.Provider.GetSkins(ECharacterType.Livia).Single(c => RandomSkins.IsRandom(c.skinType));
        var level = Host.PlayerData.Level;
        try
        {
            // Level 100 unlocks everything, so the pool depends only on RandomPool; CustomOnly
            // leaves the two custom Livia skins.
            Host.PlayerData.Level = 100;
            Plugin.Cfg.RandomPool.Value = "CustomOnly";
            // Selecting the Random card rolls at once and stores the pick as the player's skin.
            Assert.True(Host.Wardrobe.TrySelectSkin(random));
            var m = Host.Play(ECharacterType.Livia);
            var first = Alive(m).CurrentSkinType;
            Assert.Contains(first, new[] { Type("test-livia-a"), Type("test-livia-b") });
            Assert.Equal(first, Host.PlayerData.SkinType); // kept until a reroll
            // Returning to the lobby ends the match, and that triggers a reroll.
            Host.Ui.HandleToLobbyClicked();
            Assert.NotEqual(first, Host.PlayerData.SkinType); // two in the pool: no repeat
            var second = Host.PlayerData.SkinType;
            // Selecting Random again also rerolls; with two skins and no repeats, the pick must go
            // back to the first one.
            Host.Wardrobe.TrySelectSkin(random);
            Assert.Equal(first, Host.PlayerData.SkinType);
            Assert.NotEqual(second, first);
        }
        finally { Plugin.Cfg.RandomPool.Value = "Unlocked"; Host.PlayerData.Level = level; Host.PlayerData.SkinType = ESkinType.Default; }
    }

    [Fact]
    public void Favorites_StarToggledSavedAndSortedFirst()
    {
        var b = Type("test-livia-b");
        Host.PlayerData.Character = ECharacterType.Livia;
        Host.WardrobeView.Open();
        var view = Host.WardrobeView.charactersView;
        var card = view.Cards.Single(c => c.Config.skinType == b);
        // Each card gets a star button as a child named HOS_Favorite.
        var star = card.transform.Find("HOS_Favorite")!;
        // Clicking the star toggles the favourite and saves the favourites file at once.
        star.GetComponent<Button>()!.onClick.Invoke();
        try
        {
            Assert.Contains("test-livia-b", File.ReadAllLines(Path.Combine(Paths.ConfigPath, "HandsOverSkins.favorites.txt")));
            // A white star marks a starred skin.
            Assert.Equal(Color.white, star.GetComponent<Image>()!.color);
            var order = view.Cards.Select(c => c.Config.skinType).ToList();
            // With RandomCardFirst on, the Random card leads and the newly starred skin follows
            // it.
            Assert.True(RandomSkins.IsRandom(order[0]));
            Assert.Equal(b, order[1]);
            // The wardrobe is reopened so the cards are rebuilt under the new setting, which puts
            // Random last.
            Plugin.Cfg.RandomCardFirst.Value = false;
            Host.WardrobeView.Open();
            Assert.True(RandomSkins.IsRandom(view.Cards.Last().Config.skinType));
        }
        finally
        {
            Plugin.Cfg.RandomCardFirst.Value = true;
            Host.WardrobeView.Open();
            // Clicking the star again unstars the skin; the wardrobe is reopened first so the card
            // list matches the restored setting.
            view.Cards.Single(c => c.Config.skinType == b).transform.Find("HOS_Favorite")!.GetComponent<Button>()!.onClick.Invoke();
            Host.WardrobeView.Close();
        }
    }

    [Fact]
    public void LiveChange_StepsTheSkinOnBothBodies_NotWhileChatting_KeepingCutHands()
    {
        var m = Host.Play(ECharacterType.Livia, ESkinType.Default);
        // The left hand is cut first so the test can check that the cut survives a live skin step.
        Alive(m).CutHand(false);
        try
        {
            // While chat mode is on, the next-skin key must not change the skin.
            Host.Chat.IsChatMode = true;
            Keyboard.current.Press(Key.F7);
            Host.Frames(1);
            Assert.Equal(ESkinType.Default, Alive(m).CurrentSkinType);
        }
        finally { Host.Chat.IsChatMode = false; }

        // F7 is the default next-skin key; the frame step lets the per-frame key check run.
        Keyboard.current.Press(Key.F7);
        Host.Frames(1);
        // Level 1: Default, then the two custom skins (order 100) are unlocked.
        Assert.Equal(Type("test-livia-a"), Alive(m).CurrentSkinType);
        // The death model's logic steps along with the living one.
        Assert.Equal(Type("test-livia-a"), Dead(m).CurrentSkinType);
        // After the switch, the game's cut-hand mesh is still shown.
        Assert.True(Host.Renderer(m, "Livia_hand_L_cutted").enabled);
        // F6 steps back, from the first custom skin to Default.
        Keyboard.current.Press(Key.F6);
        Host.Frames(1);
        Assert.Equal(ESkinType.Default, Alive(m).CurrentSkinType);
    }

    [Fact]
    public void LiveSync_SendsAChatLine_AppliesReceivedOnes_AndHidesThem()
    {
        // A Harmony prefix on AddPlayerMessage records every message text; Priority.First runs it
        // before other prefixes, so it sees lines before they are hidden.
        var seen = new List<string>();
        var harmony = new Harmony("tests.chat-spy");
        ChatSpy.Seen = seen;
        harmony.Patch(AccessTools.Method(typeof(ChatContainerView), nameof(ChatContainerView.AddPlayerMessage)),
            prefix: new HarmonyMethod(typeof(ChatSpy), nameof(ChatSpy.Prefix)) { priority = Priority.First });
        try
        {
            // Plays with a second character, Gloria; the chat lines show the local player as
            // client 1 and the other player as client 2.
            var m = Host.Play(ECharacterType.Livia, ESkinType.Default, ESkinType.Default, ECharacterType.Gloria);
            Keyboard.current.Press(Key.F7);
            Host.Frames(1);
            // A live step sends "HOSKIN <client id> <skin number>" as a chat line.
            Assert.Contains($"HOSKIN 1 {(int)Alive(m).CurrentSkinType}", seen);

            var other = Object.FindObjectsByType(Il2CppType.Of<Jaws.Gameplay.Character.CharacterManager>(), FindObjectsSortMode.None)
                .Select(o => o.Cast<Jaws.Gameplay.Character.CharacterManager>()).Single(c => c.ClientId == 2);
            // A received line with the marker and the other client's id switches that client's
            // skin.
            Host.Chat.AddPlayerMessage($"Gloria: HOSKIN 2 {(int)Type("test-gloria-coat")}");
            Assert.Equal(Type("test-gloria-coat"), Alive(other).CurrentSkinType);
            // Marker lines never reach the visible chat.
            Assert.DoesNotContain(Host.Chat.Lines, l => l.Contains("HOSKIN"));
        }
        finally { harmony.UnpatchAll("tests.chat-spy"); }
    }

    /// <summary>
    /// The class is static so Harmony can call Prefix, and the test sets Seen to its own list
    /// before patching.
    /// </summary>
    private static class ChatSpy
    {
        public static List<string> Seen = new();
        /// <summary>
        /// Harmony binds messageText by name to the patched method's argument of the same name.
        /// </summary>
        public static void Prefix(string messageText) => Seen.Add(messageText);
    }

    [Fact]
    public void GhostAndDeadMaterials_FromTemplatesOrShipped_OnlyWhenDeadByDefault()
    {
        var m = Host.Play(ECharacterType.Gloria, Type("test-gloria-coat"));
        var coat = Host.Renderer(m, "Coat(Clone)");
        var hand = Host.Renderer(m, "HandL(Clone)");
        var visual = m.characterVisualController;

        // With GhostOnlyWhenDead on, a living player's coat keeps its normal material even after
        // the game's Body ghost call.
        visual.ReplaceMaterials(EMaterialContentType.Body);
        Host.Frames(1);
        Assert.DoesNotContain("Ghost", Host.Materials(coat)[0]); // alive player, GhostOnlyWhenDead
        try
        {
            Plugin.Cfg.GhostOnlyWhenDead.Value = false;
            visual.ReplaceMaterials(EMaterialContentType.Hands);
            Assert.Equal(GameContent.GhostShader, coat.sharedMaterials[0].shader!.name); // made from the game's template
            Assert.Equal("Skin_Ghost", Host.Materials(hand)[0]);                          // shipped by the skin
            // A Default call turns the coat back to its normal material.
            visual.ReplaceMaterials(EMaterialContentType.Default);
            Assert.DoesNotContain("Ghost", Host.Materials(coat)[0]);
        }
        finally { Plugin.Cfg.GhostOnlyWhenDead.Value = true; }

        // Once the character is dead, the death model's coat uses the game's dissolve shader.
        m.IsDead = true;
        Host.Frames(1);
        Assert.Equal(GameContent.DissolveShader, Host.Renderer(m, "Coat(Clone)", dead: true).sharedMaterials[0].shader!.name);
        Assert.DoesNotContain("Dead", Host.Materials(Host.Renderer(m, "HandL(Clone)", dead: true))[0]); // AutoDead off
    }

    [Fact]
    public void Stumps_ShowOnACutHand_HideTheGameCutMesh_AndGoBackOnRestore()
    {
        var m = Host.Play(ECharacterType.Gloria, Type("test-gloria-coat"));
        var stump = Host.Renderer(m, "StumpL(Clone)");
        var cut = Host.Renderer(m, "Gloria_hand_L_cutted");
        // Stumps stay hidden while both hands are whole.
        Assert.Empty(Host.Materials(stump));

        // CutHand(false) cuts the left hand.
        Alive(m).CutHand(false);
        Assert.Equal(["Gloria_Stump"], Host.Materials(stump)); // HO_AutoStump takes the game's stump material
        // The game's own cut mesh is hidden, so only the stump shows.
        Assert.Empty(Host.Materials(cut));
        // The right stump stays hidden until the right hand is cut.
        Assert.Empty(Host.Materials(Host.Renderer(m, "StumpR(Clone)")));
        Alive(m).CutHand(true);
        Assert.EndsWith("_Skin", Host.Materials(Host.Renderer(m, "StumpR(Clone)"))[0]); // its own material back

        // RestoreHands hides the stump again, and the game's cut mesh gets its material back.
        Alive(m).RestoreHands();
        Assert.Empty(Host.Materials(stump));
        Assert.Equal(["Gloria_Stump"], Host.Materials(cut));
    }

    [Fact]
    public void FollowRig_BuiltBoundAndDrivenFromTheGameBones_WithArmIkAndHeldItems()
    {
        var m = Host.Play(ECharacterType.Lisa, Type("test-lisa-rig"));
        var bones = Alive(m)._rigBones;
        // The rig is built under the root bone and named after the skin Id.
        var rig = bones["root"].Find("HOS_FollowRig_test-lisa-rig")!;
        var coat = Host.Renderer(m, "Coat(Clone)");
        // The skin's renderers are rebound to proxy bones whose names start with HOS_.
        Assert.Equal("HOS_Hips", coat.bones[0].name);

        var handProxy = rig.GetComponentsInChildren<Transform>().Single(t => t.name == "HOS_Hand.R");
        try
        {
            // Without IK the skin's hand hangs lower than the game's; the cards stay in the skin's hand.
            Plugin.Cfg.ArmIK.Value = false;
            Host.Frames(1);
            Assert.True(handProxy.position == new Vector3(0.2f, 0.85f, 0f));
            Assert.True(bones["cards"].position == handProxy.position + new Vector3(0f, -0.08f, 0.03f));
        }
        finally { Plugin.Cfg.ArmIK.Value = true; }

        // The test moves the game's hip and right-hand bones; one frame later the hips proxy
        // copies the hip, and IK brings the proxy hand within 0.01 units of the target.
        bones["root.x"].position = new Vector3(0f, 0.9f, 0.3f);
        var reach = new Vector3(0.3f, 1.3f, 0.35f);
        bones["hand.r"].position = reach;
        Host.Frames(1);
        Assert.True(rig.Find("HOS_Hips")!.position == new Vector3(0f, 0.9f, 0.3f));
        Assert.True(Vector3.Distance(handProxy.position, reach) < 0.01f);

        // A live renderer the scan finds is bound to the proxies too.
        var extra = Object.Instantiate(Host.Skin("test-lisa-rig").BodyParts[ESkinBodyPart.Shirt][0], Alive(m)._root);
        Host.Frames(20);
        Assert.Equal("HOS_Hips", extra.bones[0].name);
    }

    [Fact]
    public void DumpGameData_WritesSkinsRigsAndShaders()
    {
        // DumpGameData writes its JSON files to a folder under the BepInEx root; rigs.json lists
        // bone paths starting from the prefab name.
        var dir = Path.Combine(Paths.BepInExRootPath, "HandsOverSkins_Dump");
        Assert.Contains("test-gloria-coat", File.ReadAllText(Path.Combine(dir, "skins.json")));
        Assert.Contains("Gloria_Prefab/root/root.x", File.ReadAllText(Path.Combine(dir, "rigs.json")));
        Assert.Contains(GameContent.GhostShader, File.ReadAllText(Path.Combine(dir, "shaders.json")));
    }

    [Fact]
    public void Shaders_BundleMaterialsTakeTheGameShader_LateOnesRetried()
    {
        var coat = Host.Skin("test-gloria-coat");
        var cloth = coat.BodyParts[ESkinBodyPart.Shirt][0].sharedMaterials[0];
        Assert.Same(Shader.Find(GameContent.LitShader), cloth.shader); // the game's, made before the bundle's copy
        // No game shader named Jaws/LateSkin exists yet, so the skin material cannot be using it.
        var skin = coat.BodyParts[ESkinBodyPart.ArmL][0].sharedMaterials[0];
        Assert.NotSame(skin.shader, GameShader("Jaws/LateSkin"));

        // The shader is created only now; after 150 frames of retries and a fresh wear, the bundle
        // material uses the game's shader.
        var late = new Shader("Jaws/LateSkin");
        Host.Frames(150);
        Host.Play(ECharacterType.Gloria, coat.SkinType);
        Assert.Same(late, skin.shader);
    }

    /// <summary>
    /// Resolves a shader name through the plugin's ShaderResolver.
    /// </summary>
    private static Shader? GameShader(string name) => ShaderResolver.Get(name);

    [Fact]
    public void Api_RegistersFindsAndListsSkins_AndTellsWhenInjected()
    {
        var skin = new CustomSkin { Id = "test-api-lucas", DisplayName = "Api", Character = ECharacterType.Lucas };
        Assert.True(SkinAPI.RegisterSkin(skin));
        // A newly registered skin is appended to the end of SkinAPI.Skins.
        Assert.Same(skin, SkinAPI.Skins[^1]);
        Assert.True(SkinAPI.TryGetSkin(skin.SkinType, out var found) && found == skin);
        Assert.True(SkinAPI.IsCustom(skin.SkinType));
        // A skin registered after injection appears in the live provider.
        Assert.Contains(Host.Provider.GetSkins(ECharacterType.Lucas), c => c.skinType == skin.SkinType);

        // The Injected event fires when a CharactersProvider is constructed and passes that
        // provider, which already holds the custom skin.
        CharactersProvider? told = null;
        SkinAPI.Injected += p => told = p;
        var provider = new CharactersProvider();
        Assert.Same(provider, told);
        Assert.True(provider.TryGetSkin(ECharacterType.Lucas, skin.SkinType, out _));
    }
}

/*
 * Tests the rules behind the Random card, live skin keys, chat sync lines and favourites. Most
 * tests run inside a RulesScope, disposed through using, which applies Wear and Set for the test
 * and runs the undo steps the test registers. Roll selects a character's Random card and reads the
 * stored pick, Rolls collects the distinct picks of 40 rolls, and NoFavorites unstars a
 * character's skins while registering undo steps that star them again. PlayLivia starts a match at
 * level 1, and Press presses keys, advances one frame and returns the alive logic's current skin.
 */
using System.Reflection;
using BepInEx;
using HandsOverSkins.API;
using HandsOverSkins.Core;
using Il2CppInterop.Runtime;
using Jaws.Characters;
using Jaws.Gameplay.Character;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HandsOverSkins.Tests;

// Rules of the in-match and wardrobe choices: Random, live switching, favourites.
public class RulesLive
{
    private const ECharacterType Ben = ECharacterType.Ben, Livia = ECharacterType.Livia, Lucas = ECharacterType.Lucas;

    /// <summary>
    /// Reading Host.Log initialises Host's static state before any test body runs.
    /// </summary>
    public RulesLive() => _ = Host.Log;

    // Selects the Random card (a reroll) and reads the skin it stands for.
    private static ESkinType Roll(ECharacterType c)
    {
        Host.Wardrobe.TrySelectSkin(Slot(c));
        return Host.PlayerData.SkinType;
    }

    /// <summary>
    /// Finds the Random config in the latest injected provider's list for the character; First
    /// throws if that list has no Random card.
    /// </summary>
    private static CharacterSkinConfig Slot(ECharacterType c) => SkinInjector.LatestProvider!._skins[c].First(x => RandomSkins.IsRandom(x.skinType));

    /// <summary>
    /// The set of distinct picks from 40 rolls is what the tests treat as the observed pool.
    /// </summary>
    private static HashSet<ESkinType> Rolls(ECharacterType c) => Enumerable.Range(0, 40).Select(_ => Roll(c)).ToHashSet();

    private static void NoFavorites(RulesScope scope, ECharacterType c)
    {
        // ToList fixes the set of starred skins before the toggles change what Favorites.Is
        // returns.
        foreach (var cfg in SkinInjector.LatestProvider!._skins[c].Where(x => Favorites.Is(c, x.skinType)).ToList())
        {
            Favorites.Toggle(c, cfg.skinType);
            // The undo stars the skin again only if it is still unstarred, so it stays correct if
            // the test starred the skin in the meantime.
            scope.Undo(() => { if (!Favorites.Is(c, cfg.skinType)) Favorites.Toggle(c, cfg.skinType); });
        }
    }

    [Fact]
    public void RandomPicksOnlyFromTheConfiguredPool()
    {
        using var scope = new RulesScope();
        scope.Wear(Ben, ESkinType.Default);
        NoFavorites(scope, Ben);
        var locked = Host.Skin("test-ben-locked").SkinType;

        // At level 5 the Unlocked pool holds Default and Gold, but not the level-locked Night or
        // the locked custom skin.
        Host.PlayerData.Level = 5;
        scope.Set(Plugin.Cfg.RandomPool, "Unlocked");
        var pool = Rolls(Ben);
        Assert.Contains(ESkinType.Default, pool);
        Assert.Contains(ESkinType.Gold, pool);
        Assert.DoesNotContain(ESkinType.Night, pool);  // locked
        Assert.DoesNotContain(locked, pool);

        // Favorites with none starred falls back to Unlocked; with stars, only the unlocked ones.
        scope.Set(Plugin.Cfg.RandomPool, "Favorites");
        // With no stars, the Favorites pool matches the Unlocked pool.
        Assert.True(pool.SetEquals(Rolls(Ben)));
        Favorites.Toggle(Ben, ESkinType.Gold);
        Favorites.Toggle(Ben, ESkinType.Night);
        // A single undo unstars both skins when the scope closes.
        scope.Undo(() => { Favorites.Toggle(Ben, ESkinType.Gold); Favorites.Toggle(Ben, ESkinType.Night); });
        Assert.Equal(new[] { ESkinType.Gold }, Rolls(Ben));  // a pool of one repeats

        // At level 50 the CustomOnly pool holds only custom skins, including the one with a level
        // lock.
        Host.PlayerData.Level = 50;
        scope.Set(Plugin.Cfg.RandomPool, "CustomOnly");
        pool = Rolls(Ben);
        Assert.Contains(locked, pool);
        Assert.All(pool, t => Assert.True(SkinAPI.IsCustom(t), t.ToString()));

        // All ignores the level, since Night and the locked custom skin appear even at level 1,
        // but the pool never contains the Random card itself.
        Host.PlayerData.Level = 1;
        scope.Set(Plugin.Cfg.RandomPool, "All");
        pool = Rolls(Ben);
        Assert.Contains(ESkinType.Night, pool);
        Assert.Contains(locked, pool);
        Assert.DoesNotContain(pool, RandomSkins.IsRandom);
    }

    [Fact]
    public void RandomNeverRepeatsAndRerollsOnlyWhatItShould()
    {
        using var scope = new RulesScope();
        scope.Wear(Ben, ESkinType.Default);
        Host.PlayerData.Level = 5;
        scope.Set(Plugin.Cfg.RandomPool, "Unlocked");
        // Over 30 rolls in a row, no two neighbouring picks are equal.
        var rolls = Enumerable.Range(0, 30).Select(_ => Roll(Ben)).ToList();
        Assert.All(rolls.Zip(rolls.Skip(1)), p => Assert.NotEqual(p.First, p.Second));

        // Gloria has three unlocked skins at level 5, so any reroll of hers must change her pick.
        var gloria = Slot(ECharacterType.Gloria).skinType;
        // Rolling Ben's card must leave Gloria's resolved pick as it was.
        var pick = RandomSkins.Resolve(gloria);
        Roll(Ben);
        Assert.Equal(pick, RandomSkins.Resolve(gloria));
        // With RandomRerollEachMatch off, returning to the lobby keeps the pick.
        scope.Set(Plugin.Cfg.RandomRerollEachMatch, false);
        Host.Ui.HandleToLobbyClicked();
        Assert.Equal(pick, RandomSkins.Resolve(gloria));
        // Resolve returns a type that is not Random unchanged.
        Assert.Equal(ESkinType.Gold, RandomSkins.Resolve(ESkinType.Gold));
    }

    private static CharacterSkinLogic PlayLivia(RulesScope scope, ESkinType skin = ESkinType.Default)
    {
        // Level 1 keeps the unlocked list to Default and the two custom Livia skins, so the
        // live-step tests know the order.
        scope.Wear(Livia, skin);
        Host.PlayerData.Level = 1;
        return Host.Play(Livia).characterVisualController._aliveSkinLogic;
    }

    private static ESkinType Press(CharacterSkinLogic logic, params Key[] keys)
    {
        // All keys are pressed before a single frame, so one per-frame key check sees them
        // together.
        foreach (var k in keys) Keyboard.current.Press(k);
        Host.Frames(1);
        return logic.CurrentSkinType;
    }

    [Fact]
    public void LiveKeysParseLooselyAndActOncePerFrame()
    {
        using var scope = new RulesScope();
        var logic = PlayLivia(scope);
        // Key text with spaces and lower case still parses as F8.
        scope.Set(Plugin.Cfg.LiveNextKey, "  f8 ");
        var next = Press(logic, Key.F8);
        Assert.NotEqual(ESkinType.Default, next);
        Assert.Equal(ESkinType.Default, Press(logic, Key.F6));
        Assert.Equal(next, Press(logic, Key.F6, Key.F8));  // Next wins; Prev is not run too
        Assert.Equal(ESkinType.Default, Press(logic, Key.F6));

        scope.Set(Plugin.Cfg.LiveNextKey, "Sideways");  // not a key: Next is off, not F7
        Assert.Equal(ESkinType.Default, Press(logic, Key.F7, Key.F8));
        scope.Set(Plugin.Cfg.LiveNextKey, "F8");
        // Turning LiveChange off stops live switching even with a valid key.
        scope.Set(Plugin.Cfg.LiveChange, false);
        Assert.Equal(ESkinType.Default, Press(logic, Key.F8));
    }

    [Fact]
    public void LiveStepsWrapAroundTheUnlockedSkinsBothWays()
    {
        using var scope = new RulesScope();
        var logic = PlayLivia(scope, ESkinType.Night);  // worn, but locked at level 1
        var last = Press(logic, Key.F6);  // from a skin outside the list, Prev starts at the last
        Assert.Equal(ESkinType.Default, Press(logic, Key.F7));  // Next from the last wraps to the first
        var seen = new List<ESkinType> { ESkinType.Default };
        // The walk follows Next until it comes back to Default; the cap of 30 bounds the loop.
        ESkinType s;
        while ((s = Press(logic, Key.F7)) != ESkinType.Default && seen.Count < 30) seen.Add(s);

        // The walk ends on the same skin that the first Prev reached from outside the list, so
        // both directions agree on the last entry.
        Assert.Equal(last, seen[^1]);
        Assert.Equal(seen.Count, seen.Distinct().Count());
        Assert.Contains(Host.Skin("test-livia-a").SkinType, seen);
        Assert.Contains(Host.Skin("test-livia-b").SkinType, seen);
        Assert.DoesNotContain(ESkinType.Night, seen);  // locked at level 1
        Assert.DoesNotContain(seen, RandomSkins.IsRandom);
        Assert.Equal(seen[^1], Press(logic, Key.F6));  // Prev from the first goes to the last
        // A second Prev goes one more step back.
        Assert.Equal(seen[^2], Press(logic, Key.F6));
    }

    [Theory]
    [InlineData("HOSKIN 1 3")]  // our own echo: applied here already
    [InlineData("HOSKIN 7 3")]  // no such player: still a switch line
    [InlineData("HOSKIN 2", false)]  // needs two numbers
    [InlineData("HOSKIN two 3", false)]
    [InlineData("hoskin 2 3", false)]  // the marker is case-sensitive
    public void ChatLinesThatSwitchNobody(string line, bool hidden = true)
    {
        using var scope = new RulesScope();
        scope.Wear(Lucas, ESkinType.Default);
        Host.Play(Lucas, other: ESkinType.Default);
        // The test gathers both skin logics of every character in the scene, so it can check that
        // no one was switched.
        var logics = UnityEngine.Object.FindObjectsByType(Il2CppType.Of<CharacterManager>(), FindObjectsSortMode.None)
            .Select(o => o.Cast<CharacterManager>().characterVisualController)
            .SelectMany(v => new[] { v._aliveSkinLogic, v._deathSkinLogic }).ToList();
        // The undo removes any chat lines this test added.
        int lines = Host.Chat.Lines.Count;
        scope.Undo(() => Host.Chat.Lines.RemoveRange(lines, Host.Chat.Lines.Count - lines));

        Host.Chat.AddPlayerMessage(line);
        // A well-formed marker line is hidden even when it switches no one; malformed lines show
        // as normal chat.
        Assert.Equal(hidden ? lines : lines + 1, Host.Chat.Lines.Count);
        Assert.All(logics, l => Assert.Equal(ESkinType.Default, l.CurrentSkinType));
    }

    [Fact]
    public void FavoritesFileSkipsCommentsIgnoresCaseAndSavesSorted()
    {
        var file = Path.Combine(Paths.ConfigPath, "HandsOverSkins.favorites.txt");
        var old = File.Exists(file) ? File.ReadAllLines(file) : null;
        // Reflection reaches the private static _set cache; setting it to null makes the next
        // Favorites call read the file again.
        var cache = typeof(Favorites).GetField("_set", BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            // The file mixes a comment, a blank line, a padded upper-case Id, a commented Id with
            // leading spaces, and a game skin in character:number form.
            File.WriteAllLines(file, new[] { "# mine", "", "  TEST-LIVIA-A  ", "  #test-livia-b", "Garp:2" });
            cache.SetValue(null, null);  // read again, as at the next start
            Assert.True(Favorites.Is(Livia, Host.Skin("test-livia-a").SkinType));  // custom skins by Id
            Assert.False(Favorites.Is(Livia, Host.Skin("test-livia-b").SkinType));
            Assert.True(Favorites.Is(ECharacterType.Garp, ESkinType.Gold));  // game skins by character:number
            Assert.False(Favorites.Is(Ben, ESkinType.Gold));

            // Toggle returns the new starred state.
            Assert.True(Favorites.Toggle(Ben, ESkinType.Night));
            Assert.False(Favorites.Toggle(ECharacterType.Garp, ESkinType.Gold));
            // Saving writes a comment header first, then the entries sorted, keeping the case read
            // from the file.
            var lines = File.ReadAllLines(file);
            Assert.StartsWith("#", lines[0]);
            Assert.Equal(new[] { "Ben:3", "TEST-LIVIA-A" }, lines.Skip(1));
        }
        finally
        {
            // Puts the file back as it was, or deletes it, and clears the cache so later tests
            // read the restored file.
            if (old == null) File.Delete(file); else File.WriteAllLines(file, old);
            cache.SetValue(null, null);
        }
    }

    [Fact]
    public void WardrobeListsRandomThenStarredThenTheRestInTheirOrder()
    {
        using var scope = new RulesScope();
        NoFavorites(scope, Lucas);
        Host.PlayerData.Character = Lucas;
        scope.Undo(Host.WardrobeView.Close);
        var view = Host.WardrobeView.charactersView;
        // Strip reopens the wardrobe so the cards are rebuilt, then returns their skin order; Star
        // clicks a card's star button.
        List<ESkinType> Strip() { Host.WardrobeView.Open(); return view.Cards.Select(c => c.Config.skinType).ToList(); }
        void Star(ESkinType t) => view.Cards.First(c => c.Config.skinType == t).transform.Find("HOS_Favorite")!
            .GetComponent<Button>()!.onClick.Invoke();

        // With nothing starred, the strip shows Random first, then the provider's other skins in
        // their order.
        var game = Host.Provider._skins[Lucas].Select(c => c.skinType).ToList();
        var random = game.Single(RandomSkins.IsRandom);
        var rest = game.Where(t => t != random).ToList();
        Assert.Equal(rest.Prepend(random), Strip());

        // Starred in the other order: they keep the game's order among them.
        Star(ESkinType.Night);
        // Starring Night before Default still lists Default first, because starred skins keep the
        // game's order among themselves.
        Star(ESkinType.Default);
        scope.Undo(() => { Favorites.Toggle(Lucas, ESkinType.Night); Favorites.Toggle(Lucas, ESkinType.Default); });
        var starred = new[] { random, ESkinType.Default, ESkinType.Night };
        Assert.Equal(starred.Concat(rest.Except(starred)), Strip());

        // With FavoritesFirst off, the strip matches the provider's list exactly.
        scope.Set(Plugin.Cfg.FavoritesFirst, false);
        Assert.Equal(game, Strip());
    }
}

using HandsOverSkins.API;
using HandsOverSkins.Core;
using Jaws.Characters;
using UnityEngine;

namespace HandsOverSkins.Tests;

// Rules of the skin registry: names, bundles, numbers and the injected wardrobe lists.
public class RulesSkins
{
    private const ECharacterType Garp = ECharacterType.Garp;

    [Fact]
    public void NamesFallBackByLocaleAndTheFormatFillsEveryToken()
    {
        using var scope = new RulesScope();
        var s = new CustomSkin { Id = "rules-loc", DisplayName = "Plain", Description = "About", Version = "2.1", Character = ECharacterType.Lisa };
        s.LocalizedNames["pt"] = "Casaco";
        s.LocalizedNames["de"] = "Mantel";
        s.LocalizedNames["de-AT"] = "";  // empty counts as missing
        s.LocalizedNames[""] = "Blank";  // must never be reached through a leading dash
        s.LocalizedDescriptions["pt"] = "Sobre";

        Assert.Equal("Casaco", s.GetName("PT"));
        Assert.Equal("Casaco", s.GetName("pt-BR"));
        Assert.Equal("Mantel", s.GetName("de-AT"));
        Assert.Equal("Plain", s.GetName("-pt"));
        Assert.Equal("Plain", s.GetName("fr"));
        Assert.Equal("Plain", s.GetName(null));
        Assert.Equal("Sobre", s.GetDescription("pt-PT"));
        Assert.Equal("About", s.GetDescription("fr"));

        // The config file carries "\n" as two characters; tokens may repeat.
        scope.Set(Plugin.Cfg.DescriptionFormat, @"{name}|{description}|{author}|{version}|{character}\n{name}");
        s.Author = null;
        Assert.Equal("Mantel|About||2.1|Lisa\nMantel", s.FormatDescription("de-CH"));

        s.DisplayName = null; s.Description = null;
        Assert.Equal("rules-loc", s.GetName("fr"));
        Assert.Equal("", s.GetDescription("fr"));
    }

    [Fact]
    public void LoaderFindsRenderersByPathFirstThenByLeafName()
    {
        using var scope = new RulesScope();
        var path = RulesScope.Zip("lookup.hoskin", ("Model.prefab", Host.Prefab + "\nArmature/Hips/Face"), ("m.json", Host.Manifest("rules-lookup", "Garp", """
            "requiredLevel": 99,
            "bodyParts": [ { "part": "Shirt", "renderers": ["Hands/Coat"] }, { "part": "Head", "renderers": ["Armature/Hips/Face"] },
                           { "part": "hair", "renderers": ["Nowhere/COAT", "nowhere/coat"] },
                           { "part": "StumpL", "renderers": ["StumpL", "Nope"] }, { "part": "stumpr", "renderers": ["StumpR"] } ],
            "followRig": { "bones": [ { "name": "A" }, { "name": "B", "parent": 0 } ],
                           "renderers": [ { "renderer": "Coat", "bones": [0, 1] }, { "renderer": "Face", "bones": [0, 2] } ] }
            """)));
        int mark = RulesScope.Mark;
        var s = Assert.Single(SkinBundleLoader.LoadBundle(path));
        scope.Unlist(s);
        string Meshes(ESkinBodyPart p) => string.Join(",", s.BodyParts[p].Select(r => r.sharedMesh!.name));

        Assert.Equal("DecoyMesh", Meshes(ESkinBodyPart.Shirt));  // the path beats the same-named renderer met first
        Assert.Equal("FaceMesh", Meshes(ESkinBodyPart.Head));  // a path to a bone (added) named like a renderer: the leaf
        Assert.Equal("CoatMesh", Meshes(ESkinBodyPart.Hair));  // no such path: the leaf in any case; no repeats
        // Stumps join the arms, keyed by mesh with the right side marked.
        Assert.Equal("StumpLMesh,StumpRMesh", Meshes(ESkinBodyPart.Arms));
        Assert.Equal(new[] { false, true }, s.BodyParts[ESkinBodyPart.Arms].Select(r => s.StumpMeshes[r.sharedMesh!.Pointer]));
        // A follow renderer naming a missing bone is dropped.
        var slot = Assert.Single(s.FollowSlots);
        Assert.Equal(s.BodyParts[ESkinBodyPart.Hair][0].sharedMesh!.Pointer, slot.Key);
        Assert.Equal(new[] { 0, 1 }, slot.Value);
        Assert.Contains("follow-rig renderer 'Face' references a missing bone", RulesScope.Since(mark));
    }

    [Fact]
    public void LoaderTriesABundleOnceAndKeepsTheManifestsThatBuild()
    {
        // The harness's own broken bundles and manifests (Bundles_BecomeSkins_...) cover the other refusals.
        using var scope = new RulesScope();
        var mixed = RulesScope.Zip("mixed.hoskin", ("Model.prefab", Host.Prefab),
            ("throws.json", Host.Manifest("rules-throws", "Ben", """ "followRig": { "bones": [ {} ], "renderers": [ null ] } """)),
            ("dup.json", Host.Manifest("test-gloria-coat", "Gloria")),
            ("ok.json", Host.Manifest("rules-ok", "GARP", """ "requiredLevel": 99 """)),
            ("newer.json", """{ "hoskinFormat": 2, "id": "rules-newer", "character": "Garp", "prefab": "Model", "requiredLevel": 99, "portrait": "nope.png" }"""));
        var notZip = Path.Combine(Path.GetDirectoryName(mixed)!, "notzip.hoskin");
        File.WriteAllText(notZip, "not a bundle");

        int mark = RulesScope.Mark;
        Assert.Empty(SkinBundleLoader.LoadBundle(notZip));
        var loaded = SkinBundleLoader.LoadBundle(mixed);
        scope.Unlist(loaded.ToArray());
        Assert.Equal(new[] { "rules-newer", "rules-ok" }, loaded.Select(s => s.Id).Order());
        Assert.Null(loaded.First(s => s.Id == "rules-newer").Portrait);
        var log = RulesScope.Since(mark);
        foreach (var line in new[] { "notzip.hoskin' is not a valid AssetBundle", "Skin 'rules-throws' in mixed.hoskin failed",
                     "Id 'test-gloria-coat' is already registered", "Skin 'rules-newer' was built with a newer SDK (format 2)",
                     "Skin 'rules-newer': portrait 'nope.png' not found" })
            Assert.Contains(line, log);

        // Once, even when broken, under any spelling of the path.
        mark = RulesScope.Mark;
        Assert.Empty(SkinBundleLoader.LoadBundle(Path.Combine(Path.GetDirectoryName(notZip)!, ".", "notzip.hoskin")));
        Assert.Empty(SkinBundleLoader.LoadBundle(mixed));
        Assert.Equal("", RulesScope.Since(mark));
    }

    [Fact]
    public void SkinNumbersComeFromTheIdAboveTheGameRangeAndStepPastAClash()
    {
        using var scope = new RulesScope();
        // Fixed, so all players and starts agree. This Id hashes to 2*(int.MaxValue-1000)+260:
        // a wrong fold would put it below 1000 or negative.
        Assert.Equal(1260, SkinAPI.SkinNumber("rules-low-466408"));
        Assert.Equal(1431170506, SkinAPI.SkinNumber("rules-a"));

        // Found offline: both Ids give 1871997943. The later one takes the next free number.
        var first = new CustomSkin { Id = "rules-clash-69999", Character = Garp, RequiredLevel = 99 };
        var second = new CustomSkin { Id = "rules-clash-516050", Character = Garp, RequiredLevel = 99 };
        Assert.True(SkinAPI.RegisterSkin(first));
        Assert.True(SkinAPI.RegisterSkin(second));
        scope.Unlist(first, second);
        Assert.Equal(1871997943, (int)first.SkinType);
        Assert.Equal(1871997944, (int)second.SkinType);
        Assert.True(SkinAPI.TryGetSkin(second.SkinType, out var found) && found == second);

        // A taken Id is refused; the first keeps its number.
        Assert.False(SkinAPI.RegisterSkin(new CustomSkin { Id = first.Id, Character = Garp }));
        Assert.True(SkinAPI.TryGetSkin(first.SkinType, out found) && found == first);
    }

    [Fact]
    public void InjectedConfigsSortByOrderThenNumberAndReplaceASameNumberedConfig()
    {
        using var scope = new RulesScope();
        var list = Host.Provider._skins[Garp];
        // Another config already holds the number "rules-replace" will get, beside an empty slot.
        var foreign = ScriptableObject.CreateInstance<CharacterSkinConfig>();
        foreign.characterType = Garp;
        foreign.skinType = (ESkinType)SkinAPI.SkinNumber("rules-replace");
        list.Add(foreign);
        list.Add(null!);

        // b is registered before a but has the higher number (869935250 > 853157631).
        var skins = new[] { ("rules-order-b", 15), ("rules-order-a", 15), ("rules-replace", 5) }
            .Select(t => new CustomSkin { Id = t.Item1, Character = Garp, Order = t.Item2, RequiredLevel = 99 }).ToArray();
        int mark = RulesScope.Mark;
        foreach (var s in skins) Assert.True(SkinAPI.RegisterSkin(s));
        scope.Unlist(skins);

        Assert.Contains("rules-replace (Garp, skin #963834905): replacing an existing config", RulesScope.Since(mark));
        Assert.DoesNotContain(foreign, list);
        Assert.DoesNotContain(list, c => c == null);
        var mine = new[] { ESkinType.Default, skins[2].SkinType, ESkinType.Gold, skins[1].SkinType, skins[0].SkinType, ESkinType.Night };
        Assert.Equal(mine, list.Select(c => c.skinType).Where(mine.Contains));
    }
}

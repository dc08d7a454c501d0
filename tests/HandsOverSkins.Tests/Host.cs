/*
 * Builds one shared environment for every test in the assembly. The static constructor sends
 * console output into Output, points BepInEx at a fresh temporary game folder, and writes the skin
 * bundles and a config file there before it calls Chainloader.LoadPlugins, so those files are on
 * disk when the plugin loads. It then loads game content, builds the character provider, wardrobe
 * view, chat and gameplay UI, and runs five frames. Tests call Play to spawn a match and step 20
 * frames, then read results through Skin, Renderer, Materials and Log. Since all of this is static
 * state, test parallelization is turned off for the assembly.
 */
using System.IO.Compression;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HandsOverSkins.API;
using Jaws;
using Jaws.Characters;
using Jaws.Chat;
using Jaws.General;
using Jaws.Gameplay.Character;
using Jaws.Gameplay.UI;
using Jaws.MainMenu.UI.Wardrobe;
using Jaws.Providers;
using Jaws.Wardrobe;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HandsOverSkins.Tests;

/// <summary>
/// Starts the plugin once per run as BepInEx and the game do (the plugin and Harmony keep
/// process-wide state), with the bundles below in the plugins folder and the extra folder.
/// </summary>
internal static class Host
{
    /// <summary>
    /// The "N" format gives the GUID as 32 hex digits without hyphens, so each run gets a folder
    /// name of its own under the temp directory.
    /// </summary>
    public static readonly string Game = Path.Combine(Path.GetTempPath(), "hos-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Output collects everything written through Console after the static constructor redirects
    /// it. Log returns the whole text so far, including output from earlier tests in the same run.
    /// </summary>
    public static readonly StringWriter Output = new();
    public static readonly PlayerDataService PlayerData = new();
    /// <summary>
    /// The wardrobe wraps the same PlayerData instance that Play changes, so the character and skin
    /// Play sets are seen through both.
    /// </summary>
    public static readonly WardrobeService Wardrobe = new(PlayerData);
    public static readonly CharactersProvider Provider;
    public static readonly WardrobeView WardrobeView;
    public static readonly ChatContainerView Chat;
    public static readonly GameplayUiPresenter Ui;

    static Host()
    {
        // This is redirected first, so output printed while the plugin loads below also ends up in
        // Output.
        Console.SetOut(Output);
        Paths.SetGameFolder(Game);
        WriteBundles();
        // The ExtraSkinFolder value is the same Game/extra path that WriteBundles creates and
        // fills with extra.hoskin.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.handsover.customskins.cfg"),
            $"[Developer]\nDumpGameData = true\nExtraSkinFolder = {Path.Combine(Game, "extra")}\n");
        Chainloader.LoadPlugins(typeof(Plugin).Assembly);

        GameContent.Load();
        Provider = new CharactersProvider();
        WardrobeView = WardrobeView.Create(Provider, PlayerData, Wardrobe);
        var chat = new GameObject("Chat");
        Chat = chat.AddComponent<ChatContainerView>();
        chat.AddComponent<ChatManager>();
        Ui = new GameObject("GameplayUI").AddComponent<GameplayUiPresenter>();
        // Each frame sends Update and then LateUpdate to every enabled MonoBehaviour, so
        // components added above have run five times before any test starts.
        Frames(5);
    }

    public static string Log => Output.ToString();

    /// <summary>
    /// Each step uses the default 1/60 s, so Frames(20) advances realtimeSinceStartup by one third
    /// of a second. An n of zero or less runs nothing.
    /// </summary>
    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) PlayerLoop.RunFrame();
    }

    /// <summary>A match: the local player (client 1) wearing a skin, and another player.</summary>
    public static CharacterManager Play(ECharacterType character, ESkinType wearing, ESkinType? other = null, ECharacterType otherCharacter = ECharacterType.Garp)
    {
        // This sets the worn skin on PlayerData and delegates to the other overload, which sets
        // Character again to the same value.
        PlayerData.Character = character;
        PlayerData.SkinType = wearing;
        return Play(character, other, otherCharacter);
    }

    /// <summary>A match: the local player (client 1) and, optionally, another one.</summary>
    public static CharacterManager Play(ECharacterType character, ESkinType? other = null, ECharacterType otherCharacter = ECharacterType.Garp)
    {
        // This is called before every spawn, so each Play starts with the same call on the shared
        // UI presenter.
        Ui.HandleToLobbyClicked();
        PlayerData.Character = character;
        var local = CharacterManager.Spawn(Provider, PlayerData, character, 1, true, ESkinType.Default, Vector3.zero);
        // The second player is spawned only when a skin for it is given. It is client 2, not
        // local, and stands 2 units along x from the local player, who is at the origin.
        if (other != null) CharacterManager.Spawn(Provider, PlayerData, otherCharacter, 2, false, other.Value, new Vector3(2f, 0f, 0f));
        // Twenty frames let the spawned characters run Update and LateUpdate before the caller
        // inspects them.
        Frames(20);
        return local;
    }

    /// <summary>
    /// First throws InvalidOperationException when no loaded skin has that id, so a test fails
    /// there instead of getting null.
    /// </summary>
    public static CustomSkin Skin(string id) => SkinAPI.Skins.First(s => s.Id == id);

    /// <summary>
    /// This searches the alive or dead object, including inactive children. A match is by name
    /// prefix in hierarchy order, so "Hand" returns whichever of HandL or HandR comes first. First
    /// throws when nothing matches.
    /// </summary>
    public static SkinnedMeshRenderer Renderer(CharacterManager m, string name, bool dead = false)
    {
        var v = m.characterVisualController;
        return (dead ? v.deadObject : v.aliveObject).GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name.StartsWith(name));
    }

    public static string[] Materials(SkinnedMeshRenderer r) => r.sharedMaterials.Select(m => m.name).ToArray();

    /// <summary>
    /// Each line is either a transform path with a position, or "renderer" followed by its path,
    /// mesh, vertex count, materials, bones and root. Hands/Coat ends in the same name as the
    /// top-level Coat, so Coat cannot be found by its last name alone.
    /// </summary>
    public const string Prefab = """
        Armature/Hips pos=0,0.95,0
        Armature/Hips/Spine pos=0,0.45,0
        renderer Coat mesh=CoatMesh vertices=900 materials=Cloth bones=Armature/Hips root=Armature/Hips
        renderer Face mesh=FaceMesh vertices=500 materials=Fur bones=Armature/Hips/Spine
        renderer Hands/HandL mesh=HandLMesh vertices=200 materials=Skin
        renderer Hands/HandR mesh=HandRMesh vertices=200 materials=Fur
        renderer StumpL mesh=StumpLMesh vertices=50 materials=HO_AutoStump
        renderer StumpR mesh=StumpRMesh vertices=50 materials=Skin
        renderer Hands/Coat mesh=DecoyMesh vertices=10 materials=Skin
        """;

    /// <summary>
    /// This is a JSON property, not a whole object; it is appended to a manifest through the more
    /// argument. Each parent is an index into the bones array. For example, Hand.L (4) has parent 3
    /// (Lower.L), then 2 (Upper.L), then 1 (Spine), then 0 (Hips). Ear has no gameBone, and each
    /// renderer lists bone indices.
    /// </summary>
    public const string Rig = """
        "followRig": {
          "bones": [
            { "name": "Hips", "p": [0, 0.95, 0], "gameBone": "root.x" },
            { "name": "Spine", "parent": 0, "p": [0, 0.45, 0], "gameBone": "spine_03.x" },
            { "name": "Upper.L", "parent": 1, "p": [-0.2, 0, 0], "gameBone": "arm_stretch.l" },
            { "name": "Lower.L", "parent": 2, "p": [0, -0.3, 0], "gameBone": "forearm_stretch.l" },
            { "name": "Hand.L", "parent": 3, "p": [0, -0.3, 0], "gameBone": "hand.l" },
            { "name": "Upper.R", "parent": 1, "p": [0.2, 0, 0], "gameBone": "arm_stretch.r" },
            { "name": "Lower.R", "parent": 5, "p": [0, -0.3, 0], "gameBone": "forearm_stretch.r" },
            { "name": "Hand.R", "parent": 6, "p": [0, -0.3, 0], "gameBone": "hand.r" },
            { "name": "Head", "parent": 1, "p": [0, 0.3, 0], "gameBone": "head.x" },
            { "name": "Ear", "parent": 8, "p": [0, 0.1, 0] }
          ],
          "renderers": [
            { "renderer": "Coat", "bones": [0, 1, 2, 3, 5, 6] },
            { "renderer": "HandR", "bones": [7] },
            { "renderer": "Face", "bones": [8, 9] }
          ],
          "jiggle": [ { "bones": [9], "tips": [0, 0.2, 0], "stiffness": 0.2, "damping": 0.1, "gravity": 1 } ]
        }
        """;

    /// <summary>
    /// In a $$ raw string, single braces stay literal and {{ }} interpolates. The extra properties
    /// follow a ", " only when more is non-empty, so Manifest("test-bob", "Bob") ends with
    /// "prefab": "Model" }.
    /// </summary>
    public static string Manifest(string id, string character, string more = "")
        => $$"""{ "hoskinFormat": 1, "id": "{{id}}", "displayName": "{{id}}", "character": "{{character}}", "prefab": "Model"{{(more.Length > 0 ? ", " + more : "")}} }""";

    /// <summary>
    /// skins.hoskin holds the prefab, three materials as key = value text, a PNG header, a text
    /// file that is not a manifest, and several manifests. In coat.json, "Missing" names no
    /// renderer in Prefab. Both Livia manifests target the same character, and noprefab names a
    /// prefab "Nope" that no entry provides.
    /// </summary>
    private static void WriteBundles()
    {
        var plugins = Paths.PluginPath;
        WriteZip(Path.Combine(plugins, "skins.hoskin"),
            ("Model.prefab", Prefab),
            ("Cloth.mat", "shader = Universal Render Pipeline/Lit\n_BaseMap = texture card\n_BaseColor = color 1 0 0 1"),
            ("Skin.mat", "shader = Jaws/LateSkin\n_BaseColor = color 1 1 1 1"),
            ("Skin_Ghost.mat", "shader = MS/Ghost Unlit"),
            ("card.png", PngHeader(64, 96)),
            ("readme.txt", "not a manifest"),
            ("coat.json", Manifest("test-gloria-coat", "gloria", """
                "description": "A red coat.", "author": "Tester", "requiredLevel": 2, "order": 5, "portrait": "card.png",
                "localizedNames": { "en": "Red Coat", "de": "Roter Mantel" },
                "bodyParts": [ { "part": "Shirt", "renderers": ["Coat"] }, { "part": "ArmL", "renderers": ["Hands/HandL", "Missing"] },
                               { "part": "StumpL", "renderers": ["StumpL"] }, { "part": "StumpR", "renderers": ["StumpR"] },
                               { "part": "Tail", "renderers": ["Coat"] } ],
                "hiddenParts": [ "Hair", "Nose" ],
                "materials": [ { "material": "Cloth", "shader": "Universal Render Pipeline/Lit" },
                               { "material": "Skin", "ghost": "Skin_Ghost", "autoDead": false } ],
                "heldItems": [ { "target": "cards", "p": [0, 0.1, 0], "r": [0, 90, 0], "s": 2 } ]
                """)),
            ("rig.json", Manifest("test-lisa-rig", "Lisa", """
                "bodyParts": [ { "part": "Shirt", "renderers": ["Coat"] }, { "part": "ArmR", "renderers": ["HandR"] },
                               { "part": "Head", "renderers": ["Face"] } ],
                "heldItems": [ { "target": "cards", "followSkinHand": true } ],
                """ + Rig)),
            ("locked.json", Manifest("test-ben-locked", "Ben", """ "requiredLevel": 50, "bodyParts": [ { "part": "Shirt", "renderers": ["Coat"] } ] """)),
            ("livia.json", Manifest("test-livia-a", "Livia", """ "bodyParts": [ { "part": "Shirt", "renderers": ["Coat"] } ] """)),
            ("livia2.json", Manifest("test-livia-b", "Livia", """ "bodyParts": [ { "part": "Hair", "renderers": ["Face"] } ] """)),
            ("bob.json", Manifest("test-bob", "Bob")),
            ("none.json", Manifest("test-none", "None")),
            ("noprefab.json", """{ "hoskinFormat": 1, "id": "test-noprefab", "character": "Ben", "prefab": "Nope" }"""));
        // This file is plain text, not a zip archive.
        File.WriteAllText(Path.Combine(plugins, "broken.hoskin"), "this is not a bundle");
        WriteZip(Path.Combine(plugins, "empty.hoskin"), ("notes.txt", "nothing here"));
        // This JSON stops right after "id":, so it cannot be parsed.
        WriteZip(Path.Combine(plugins, "badjson.hoskin"), ("manifest.json", """{ "hoskinFormat": 1, "id": """));
        Directory.CreateDirectory(Path.Combine(Game, "extra"));
        WriteZip(Path.Combine(Game, "extra", "extra.hoskin"), ("Model.prefab", Prefab),
            ("m.json", Manifest("test-lucas-extra", "Lucas", """ "bodyParts": [ { "part": "Shirt", "renderers": ["Coat"] } ] """)));
    }

    /// <summary>
    /// Each tuple becomes one entry in a new archive, under the given name and with the given
    /// content.
    /// </summary>
    public static void WriteZip(string path, params (string name, string content)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            using var s = zip.CreateEntry(name).Open();
            // Text beginning with the PNG signature is written one byte per char, because UTF-8
            // would turn the 0x89 char into two bytes and the signature would no longer match.
            var bytes = content.StartsWith("\u0089PNG") ? content.Select(c => (byte)c).ToArray() : System.Text.Encoding.UTF8.GetBytes(content);
            s.Write(bytes);
        }
    }

    /// <summary>
    /// This is the PNG signature and the start of an IHDR chunk, followed by the width and height.
    /// Reversing BitConverter's bytes makes them big-endian on a little-endian machine: 64 becomes
    /// 00 00 00 40. Each byte then becomes a char from 0 to 255, which WriteZip turns back into the
    /// same bytes.
    /// </summary>
    private static string PngHeader(int w, int h)
        => new string(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }
            .Concat(BitConverter.GetBytes(w).Reverse()).Concat(BitConverter.GetBytes(h).Reverse()).Select(b => (char)b).ToArray());
}

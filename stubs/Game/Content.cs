// Stand-in for the game's content: its shaders, materials, character models, skin assets,
// card sprites and the "General" string tables, made in code once at start.
using Jaws.Characters;
using Jaws.Utilities.Materials;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Il2List = Il2CppSystem.Collections.Generic.List<UnityEngine.SkinnedMeshRenderer>;

namespace Jaws;

public static class GameContent
{
    public const string LitShader = "Universal Render Pipeline/Lit";
    public const string GhostShader = "MS/Ghost Unlit";
    public const string DissolveShader = "Dissolve/SH_Dissolve_Lit5";

    /// <summary>The layer and rendering layer mask of every character renderer.</summary>
    public const int CharacterLayer = 8;
    public const uint CharacterMask = 2;

    private static readonly Dictionary<ECharacterType, Transform> _assets = new();
    private static readonly Dictionary<(ECharacterType, string), Material> _materials = new();
    private static bool _loaded;

    internal static Shader Lit = null!, Ghost = null!, Dissolve = null!;

    // Bone, parent, local position: a person standing at the origin, facing +Z, 1.7 m tall.
    private static readonly (string bone, string parent, Vector3 pos)[] Rig =
    {
        ("root.x", "root", new(0f, 1f, 0f)),
        ("spine_01.x", "root.x", new(0f, 0.1f, 0f)),
        ("spine_02.x", "spine_01.x", new(0f, 0.15f, 0f)),
        ("spine_03.x", "spine_02.x", new(0f, 0.15f, 0f)),
        ("neck.x", "spine_03.x", new(0f, 0.12f, 0f)),
        ("head.x", "neck.x", new(0f, 0.1f, 0f)),
        ("shoulder.l", "spine_03.x", new(-0.08f, 0.08f, 0f)),
        ("arm_stretch.l", "shoulder.l", new(-0.1f, 0f, 0f)),
        ("forearm_stretch.l", "arm_stretch.l", new(0f, -0.28f, 0f)),
        ("hand.l", "forearm_stretch.l", new(0f, -0.25f, 0f)),
        ("shoulder.r", "spine_03.x", new(0.08f, 0.08f, 0f)),
        ("arm_stretch.r", "shoulder.r", new(0.1f, 0f, 0f)),
        ("forearm_stretch.r", "arm_stretch.r", new(0f, -0.28f, 0f)),
        ("hand.r", "forearm_stretch.r", new(0f, -0.25f, 0f)),
        ("thigh_stretch.l", "root.x", new(-0.1f, -0.05f, 0f)),
        ("thigh_stretch.r", "root.x", new(0.1f, -0.05f, 0f)),
    };

    public static IEnumerable<ECharacterType> Characters
        => Enum.GetValues<ECharacterType>().Where(c => c != ECharacterType.None);

    /// <summary>The game's skins of each character: skin, order, required level.</summary>
    internal static readonly (ESkinType skin, int order, int level)[] Skins =
    {
        (ESkinType.Default, 0, 1), (ESkinType.Gold, 10, 5), (ESkinType.Night, 20, 20),
    };

    public static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        // Unity's Shader has no public constructor and shaders are looked up by name with
        // Shader.Find, while this stub builds each shader from its name and a list of property
        // names.
        Lit = new Shader(LitShader, "_BaseMap", "_BumpMap", "_BaseColor", "_Smoothness");
        Ghost = new Shader(GhostShader, "_BaseMap", "_BumpMap", "_GhostColor");
        Dissolve = new Shader(DissolveShader, "_BaseMap", "_BumpMap", "_MetallicGlossMap", "_BaseColor", "_DissolveAmount");

        // Unity Localization's string database has no AddTable call and loads its tables from the
        // project's settings, while this stub makes the "General" tables and their entries in
        // code.
        var en = LocalizationSettings.StringDatabase.AddTable("General", "en");
        var de = LocalizationSettings.StringDatabase.AddTable("General", "de");
        LocalizationSettings.SelectedLocale ??= Locale.CreateLocale("en");
        foreach (var c in Characters)
            foreach (var (skin, _, _) in Skins)
            {
                en.AddEntry(DescriptionKey(c, skin), $"{c} in the {skin} outfit.");
                de.AddEntry(DescriptionKey(c, skin), $"{c} im Outfit {German(skin)}.");
            }

        foreach (var c in Characters)
        {
            var asset = BuildModel(c, c + "_Prefab").transform;
            foreach (var skin in new[] { ESkinType.Gold, ESkinType.Night })
            {
                var look = skin.ToString().ToLowerInvariant();
                AddRenderer(asset, $"{c}_{look}_outfit", Mat(c, skin.ToString()), 1800);
                AddRenderer(asset, $"{c}_{look}_hair", Mat(c, skin + "Hair"), 700);
            }
            AssetBundle.MarkAsset(asset);
            _assets[c] = asset;
        }
    }

    public static string DescriptionKey(ECharacterType c, ESkinType skin) => $"SKIN_{c}_{skin}_DESC".ToUpperInvariant();

    private static string German(ESkinType skin) => skin switch
    {
        ESkinType.Default => "Standard",
        ESkinType.Night => "Nacht",
        _ => skin.ToString(),
    };

    /// <summary>A character model: "root" with the rig, and the renderers beside it.</summary>
    internal static GameObject BuildModel(ECharacterType c, string name)
    {
        var model = new GameObject(name);
        var bones = new Dictionary<string, Transform>();
        var root = new GameObject("root").transform;
        root.SetParent(model.transform, false);
        bones["root"] = root;
        foreach (var (bone, parent, pos) in Rig)
        {
            var t = new GameObject(bone).transform;
            t.SetParent(bones[parent], false);
            t.localPosition = pos;
            bones[bone] = t;
        }
        var cards = new GameObject("cards").transform;
        cards.SetParent(bones["hand.r"], false);
        cards.localPosition = new Vector3(0f, -0.08f, 0.03f);

        AddRenderer(model.transform, $"{c}_hair", Mat(c, "Hair"), 900);
        AddRenderer(model.transform, $"{c}_head", Mat(c, "Body"), 2400);
        AddRenderer(model.transform, $"{c}_outfit", Mat(c, "Outfit"), 5100);
        AddRenderer(model.transform, $"{c}_hand_l", Mat(c, "Body"), 800);
        AddRenderer(model.transform, $"{c}_hand_r", Mat(c, "Body"), 800);
        AddRenderer(model.transform, $"{c}_hand_L_cutted", Mat(c, "Stump"), 300).enabled = false;
        AddRenderer(model.transform, $"{c}_hand_R_cutted", Mat(c, "Stump"), 300).enabled = false;
        return model;
    }

    private static SkinnedMeshRenderer AddRenderer(Transform model, string name, Material mat, int vertices)
    {
        var go = new GameObject(name) { layer = CharacterLayer };
        go.transform.SetParent(model, false);
        var smr = go.AddComponent<SkinnedMeshRenderer>();
        // In Unity, Mesh.vertexCount is read-only and follows the vertex data assigned to the
        // mesh, while this stub sets the count directly on a mesh that has no vertices.
        smr.sharedMesh = new Mesh { name = name, vertexCount = vertices };
        smr.sharedMaterials = new[] { mat };
        smr.renderingLayerMask = CharacterMask;
        var rig = model.Find("root")!.GetComponentsInChildren<Transform>(true);
        smr.bones = rig;
        smr.rootBone = model.Find("root/root.x");
        return smr;
    }

    /// <summary>The character's alive material of that name, made once.</summary>
    private static Material Mat(ECharacterType c, string look)
    {
        if (_materials.TryGetValue((c, look), out var m)) return m;
        m = new Material(Lit) { name = $"{c}_{look}" };
        m.SetTexture("_BaseMap", new Texture2D(512, 512) { name = $"{c}_{look}_albedo" });
        m.SetTexture("_BumpMap", new Texture2D(512, 512) { name = $"{c}_{look}_normal" });
        m.SetColor("_BaseColor", Color.white);
        return _materials[(c, look)] = m;
    }

    internal static Sprite Card(string name)
    {
        var sprite = Sprite.Create(new Texture2D(288, 512) { name = name }, new Rect(0, 0, 288, 512), new Vector2(0.5f, 0.5f), 20f);
        sprite.name = name;
        return sprite;
    }

    internal static CharacterConfig CharacterConfig(ECharacterType c)
    {
        var config = ScriptableObject.CreateInstance<CharacterConfig>();
        config.name = c + "_Config";
        config.characterType = c;
        config.wardrobeCardSprite = Card(c + "_portrait");
        foreach (var look in new[] { "Body", "Outfit", "Hair" })
        {
            var alive = Mat(c, look);
            AddPair(config.ghostMaterials, EMaterialContentType.Body, alive, Variant(c, alive, Ghost, "Ghost"));
            AddPair(config.deathMaterials, EMaterialContentType.Body, alive, Variant(c, alive, Dissolve, "Dead"));
        }
        var body = Mat(c, "Body");
        AddPair(config.ghostMaterials, EMaterialContentType.Hands, body, Variant(c, body, Ghost, "Ghost"));
        AddPair(config.deathMaterials, EMaterialContentType.Hands, body, Variant(c, body, Dissolve, "Dead"));
        return config;
    }

    private static Material Variant(ECharacterType c, Material alive, Shader shader, string suffix)
    {
        var key = (c, alive.name + "_" + suffix);
        if (_materials.TryGetValue(key, out var m)) return m;
        m = new Material(alive) { name = key.Item2, shader = shader };
        return _materials[key] = m;
    }

    private static void AddPair(Project.Tools.DictionaryHelp.SerializableDictionary<EMaterialContentType, Il2CppSystem.Collections.Generic.List<MaterialPair>> table,
        EMaterialContentType type, Material from, Material to)
    {
        if (!table.TryGetValue(type, out var list)) table.Add(type, list = new());
        list.Add(new MaterialPair { from = from, to = to });
    }

    internal static CharacterSkinConfig SkinConfig(ECharacterType c, ESkinType skin, int order, int level)
    {
        var config = ScriptableObject.CreateInstance<CharacterSkinConfig>();
        config.name = $"{c} - {skin}";
        config.characterType = c;
        config.skinType = skin;
        config.order = order;
        config.requiredLevel = level;
        config.description = new LocalizedString("General", DescriptionKey(c, skin));
        config.wardrobeCardSprite = Card($"{c}_{skin}_card");
        var asset = _assets[c];
        var look = skin == ESkinType.Default ? "" : skin.ToString().ToLowerInvariant() + "_";
        void part(ESkinBodyPart p, string suffix)
        {
            var t = asset.Find($"{c}_{look}{suffix}");
            if (t != null) config.bodyParts.Add(p, new Il2List { t.GetComponent<SkinnedMeshRenderer>()! });
        }
        part(ESkinBodyPart.Hair, "hair");
        part(ESkinBodyPart.Shirt, "outfit");
        if (skin == ESkinType.Default)
        {
            part(ESkinBodyPart.Head, "head");
            part(ESkinBodyPart.ArmL, "hand_l");
            part(ESkinBodyPart.ArmR, "hand_r");
        }
        return config;
    }
}

/*
 * Prepares a custom skin's materials for one character config and builds a ghost and a dead
 * variant for each material. When a variant is not supplied, it is cloned from a template in the
 * character's ghost or death table, and the alive textures are copied onto the clone. The one-time
 * preparation for a skin binds shaders and renames materials with a HOS_ prefix. Each resulting
 * pair is added to the character's material tables and registered with MaterialStates, which later
 * does the swapping.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Jaws.Characters;
using Jaws.Utilities.Materials;
using Project.Tools.DictionaryHelp;
using UnityEngine;

namespace HandsOverSkins.Core;

internal static class MaterialVariants
{
    /// <summary>
    /// Keys are (character pointer, alive material pointer), so each character gets at most one
    /// pair per material even if Prepare runs again.
    /// </summary>
    private static readonly HashSet<(nint, nint)> _paired = new();
    /// <summary>
    /// Holds the generated variants in a static list, which is never emptied in this class.
    /// </summary>
    private static readonly List<Material> _keepAlive = new();

    public static void MarkBundleShaders(API.CustomSkin skin)
    {
        if (skin.MaterialsPrepared) return;
        foreach (var (m, _) in CollectMaterials(skin))
            ShaderResolver.MarkBundleShader(m.shader);
        foreach (var o in skin.Materials.Values)
        {
            if (o.Ghost != null) ShaderResolver.MarkBundleShader(o.Ghost.shader);
            if (o.Dead != null) ShaderResolver.MarkBundleShader(o.Dead.shader);
        }
    }

    /// <summary>
    /// Materials are collected before any renaming, and the key strips the prefix, so keys stay the
    /// same on later calls after the materials have been renamed.
    /// </summary>
    public static void Prepare(API.CustomSkin skin, CharacterConfig character)
    {
        var mats = CollectMaterials(skin);

        if (!skin.MaterialsPrepared)
        {
            MarkBundleShaders(skin);
            ShaderResolver.Refresh();
            foreach (var (m, key) in mats)
            {
                skin.Materials.TryGetValue(key, out var o);
                ShaderResolver.Bind(m, o?.Shader);
                // The key is encoded in the new name, so CollectMaterials can recover it. For skin
                // type 2 and key "Jacket", the name becomes "HOS_2_Jacket".
                if (!m.name.StartsWith("HOS_", System.StringComparison.Ordinal))
                    m.name = $"HOS_{(int)skin.SkinType}_{key}";
                m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            }
            skin.MaterialsPrepared = true;
        }

        foreach (var (alive, key) in mats)
        {
            if (!_paired.Add((character.Pointer, alive.Pointer))) continue;

            skin.Materials.TryGetValue(key, out var opts);
            var ghost = opts?.Ghost;
            // A supplied variant is only bound to a shader. A variant is generated only when both
            // the skin's option, which defaults to true, and the global config allow it.
            if (ghost != null) ShaderResolver.Bind(ghost, null);
            else if ((opts?.AutoGhost ?? true) && Plugin.Cfg.AutoGhostMaterials.Value)
                ghost = MakeVariant(alive, character.ghostMaterials, "Ghost", GhostTextures, System.Array.Empty<string>());

            var dead = opts?.Dead;
            if (dead != null) ShaderResolver.Bind(dead, null);
            else if ((opts?.AutoDead ?? true) && Plugin.Cfg.AutoDeadMaterials.Value)
                dead = MakeVariant(alive, character.deathMaterials, "Dead", DeadTextures, DeadColors);

            if (ghost != null) AddPair(character.ghostMaterials, alive, ghost);
            if (dead != null) AddPair(character.deathMaterials, alive, dead);

            MaterialStates.Register(alive, ghost, dead);
        }
    }

    /// <summary>
    /// Materials that appear on several renderers or body parts are listed once, deduplicated by
    /// pointer.
    /// </summary>
    private static List<(Material, string)> CollectMaterials(API.CustomSkin skin)
    {
        var seen = new HashSet<nint>();
        var list = new List<(Material, string)>();
        foreach (var arr in skin.BodyParts.Values)
            foreach (var smr in arr)
            {
                if (smr == null) continue;
                foreach (var m in smr.sharedMaterials)
                {
                    if (m == null || !seen.Add(m.Pointer)) continue;
                    var prefix = $"HOS_{(int)skin.SkinType}_";
                    // Names without this skin type's prefix are used whole as the key.
                    var key = m.name.StartsWith(prefix, System.StringComparison.Ordinal)
                        ? m.name.Substring(prefix.Length)
                        : m.name;
                    list.Add((m, key));
                }
            }
        return list;
    }

    private static readonly string[] GhostTextures = { "_BaseMap", "_MainTex", "_BumpMap" };
    private static readonly string[] DeadTextures = { "_BaseMap", "_MainTex", "_BumpMap", "_MetallicGlossMap" };
    private static readonly string[] DeadColors = { "_BaseColor" };

    /// <summary>
    /// Returns null when the table has no usable Body template, and the material then gets no
    /// variant of that kind.
    /// </summary>
    private static Material MakeVariant(Material alive, SerializableDictionary<EMaterialContentType, Il2CppSystem.Collections.Generic.List<MaterialPair>> table, string suffix, string[] textures, string[] colors)
    {
        var template = PickTemplate(table);
        if (template == null) return null;

        // The copy starts from the template's shader and properties. Only the listed alive
        // textures and colors are copied on top, and only where both materials have the property.
        var v = new Material(template) { name = alive.name + "_" + suffix };
        v.hideFlags |= HideFlags.DontUnloadUnusedAsset;

        foreach (var p in textures)
        {
            if (!alive.HasProperty(p) || !v.HasProperty(p)) continue;
            v.SetTexture(p, alive.GetTexture(p));
            // Scale and offset are copied with the texture so that the atlas mapping still matches
            // the mesh UVs.
            v.SetTextureScale(p, alive.GetTextureScale(p));
            v.SetTextureOffset(p, alive.GetTextureOffset(p));
        }
        foreach (var p in colors)
            if (alive.HasProperty(p) && v.HasProperty(p))
                v.SetColor(p, alive.GetColor(p));

        _keepAlive.Add(v);
        return v;
    }

    /// <summary>
    /// Prefers a Body pair whose source material name contains "outfit", ignoring case. Otherwise
    /// it returns the first pair with a non-null target.
    /// </summary>
    private static Material PickTemplate(SerializableDictionary<EMaterialContentType, Il2CppSystem.Collections.Generic.List<MaterialPair>> table)
    {
        if (table == null) return null;
        if (!table.TryGetValue(EMaterialContentType.Body, out var list) || list == null || list.Count == 0)
            return null;
        Material fallback = null;
        for (int i = 0; i < list.Count; i++)
        {
            var p = list[i];
            if (p == null || p.to == null) continue;
            fallback ??= p.to;
            var f = p.from;
            if (f != null && f.name.IndexOf("outfit", System.StringComparison.OrdinalIgnoreCase) >= 0) return p.to;
        }
        return fallback;
    }

    /// <summary>
    /// A Body list is created if missing, while a Hands pair is added only when the table already
    /// has a Hands list.
    /// </summary>
    private static void AddPair(SerializableDictionary<EMaterialContentType, Il2CppSystem.Collections.Generic.List<MaterialPair>> table, Material from, Material to)
    {
        if (table == null) return;
        foreach (var t in new[] { EMaterialContentType.Body, EMaterialContentType.Hands })
        {
            if (!table.TryGetValue(t, out var list) || list == null)
            {
                if (t != EMaterialContentType.Body) continue;
                list = new Il2CppSystem.Collections.Generic.List<MaterialPair>();
                table.Add(t, list);
            }
            var p = new MaterialPair();
            p.from = from;
            p.to = to;
            list.Add(p);
        }
    }
}

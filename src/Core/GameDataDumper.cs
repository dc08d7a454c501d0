/*
 * Writes the game's skin, rig and shader data to three indented JSON files under the BepInEx root.
 * Each skin configuration of every character becomes one entry, listing its body-part renderers,
 * meshes, bones and materials. The first Default skin found for each character supplies that
 * character's rig, which is the full transform hierarchy of its prefab as slash-separated paths.
 * Shaders come from every loaded Shader object, and duplicate names are removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Jaws.Characters;
using Jaws.Providers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HandsOverSkins.Core;

internal static class GameDataDumper
{
    public static void Dump(CharactersProvider provider)
    {
        // CreateDirectory does nothing if the folder already exists, and each dump overwrites the
        // three files in it.
        var dir = Path.Combine(Paths.BepInExRootPath, "HandsOverSkins_Dump");
        Directory.CreateDirectory(dir);
        var opts = new JsonSerializerOptions { WriteIndented = true };

        var skinsOut = new List<object>();
        var rigsOut = new Dictionary<string, object>();

        // Every enum value except None is tried, and characters with no skin list in the provider
        // are skipped.
        foreach (ECharacterType character in Enum.GetValues(typeof(ECharacterType)))
        {
            if (character == ECharacterType.None) continue;
            if (!provider._skins.TryGetValue(character, out var skins) || skins == null) continue;

            for (int s = 0; s < skins.Count; s++)
            {
                var cfg = skins[s];
                if (cfg == null) continue;

                var parts = new Dictionary<string, object>();
                foreach (var kv in cfg.bodyParts)
                {
                    var rends = new List<object>();
                    for (int i = 0; i < kv.Value.Count; i++)
                    {
                        var r = kv.Value[i];
                        if (r == null) continue;
                        // Anonymous objects are serialized under their property names, which
                        // become the JSON keys.
                        rends.Add(new
                        {
                            renderer = r.name,
                            prefab = r.transform.root.name,
                            mesh = r.sharedMesh != null ? r.sharedMesh.name : null,
                            rootBone = r.rootBone != null ? r.rootBone.name : null,
                            boneCount = r.bones.Length,
                            materials = r.sharedMaterials
                                .Where(m => m != null)
                                .Select(m => new
                                {
                                    name = m.name,
                                    shader = m.shader != null ? m.shader.name : null,
                                })
                                .ToList(),
                        });
                    }
                    // The key is the body-part enum's name, so the JSON shows readable part names
                    // rather than numbers.
                    parts[kv.Key.ToString()] = rends;
                }

                string desc = null;
                // Reading the localization reference may throw, and any failure leaves the key
                // null so the skin entry is still written.
                try { desc = cfg.description?.TableEntryReference.Key; } catch { }

                // skinType is stored as its integer value, not as a name.
                skinsOut.Add(new
                {
                    name = cfg.name,
                    character = character.ToString(),
                    skinType = (int)cfg.skinType,
                    order = cfg.order,
                    requiredLevel = cfg.requiredLevel,
                    descriptionKey = desc,
                    portrait = cfg.wardrobeCardSprite != null ? cfg.wardrobeCardSprite.name : null,
                    bodyParts = parts,
                });

                // One rig per character: from the first renderer of the Default skin.
                if (cfg.skinType == ESkinType.Default && !rigsOut.ContainsKey(character.ToString()))
                {
                    SkinnedMeshRenderer best = null;
                    foreach (var kv in cfg.bodyParts)
                    {
                        // The rig renderer comes from the first body part whose first renderer is
                        // non-null, in the dictionary's enumeration order.
                        if (kv.Value.Count > 0 && kv.Value[0] != null) { best = kv.Value[0]; break; }
                    }
                    if (best != null)
                    {
                        var paths = new List<string>();
                        // The walk starts at the transform root, so the list covers the whole
                        // prefab and not only the skinned bones.
                        Walk(best.transform.root, "", paths);
                        rigsOut[character.ToString()] = new
                        {
                            prefab = best.transform.root.name,
                            rootBone = best.rootBone != null ? best.rootBone.name : null,
                            transforms = paths,
                        };
                    }
                }
            }
        }

        var shaders = new List<string>();
        // FindObjectsOfTypeAll also returns loaded assets that are not in a scene, and TryCast
        // turns each IL2CPP Object into a Shader or null.
        foreach (Object obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Shader>()))
        {
            var shader = obj.TryCast<Shader>();
            if (shader == null || string.IsNullOrEmpty(shader.name)) continue;
            shaders.Add(shader.name);
        }

        File.WriteAllText(Path.Combine(dir, "skins.json"), JsonSerializer.Serialize(skinsOut, opts));
        File.WriteAllText(Path.Combine(dir, "rigs.json"), JsonSerializer.Serialize(rigsOut, opts));
        // The same shader name can appear more than once, so names are made distinct and then
        // sorted.
        File.WriteAllText(Path.Combine(dir, "shaders.json"),
            JsonSerializer.Serialize(shaders.Distinct().OrderBy(s => s).ToList(), opts));

        Plugin.Logger.LogInfo($"Game data dumped to {dir}");
    }

    private static void Walk(Transform t, string prefix, List<string> outList)
    {
        // A root "Rig" with a child "Hips" yields the paths "Rig" and then "Rig/Hips", in
        // depth-first order.
        string path = string.IsNullOrEmpty(prefix) ? t.name : prefix + "/" + t.name;
        outList.Add(path);
        for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), path, outList);
    }
}

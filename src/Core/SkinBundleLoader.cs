/*
 * Finds .hoskin AssetBundles under a folder, queues their paths, and later opens each one, parses
 * the JSON manifests stored in its TextAssets and builds one CustomSkin per manifest, which it
 * hands to SkinAPI.RegisterSkin. Discovery only fills the pending list. LoadPending drains that
 * list into LoadBundle, which records each full path so the same file is not opened twice. A
 * bundle that yields a manifest stays open in a static list, because its skins hold its prefab,
 * materials and sprites. A bundle without one is unloaded at once. Build resolves manifest names
 * to bundle assets through Find and to prefab renderers through FindRenderer, and logs and skips
 * any entry it cannot resolve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HandsOverSkins.API;
using Il2CppInterop.Runtime;
using Jaws.Characters;
using UnityEngine;

namespace HandsOverSkins.Core;

/// <summary>
/// Discovers skin bundles inside plugin folders and turns their shipped
/// manifests into <see cref="CustomSkin"/>s.
/// </summary>
/// <remarks>
/// A skin bundle is an AssetBundle (<c>.hoskin</c>) containing a skinned
/// prefab and a serialized <see cref="SkinManifest"/> stored as a TextAsset.
/// </remarks>
internal static class SkinBundleLoader
{
    /// <summary>
    /// Also used as the search pattern, giving "*.hoskin".
    /// </summary>
    public const string Extension = ".hoskin";

    /// <summary>
    /// Pending paths are kept as enumerated, while the loaded set holds full paths from LoadBundle;
    /// both compare case-insensitively.
    /// </summary>
    private static readonly List<string> _pending = new();
    private static readonly HashSet<string> _loaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps opened bundles referenced; only the manifest-less case in LoadBundle removes one
    /// again.
    /// </summary>
    private static readonly List<AssetBundle> _bundles = new();

    /// <summary>Number of bundles discovered and not yet loaded.</summary>
    public static int PendingCount => _pending.Count;

    /// <summary>
    /// Scans a directory (recursively) for skin bundles. The scan is cheap and
    /// touches nothing Unity-side; actual loading happens in
    /// <see cref="LoadPending"/>.
    /// </summary>
    public static void DiscoverBundles(string root)
    {
        try
        {
            // A missing root or an access error anywhere in the recursion ends the whole scan, but
            // paths already queued stay queued.
            foreach (string path in Directory.EnumerateFiles(root, "*" + Extension,
                         SearchOption.AllDirectories))
            {
                // Calling DiscoverBundles again on the same folder does not queue a file twice.
                if (!_pending.Contains(path, StringComparer.OrdinalIgnoreCase) &&
                    !_loaded.Contains(path))
                    _pending.Add(path);
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Scanning '{root}' failed: {e.Message}");
        }
    }

    /// <summary>Loads every discovered bundle. Safe to call repeatedly.</summary>
    public static void LoadPending()
    {
        if (_pending.Count == 0)
            return;

        // Copying and then clearing means each queued path is tried exactly once; a bundle that
        // fails is not retried, since LoadBundle has already marked it loaded.
        string[] paths = _pending.ToArray();
        _pending.Clear();
        foreach (string path in paths)
            LoadBundle(path);
    }

    /// <summary>Loads one bundle and registers every skin it contains.</summary>
    public static IReadOnlyList<CustomSkin> LoadBundle(string path)
    {
        var registered = new List<CustomSkin>();
        // Normalizing first makes "x/../a.hoskin" and "a.hoskin" the same entry; the path is
        // marked loaded before opening, so a failed open is never attempted again.
        path = Path.GetFullPath(path);
        if (!_loaded.Add(path))
            return registered;

        // A null result here means both the file load and the memory load failed.
        AssetBundle? bundle = OpenBundle(path);
        if (bundle == null)
        {
            Plugin.Logger.LogError($"'{path}' is not a valid AssetBundle (built for a different Unity version?).");
            return registered;
        }
        // Skins built below reference this bundle's assets, so it must stay loaded.
        _bundles.Add(bundle);

        // The shipped HANDS OVER manifest format. Identified by content, not
        // extension, so the file can carry any name.
        var manifests = new List<SkinManifest>();
        // Il2Cpp returns assets typed as the base Object, so each is cast with TryCast and skipped
        // if it is not a TextAsset.
        foreach (UnityEngine.Object asset in LoadAll(bundle, Il2CppType.Of<TextAsset>()))
        {
            TextAsset? text = asset.TryCast<TextAsset>();
            if (text == null)
                continue;

            string content = text.text;
            // The marker check is a cheap filter; text assets without it are ignored without any
            // log.
            if (string.IsNullOrEmpty(content) || !content.Contains("\"hoskinFormat\""))
                continue;

            // A malformed manifest is logged and skipped; the other manifests in the same bundle
            // still load.
            try
            {
                manifests.Add(
                    System.Text.Json.JsonSerializer.Deserialize<SkinManifest>(
                        content, SkinManifest.JsonOptions)!);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Bad manifest '{text.name}' in {Path.GetFileName(path)}: {e.Message}");
            }
        }

        if (manifests.Count == 0)
        {
            Plugin.Logger.LogWarning(
                $"{Path.GetFileName(path)} contains no skin manifest. Build it with the HANDS OVER Skin SDK.");
            // No skin lives in it, so it is not kept open.
            _bundles.Remove(bundle);
            // Unload(true) also destroys the assets already loaded from it, including the
            // TextAssets just read.
            bundle.Unload(true);
            return registered;
        }

        // Each manifest is built and registered on its own, so one failure does not stop the rest;
        // the returned list holds only skins that RegisterSkin accepted.
        foreach (SkinManifest manifest in manifests)
        {
            try
            {
                CustomSkin? skin = Build(manifest, bundle, path);
                if (skin != null && SkinAPI.RegisterSkin(skin))
                    registered.Add(skin);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Skin '{manifest?.Id}' in {Path.GetFileName(path)} failed: {e}");
            }
        }

        return registered;
    }

    // -- Manifest -> CustomSkin ------------------------------------------

    private static CustomSkin? Build(SkinManifest m, AssetBundle bundle, string sourcePath)
    {
        // A newer format only triggers a warning; the skin is still built.
        if (m.HoskinFormat > 1)
            Plugin.Logger.LogWarning(
                $"Skin '{m.Id}' was built with a newer SDK (format {m.HoskinFormat}). Update HandsOverSkins.");

        // Parsing ignores case, so "ben" and "BEN" both match; None is rejected explicitly.
        if (!Enum.TryParse(m.Character, true, out ECharacterType character) ||
            character == ECharacterType.None)
        {
            Plugin.Logger.LogError(
                $"Skin '{m.Id}': unknown character '{m.Character}'. " +
                "Use one of: Ben, Garp, Gloria, Lisa, Livia, Lucas.");
            return null;
        }

        // Find tries the exact asset key first, then the name fallback.
        GameObject? prefab = Find<GameObject>(bundle, m.Prefab);
        if (prefab == null)
        {
            Plugin.Logger.LogError($"Skin '{m.Id}': prefab '{m.Prefab}' not found in bundle.");
            return null;
        }

        // Held by the catalog; never let Unity unload it as unused.
        prefab.hideFlags |= HideFlags.DontUnloadUnusedAsset;

        // Missing fields get defaults: DisplayName falls back to Id and Author to "Unknown", and
        // RequiredLevel is raised to at least 1, so 0 or -5 becomes 1.
        var skin = new CustomSkin
        {
            Id = m.Id,
            DisplayName = string.IsNullOrWhiteSpace(m.DisplayName) ? m.Id : m.DisplayName!,
            Description = m.Description ?? "",
            Author = string.IsNullOrWhiteSpace(m.Author) ? "Unknown" : m.Author!,
            Version = m.Version ?? "1.0.0",
            Character = character,
            RequiredLevel = Math.Max(1, m.RequiredLevel),
            Order = m.Order,
            Prefab = prefab,
            Source = sourcePath
        };

        // A null dictionary counts as empty; an existing key in the skin is overwritten.
        foreach (KeyValuePair<string, string> name in m.LocalizedNames ?? new Dictionary<string, string>())
            skin.LocalizedNames[name.Key] = name.Value;
        foreach (KeyValuePair<string, string> desc in m.LocalizedDescriptions ?? new Dictionary<string, string>())
            skin.LocalizedDescriptions[desc.Key] = desc.Value;

        // Map body parts to the prefab's renderers, by name.
        SkinnedMeshRenderer[] allRenderers = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).ToArray();
        // Renderers were collected including inactive children, so hidden meshes can be mapped
        // too.
        foreach (BodyPartEntry entry in m.BodyParts ?? new List<BodyPartEntry>())
        {
            // Stump entries are handled here, before the enum parse, and never reach it.
            if (string.Equals(entry.Part, "StumpL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Part, "StumpR", StringComparison.OrdinalIgnoreCase))
            {
                // Stump meshes are grouped with the arms.
                bool isRight = entry.Part.EndsWith("R", StringComparison.OrdinalIgnoreCase);
                // The Arms list is created lazily and shared with any regular Arms entry.
                if (!skin.BodyParts.TryGetValue(ESkinBodyPart.Arms, out var armRenderers))
                    skin.BodyParts[ESkinBodyPart.Arms] = armRenderers = new List<SkinnedMeshRenderer>();

                foreach (string key in entry.Renderers ?? new List<string>())
                {
                    SkinnedMeshRenderer? r = FindRenderer(prefab.transform, allRenderers, key);
                    // A stump renderer also needs a shared mesh, because stumps are keyed by that
                    // mesh's native pointer.
                    if (r == null || r.sharedMesh == null)
                    {
                        Plugin.Logger.LogWarning($"Skin '{m.Id}': stump renderer '{key}' not found in prefab.");
                        continue;
                    }
                    if (!armRenderers.Contains(r))
                        armRenderers.Add(r);
                    // The flag is true for the right side, for example "stumpr" ends in R and
                    // gives true; a mesh listed twice keeps the last flag.
                    skin.StumpMeshes[r.sharedMesh.Pointer] = isRight;
                }
                continue;
            }

            // Unknown part names are warned about and skipped.
            if (!Enum.TryParse(entry.Part, true, out ESkinBodyPart part))
            {
                Plugin.Logger.LogWarning($"Skin '{m.Id}': unknown body part '{entry.Part}' skipped.");
                continue;
            }

            // Several entries for the same part merge into one list, and the Contains check keeps
            // renderers unique.
            if (!skin.BodyParts.TryGetValue(part, out var renderers))
                skin.BodyParts[part] = renderers = new List<SkinnedMeshRenderer>();

            foreach (string key in entry.Renderers ?? new List<string>())
            {
                SkinnedMeshRenderer? r = FindRenderer(prefab.transform, allRenderers, key);
                if (r == null)
                {
                    Plugin.Logger.LogWarning($"Skin '{m.Id}': renderer '{key}' for {part} not found in prefab.");
                    continue;
                }
                if (!renderers.Contains(r))
                    renderers.Add(r);
            }
        }

        // Held items with a blank Target are dropped silently.
        foreach (HeldItemEntry held in m.HeldItems ?? new List<HeldItemEntry>())
            if (held != null && !string.IsNullOrWhiteSpace(held.Target))
                skin.HeldItems.Add(held);

        // Unlike body parts, unknown hidden parts are dropped without a warning.
        foreach (string part in m.HiddenParts ?? new List<string>())
            if (Enum.TryParse(part, true, out ESkinBodyPart hidden))
                skin.HiddenParts.Add(hidden);

        // Materials are keyed by asset name; ghost and dead variants are
        // resolved against the bundle here.
        foreach (MaterialEntry mat in m.Materials ?? new List<MaterialEntry>())
        {
            // Entries without a material key are skipped; a repeated key overwrites the earlier
            // options.
            if (string.IsNullOrEmpty(mat.Material)) continue;
            // A ghost or dead material that is not found ends up null with no log.
            skin.Materials[mat.Material] = new MaterialOptions
            {
                Shader = mat.Shader,
                Ghost = string.IsNullOrEmpty(mat.Ghost) ? null : Find<UnityEngine.Material>(bundle, mat.Ghost),
                Dead = string.IsNullOrEmpty(mat.Dead) ? null : Find<UnityEngine.Material>(bundle, mat.Dead),
                AutoGhost = mat.AutoGhost,
                AutoDead = mat.AutoDead,
            };
        }

        // The rig is adopted only if it has bones; FollowRig is set even if every renderer below
        // is rejected.
        if (m.FollowRig != null && m.FollowRig.Bones.Count > 0)
        {
            skin.FollowRig = m.FollowRig;
            foreach (FollowRenderer fr in m.FollowRig.Renderers)
            {
                SkinnedMeshRenderer? r = FindRenderer(prefab.transform, allRenderers, fr.Renderer);
                Mesh? mesh = r != null ? r.sharedMesh : null;
                if (mesh == null)
                {
                    Plugin.Logger.LogWarning($"Skin '{m.Id}': follow-rig renderer '{fr.Renderer}' not found.");
                    continue;
                }
                // Indices must lie in [0, Bones.Count); with 3 bones an index of 3 rejects the
                // whole renderer.
                if (fr.Bones.Any(i => i < 0 || i >= m.FollowRig.Bones.Count))
                {
                    Plugin.Logger.LogError($"Skin '{m.Id}': follow-rig renderer '{fr.Renderer}' references a missing bone.");
                    continue;
                }
                // Slots are keyed by mesh pointer, so a second renderer sharing a mesh overwrites
                // the first one's bones.
                skin.FollowSlots[mesh.Pointer] = fr.Bones.ToArray();
            }
        }

        if (!string.IsNullOrEmpty(m.Portrait))
        {
            // A Sprite asset is tried first; the plain texture is only the fallback.
            Sprite? portrait = Find<Sprite>(bundle, m.Portrait);
            if (portrait == null)
            {
                // Allow shipping a plain texture instead of a sprite.
                Texture2D? tex = Find<Texture2D>(bundle, m.Portrait);
                if (tex != null)
                {
                    // Uses the full texture, a centered pivot and 20 pixels per unit, so a 256×256
                    // texture spans 12.8 units.
                    portrait = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), 20f);
                    portrait.name = m.Id + "_portrait";
                }
            }
            if (portrait != null)
            {
                // Like the prefab, the portrait must survive Unity's unused-asset cleanup while
                // the catalog holds it.
                portrait.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                skin.Portrait = portrait;
            }
            else
            {
                Plugin.Logger.LogWarning($"Skin '{m.Id}': portrait '{m.Portrait}' not found, the default card will be used.");
            }
        }

        return skin;
    }

    /// <summary>
    /// Resolves a renderer reference: a slash-delimited transform path relative
    /// to the prefab root, falling back to the bare leaf name.
    /// </summary>
    private static SkinnedMeshRenderer? FindRenderer(
        Transform root, SkinnedMeshRenderer[] all, string key)
    {
        if (string.IsNullOrEmpty(key)) return null;

        // The path lookup is used only if the transform it finds carries a SkinnedMeshRenderer
        // itself.
        Transform? t = root.Find(key);
        if (t != null)
        {
            var direct = t.GetComponent<SkinnedMeshRenderer>();
            if (direct != null) return direct;
        }

        // "Body/Arms/Hand_L" gives "Hand_L", which is compared case-insensitively with every
        // collected renderer's name; the first match wins, and only '/' is treated as a separator.
        string leaf = key.Contains('/') ? key[(key.LastIndexOf('/') + 1)..] : key;
        return all.FirstOrDefault(r => string.Equals(r.name, leaf, StringComparison.OrdinalIgnoreCase));
    }

    // -- Bundle access ----------------------------------------------------

    private static AssetBundle? OpenBundle(string path)
    {
        try
        {
            // Reading assetBundle on the request waits for the load to finish, so this call is
            // effectively synchronous.
            AssetBundleCreateRequest req = AssetBundle.LoadFromFileAsync(path);
            AssetBundle? bundle = req?.assetBundle;
            // Both a null result and an exception fall through to the memory load.
            if (bundle != null) return bundle;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"LoadFromFileAsync failed for '{Path.GetFileName(path)}' ({e.Message}); trying LoadFromMemory.");
        }

        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // The managed bytes are copied into an Il2Cpp array so they can be passed to the
            // native call.
            var il2cpp = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(bytes);
            AssetBundle? bundle = AssetBundle.LoadFromMemory(il2cpp);
            if (bundle != null) return bundle;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Could not open '{path}': {e.Message}");
        }
        return null;
    }

    private static UnityEngine.Object[] LoadAll(AssetBundle bundle, Il2CppSystem.Type type)
    {
        try
        {
            // Failure is logged and gives an empty array, so callers simply see no assets.
            AssetBundleRequest req = bundle.LoadAllAssetsAsync(type);
            var arr = req?.allAssets;
            return arr == null ? Array.Empty<UnityEngine.Object>() : arr.ToArray();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Reading bundle '{bundle.name}' failed: {e.Message}");
            return Array.Empty<UnityEngine.Object>();
        }
    }

    internal static T? Find<T>(AssetBundle bundle, string key) where T : UnityEngine.Object
    {
        if (string.IsNullOrEmpty(key)) return null;

        Il2CppSystem.Type type = Il2CppType.Of<T>();
        UnityEngine.Object? asset = null;
        // A throwing lookup is treated the same as a missing asset.
        try { asset = bundle.LoadAsset(key, type); } catch { /* missing asset */ }

        // Fallback by name: "Icons/Hat_Red.png" matches an asset named either
        // "Icons/Hat_Red.png" or "Hat_Red".
        if (asset == null)
        {
            // Backslashes are normalized, so "Icons\Hat_Red.png" gives leaf "Hat_Red.png" and stem
            // "Hat_Red".
            string leaf = key.Replace('\\', '/');
            leaf = leaf.Contains('/') ? leaf[(leaf.LastIndexOf('/') + 1)..] : leaf;
            string stem = Path.GetFileNameWithoutExtension(leaf);

            // Each fallback loads every asset of type T in the bundle, so the cost grows with the
            // bundle's size.
            foreach (UnityEngine.Object a in LoadAll(bundle, type))
            {
                if (a == null) continue;
                if (string.Equals(a.name, key, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(a.name, stem, StringComparison.OrdinalIgnoreCase))
                {
                    asset = a;
                    break;
                }
            }
        }

        // A name match of the wrong concrete type yields null.
        return asset == null ? null : asset.TryCast<T>();
    }
}

using HandsOverSkins.API;
using HandsOverSkins.Patches;
using Jaws.Characters;
using UnityEngine;

namespace HandsOverSkins.Core;

/// <summary>
/// Cut-off ("stump") meshes for skins whose model is an upper body only.
/// </summary>
/// <remarks>
/// Only renderers under the skin's own root are touched.
/// </remarks>
internal static class Stumps
{
    /// <summary>
    /// Keyed by the native pointer, with the skin type last applied. Entries are dropped in
    /// UpdateAll once their root is collected or access throws.
    /// </summary>
    private static readonly Dictionary<nint, (CharacterSkinLogic logic, ESkinType type)> _tracked = new();
    /// <summary>
    /// The game's stump material per mesh root pointer. A later find for the same root overwrites
    /// it.
    /// </summary>
    private static readonly Dictionary<nint, Material> _gameStumpMat = new();

    /// <summary>
    /// Whether this skin's own tree holds an enabled, active _cutted renderer whose name marks
    /// the left or the right side.
    /// </summary>
    internal static (bool left, bool right) CutSides(CharacterSkinLogic? logic)
    {
        bool left = false, right = false;
        Transform? root = logic == null ? null : MeshRoot(logic._root);
        if (root == null) return (false, false);

        foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr == null || !smr.enabled || !smr.gameObject.activeInHierarchy) continue;

            var name = smr.name;
            if (!name.EndsWith("_cutted", StringComparison.OrdinalIgnoreCase)) continue;

            // The markers are case-sensitive, so only "_L_" or "_l_" count. A name carrying both
            // sides counts as left only.
            if (name.IndexOf("_L_", StringComparison.Ordinal) >= 0 || name.IndexOf("_l_", StringComparison.Ordinal) >= 0) left = true;
            else if (name.IndexOf("_R_", StringComparison.Ordinal) >= 0 || name.IndexOf("_r_", StringComparison.Ordinal) >= 0) right = true;
        }
        return (left, right);
    }

    private const string AutoMaterial = "HO_AutoStump";

    /// <summary>
    /// Walks up to three levels from <paramref name="t"/> and returns the first one holding a
    /// _cutted renderer, or else the first one holding any skinned renderer.
    /// </summary>
    internal static Transform? MeshRoot(Transform t)
    {
        Transform? fallback = null;
        // Checks t, its parent and its grandparent. The fallback is the lowest of these holding
        // any skinned renderer.
        for (int levels = 0; t != null && levels < 3; t = t.parent, levels++)
        {
            var smrs = t.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (smrs.Length == 0) continue;
            fallback ??= t;
            foreach (var smr in smrs)
                if (smr != null && smr.name.EndsWith("_cutted", StringComparison.OrdinalIgnoreCase)) return t;
        }
        return fallback;
    }

    public static void Track(CharacterSkinLogic? logic, ESkinType skinType)
    {
        if (logic == null) return;
        // Tracking again replaces the skin type, and the state is applied at once.
        _tracked[logic.Pointer] = (logic, skinType);
        Update(logic);
    }

    public static void Untrack(CharacterSkinLogic logic)
    {
        if (logic != null) _tracked.Remove(logic.Pointer);
    }

    /// <summary>Re-applies the stump state to every tracked skin.</summary>
    public static void UpdateAll()
    {
        List<nint>? dead = null;
        // Removals are collected and applied after the loop, since the dictionary cannot change
        // while it is enumerated.
        foreach (var kv in _tracked)
        {
            try
            {
                var root = kv.Value.logic._root;
                if (root == null || root.WasCollected) { (dead ??= new()).Add(kv.Key); continue; }
                Update(kv.Value.logic);
            }
            catch { (dead ??= new()).Add(kv.Key); }
        }
        if (dead != null) foreach (var d in dead) _tracked.Remove(d);
    }

    /// <summary>Shows or hides the stump meshes for the currently applied skin.</summary>
    public static void Update(CharacterSkinLogic? logic)
    {
        // Errors are logged, not rethrown, because this runs from the periodic re-assertion.
        try { UpdateInternal(logic); }
        catch (Exception ex) { Plugin.Logger.LogError($"Stumps: {ex.Message}"); }
    }

    private static void UpdateInternal(CharacterSkinLogic? logic)
    {
        if (logic == null) return;

        var root = MeshRoot(logic._root);               // the skin's own meshes, not another skin's
        if (root == null) return;

        CustomSkin? active = null;
        // For an untracked logic, active stays null, so only the _cutted names decide.
        if (_tracked.TryGetValue(logic.Pointer, out var track)) SkinAPI.TryGetSkin(track.type, out active);

        // True when the active skin brings its own hand meshes.
        bool owns = active != null && (active.BodyParts.ContainsKey(ESkinBodyPart.ArmL) || active.BodyParts.ContainsKey(ESkinBodyPart.ArmR));

        // The _cutted side is located by its name, and only within the skin's own tree.
        SkinnedMeshRenderer? cutLeft = null, cutRight = null;
        List<SkinnedMeshRenderer>? leftStumps = null, rightStumps = null;

        foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr == null) continue;

            var mesh = smr.sharedMesh;
            // Meshes listed in StumpMeshes are sorted by their side and skip the name check, even
            // when named _cutted.
            if (active != null && mesh != null && active.StumpMeshes.TryGetValue(mesh.Pointer, out var isRight))
            {
                if (isRight) (rightStumps ??= new()).Add(smr);
                else (leftStumps ??= new()).Add(smr);
                continue;
            }

            var name = smr.name;
            if (!name.EndsWith("_cutted", StringComparison.OrdinalIgnoreCase)) continue;

            if (name.IndexOf("_L_", StringComparison.Ordinal) >= 0 || name.IndexOf("_l_", StringComparison.Ordinal) >= 0)
            {
                cutLeft ??= smr;
            }
            else
            {
                // A _cutted name with no side marker is ignored.
                bool right = name.IndexOf("_R_", StringComparison.Ordinal) >= 0 || name.IndexOf("_r_", StringComparison.Ordinal) >= 0;
                if (right) cutRight ??= smr;
            }
        }

        // Remember the game's original material of the stump meshes for this root.
        foreach (var smr in new[] { cutLeft, cutRight })
        {
            if (smr == null) continue;
            var mats = HiddenParts.Original(smr);
            if (mats.Length > 0 && mats[0] != null) { _gameStumpMat[root.Pointer] = mats[0]; break; }
        }

        Side(cutLeft, leftStumps, owns, root);
        Side(cutRight, rightStumps, owns, root);
    }

    /// <summary>
    /// One side: while the game's cut mesh is on, the skin's stumps show and the cut mesh hides
    /// (where the skin has stumps for the side or its own hands); otherwise the reverse.
    /// </summary>
    private static void Side(SkinnedMeshRenderer? cut, List<SkinnedMeshRenderer>? stumps, bool owns, Transform root)
    {
        bool isCut = cut != null && cut.enabled && cut.gameObject.activeInHierarchy;
        if (!isCut)
        {
            if (stumps != null) foreach (var s in stumps) HiddenParts.HideRenderer(s);
            if (cut != null) HiddenParts.ShowRenderer(cut);
            return;
        }

        _gameStumpMat.TryGetValue(root.Pointer, out var gameMat);
        if (stumps != null)
            foreach (var s in stumps)
            {
                HiddenParts.ShowRenderer(s);
                var mats = s.sharedMaterials;
                // Injection renames a skin's materials to "HOS_<skin>_<name>", hence the suffix test.
                if (gameMat != null && (mats.Length == 0 || mats[0] == null || mats[0].name.EndsWith(AutoMaterial, StringComparison.Ordinal)))
                    s.sharedMaterials = new[] { gameMat };
            }
        if (stumps is { Count: > 0 } || owns) HiddenParts.HideRenderer(cut);
        else HiddenParts.ShowRenderer(cut);  // an earlier skin may have hidden it
    }
}

/*
 * Swaps the materials on a character's skinned renderers between alive, ghost and dead variants,
 * based on a mode tracked per skin logic. Register records which materials are variants of one
 * another. OnReplaceMaterials and OnDeadBody turn game events into a mode through Set, and Apply
 * then rewrites the renderers' shared materials. The pointer-keyed dictionaries are static and
 * shared by all characters. Reapply, ReapplyAll and SetDead re-run Apply from the stored modes,
 * and Forget drops everything stored for one skin logic.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Jaws.Characters;
using Jaws.Gameplay.Character.Visual;
using Jaws.Utilities.Materials;
using UnityEngine;

namespace HandsOverSkins.Core;

internal static class MaterialStates
{
    /// <summary>
    /// GhostHands puts ghost variants only on the renderers of the current skin's two arm parts and
    /// leaves every other renderer alive.
    /// </summary>
    internal enum Mode { Alive, GhostFull, GhostHands, Dead }

    /// <summary>
    /// One instance is shared by all three variants of a material, so a renderer already showing
    /// the ghost or dead variant can still be switched back to alive.
    /// </summary>
    private sealed class Entry
    {
        public Material Alive;
        public Material Ghost;
        public Material Dead;
    }

    private static readonly Dictionary<nint, Entry> _byMat = new();
    private static readonly Dictionary<string, Entry> _byName = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only non-Alive modes, keyed by skin logic pointer, and keeps the logic object itself
    /// so ReapplyAll can reach it.
    /// </summary>
    private static readonly Dictionary<nint, (CharacterSkinLogic logic, Mode mode)> _modes = new();
    /// <summary>
    /// Maps an alive skin logic to its visual controller, which is the key SetDead uses in
    /// _deadVisuals.
    /// </summary>
    private static readonly Dictionary<nint, nint> _owners = new();
    private static readonly HashSet<nint> _deadVisuals = new();
    /// <summary>
    /// Optional body root per skin logic; Apply uses it in place of logic._root when it is present
    /// and not destroyed.
    /// </summary>
    private static readonly Dictionary<nint, Transform> _bodies = new();
    /// <summary>
    /// Ghost flags for body and hands, kept separately because the two replacement calls arrive one
    /// at a time.
    /// </summary>
    private static readonly Dictionary<nint, (bool body, bool hands)> _ghost = new();

    /// <summary>
    /// Only the alive skin logic is reapplied, because the GhostOnlyWhenDead check in Apply reads
    /// this dead flag.
    /// </summary>
    public static void SetDead(CharacterVisualController cvc, bool dead)
    {
        if (cvc == null) return;
        if (dead) _deadVisuals.Add(cvc.Pointer); else _deadVisuals.Remove(cvc.Pointer);
        if (cvc._aliveSkinLogic != null) Reapply(cvc._aliveSkinLogic);
    }

    /// <summary>
    /// Every variant, whether looked up by pointer or by name, resolves to the alive material's
    /// entry. Re-registering adds or replaces the ghost and dead variants without creating a second
    /// entry.
    /// </summary>
    public static void Register(Material alive, Material ghost, Material dead)
    {
        if (alive == null) return;
        if (!_byMat.TryGetValue(alive.Pointer, out var e))
        {
            e = new Entry { Alive = alive };
            _byMat[alive.Pointer] = e;
            _byName[alive.name] = e;
        }
        if (ghost != null) { e.Ghost = ghost; _byMat[ghost.Pointer] = e; _byName[ghost.name] = e; }
        if (dead != null) { e.Dead = dead; _byMat[dead.Pointer] = e; _byName[dead.name] = e; }
    }

    /// <summary>
    /// The name fallback matches instanced copies of registered materials. For example,
    /// "HOS_2_Jacket (Instance)" is looked up as "HOS_2_Jacket".
    /// </summary>
    private static Entry Find(Material m)
    {
        if (m == null) return null;
        if (_byMat.TryGetValue(m.Pointer, out var e)) return e;
        string n = m.name;
        int i = n.IndexOf(" (Instance)", StringComparison.Ordinal);
        if (i >= 0) n = n.Substring(0, i);
        return _byName.TryGetValue(n, out e) ? e : null;
    }

    /// <summary>
    /// Removing the entry for Alive means that later Reapply and ReapplyAll calls skip this logic.
    /// </summary>
    public static void Set(CharacterSkinLogic logic, Mode mode)
    {
        if (logic == null) return;
        if (mode == Mode.Alive) _modes.Remove(logic.Pointer);
        else _modes[logic.Pointer] = (logic, mode);
        Apply(logic, mode);
    }

    public static Mode Get(CharacterSkinLogic logic) =>
        logic != null && _modes.TryGetValue(logic.Pointer, out var t) ? t.mode : Mode.Alive;

    public static void Reapply(CharacterSkinLogic logic)
    {
        if (logic == null || !_modes.TryGetValue(logic.Pointer, out var t)) return;
        Apply(logic, t.mode);
    }

    /// <summary>
    /// Collected or rootless logics are gathered first and removed after the loop, because removing
    /// from a dictionary while enumerating it throws.
    /// </summary>
    public static void ReapplyAll()
    {
        if (_modes.Count == 0) return;
        List<nint> dead = null;
        foreach (var kv in _modes)
        {
            var logic = kv.Value.logic;
            if (logic == null || logic.WasCollected || logic._root == null)
                (dead ??= new List<nint>()).Add(kv.Key);
            else Apply(logic, kv.Value.mode);
        }
        if (dead != null) foreach (var k in dead) _modes.Remove(k);
    }

    public static void Forget(CharacterSkinLogic logic)
    {
        if (logic == null) return;
        _modes.Remove(logic.Pointer);
        _owners.Remove(logic.Pointer);
        _bodies.Remove(logic.Pointer);
        _ghost.Remove(logic.Pointer);
    }

    /// <summary>
    /// An exception while reading the skin gives an empty set. Apply then treats every renderer as
    /// a non-hand renderer, so GhostHands leaves all of them alive.
    /// </summary>
    private static HashSet<nint> HandRenderers(CharacterSkinLogic logic)
    {
        var set = new HashSet<nint>();
        try
        {
            var skin = logic.CurrentSkin;
            if (skin == null) return set;
            foreach (var part in new[] { ESkinBodyPart.ArmL, ESkinBodyPart.ArmR })
            {
                if (!skin.TryGetValue(part, out var list) || list == null) continue;
                for (int i = 0; i < list.Count; i++) if (list[i] != null) set.Add(list[i].Pointer);
            }
        }
        catch { }
        return set;
    }

    /// <summary>
    /// Puts each known material on the logic's body in its variant for the mode; a missing
    /// variant keeps the alive material.
    /// </summary>
    private static void Apply(CharacterSkinLogic logic, Mode mode)
    {
        // With GhostOnlyWhenDead, a living character keeps its alive materials in ghost rounds.
        if (mode is Mode.GhostFull or Mode.GhostHands && Plugin.Cfg.GhostOnlyWhenDead.Value
            && !(_owners.TryGetValue(logic.Pointer, out var owner) && _deadVisuals.Contains(owner)))
            mode = Mode.Alive;

        // A stored body that has since been destroyed compares equal to null in Unity, so the code
        // falls back to logic._root.
        var body = _bodies.TryGetValue(logic.Pointer, out var b) && b != null ? b : logic._root;
        if (body == null) return;
        var hands = mode == Mode.GhostHands ? HandRenderers(logic) : null;

        foreach (var r in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Hidden renderers hold no materials and stay that way.
            if (r == null || Patches.HiddenParts.IsHidden(r)) continue;
            var target = hands != null && !hands.Contains(r.Pointer) ? Mode.Alive : mode;
            // All material slots are edited on a copy and assigned back once, and only if at least
            // one slot changed.
            var mats = r.sharedMaterials.ToArray();
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                var e = Find(mats[i]);
                if (e == null) continue;
                // A material with no entry keeps its slot unchanged, and a missing variant falls
                // back to the alive material.
                var want = target switch
                {
                    Mode.GhostFull or Mode.GhostHands => e.Ghost ?? e.Alive,
                    Mode.Dead => e.Dead ?? e.Alive,
                    _ => e.Alive,
                };
                if (want == mats[i]) continue;
                mats[i] = want;
                changed = true;
            }
            if (changed) r.sharedMaterials = mats;
        }
    }

    /// <summary>
    /// Body and Hands each set their own flag and keep the other. Hands followed by Body gives
    /// (true, true), which maps to GhostFull. Hands alone gives GhostHands. Any other content type
    /// clears both flags and returns to Alive.
    /// </summary>
    public static void OnReplaceMaterials(CharacterVisualController cvc, EMaterialContentType type)
    {
        var logic = cvc?._aliveSkinLogic;
        if (logic == null) return;

        _owners[logic.Pointer] = cvc.Pointer;
        try { if (cvc.aliveObject != null) _bodies[logic.Pointer] = cvc.aliveObject.transform; } catch { }

        bool body, hands;
        _ghost.TryGetValue(logic.Pointer, out var g);
        if (type == EMaterialContentType.Body) { body = true; hands = g.hands; }
        else if (type == EMaterialContentType.Hands) { body = g.body; hands = true; }
        else { body = false; hands = false; }
        if (!body && !hands) _ghost.Remove(logic.Pointer); else _ghost[logic.Pointer] = (body, hands);

        if (Plugin.Cfg.VerboseLogging.Value)
            Plugin.Logger.LogInfo($"ReplaceMaterials({type}) on {cvc.name}: ghost body={body} hands={hands} dead={_deadVisuals.Contains(cvc.Pointer)}");

        Mode m = body ? Mode.GhostFull : hands ? Mode.GhostHands : Mode.Alive;
        Set(logic, m);
    }

    /// <summary>
    /// The dead body uses its own death skin logic and root, so the Dead mode set here never
    /// overwrites the alive logic's ghost mode.
    /// </summary>
    public static void OnDeadBody(CharacterVisualController cvc)
    {
        var logic = cvc?._deathSkinLogic;
        if (logic == null) return;
        try { if (cvc.deadObject != null) _bodies[logic.Pointer] = cvc.deadObject.transform; } catch { }
        Set(logic, Mode.Dead);
    }
}

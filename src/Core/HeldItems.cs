/*
 * Moves the transforms that a skin names as held items to an offset from their rest pose, and puts
 * them back when that character's skin changes. Rest poses are kept by transform pointer, and each
 * skin logic's list of moved pointers tells RestoreFor what to undo. Every Apply restores first,
 * so offsets never stack. Forget drops all state kept for a logic instance.
 */
using System;
using System.Collections.Generic;
using HandsOverSkins.API;
using Jaws.Characters;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HandsOverSkins.Core;

/// <summary>
/// Offsets, rotates and scales the transforms a skin names as held items,
/// relative to their rest pose, and restores them when the skin changes.
/// </summary>
internal static class HeldItems
{
    // Rest poses per transform, keyed by pointer.
    private static readonly Dictionary<nint, Rest> _rest = new();
    /// <summary>
    /// Maps a skin logic's pointer to the pointers of the transforms it moved, and drives restore
    /// and Forget.
    /// </summary>
    private static readonly Dictionary<nint, List<nint>> _byLogic = new();
    /// <summary>
    /// Items recorded as following the skin hand, together with their parent and local pose when
    /// attached.
    /// </summary>
    private static readonly List<Attached> _attached = new();

    private sealed class Attached
    {
        public Transform Item;
        public Transform Parent;    // its parent when attached
        public Vector3 LocalPos;    // local position when attached
        public Quaternion LocalRot; // local rotation when attached
        public string SkinId;       // the skin that attached it
        public nint Logic;          // the skin instance that attached it
        public nint Bone;
        public int Index = -1;
    }

    private struct Rest
    {
        public Transform T;
        public Vector3 P;
        public Quaternion R;
        public Vector3 S;
    }

    public static void Apply(CharacterSkinLogic logic, ESkinType skinType)
    {
        if (logic == null) return;
        try
        {
            RestoreFor(logic);

            // Skins that are unknown or have no held items return only after the old offsets have
            // been undone.
            if (!SkinAPI.TryGetSkin(skinType, out var skin) || skin.HeldItems.Count == 0) return;

            var root = logic._root;
            if (root == null) return;

            // Names are matched first under the character root. The parent's hierarchy is indexed
            // lazily, only when a target is missing.
            var names = Index(root);
            Dictionary<string, Transform> parentNames = null;
            var moved = new List<nint>();

            foreach (var entry in skin.HeldItems)
            {
                var target = entry.Target.Trim();
                if (!names.TryGetValue(target, out var tf) && root.parent != null)
                {
                    parentNames ??= Index(root.parent);
                    parentNames.TryGetValue(target, out tf);
                }

                if (tf == null)
                {
                    if (Plugin.Cfg.VerboseLogging.Value)
                        Plugin.Logger.LogWarning($"{skin}: held item target '{entry.Target}' not found.");
                    continue;
                }

                // The rest pose is captured only on first sight and kept across restores, so every
                // Apply offsets from the original pose and not from an offset pose.
                if (!_rest.TryGetValue(tf.Pointer, out var rest))
                    _rest[tf.Pointer] = rest = new Rest { T = tf, P = tf.localPosition, R = tf.localRotation, S = tf.localScale };

                var offset = V3(entry.P);
                var euler = V3(entry.R);
                // A zero or negative scale means 1. Values below 0.01 are raised to 0.01, so 0.005
                // becomes 0.01, while 2 stays 2.
                float scale = Mathf.Max(0.01f, entry.S <= 0f ? 1f : entry.S);

                // The offset is rotated by the rest rotation, so P moves the item along its own
                // rest axes.
                tf.localPosition = rest.P + rest.R * offset;
                tf.localRotation = rest.R * Quaternion.Euler(euler);
                tf.localScale = rest.S * scale;
                moved.Add(tf.Pointer);

                // An attachment is recorded only when the skin's follow rig has bones and the item
                // has a parent.
                if (entry.FollowSkinHand && skin.FollowRig != null && skin.FollowRig.Bones.Count > 0 && tf.parent != null)
                    _attached.Add(new Attached { Item = tf, Parent = tf.parent, LocalPos = tf.localPosition, LocalRot = tf.localRotation, SkinId = skin.Id, Logic = logic.Pointer });
            }

            // When nothing moved, no entry is stored, and RestoreFor has already removed the
            // previous one.
            if (moved.Count > 0)
                _byLogic[logic.Pointer] = moved;
        }
        catch (Exception ex) { Plugin.Logger.LogError($"Held items: {ex.Message}"); }
    }

    public static void Forget(CharacterSkinLogic logic)
    {
        if (logic == null) return;
        // Forget drops the rest poses without writing them back to the transforms.
        _attached.RemoveAll(a => a.Logic == logic.Pointer);
        if (_byLogic.Remove(logic.Pointer, out var ptrs))
            foreach (var p in ptrs) _rest.Remove(p);
    }

    /// <summary>
    /// Places each item of this skin that follows the skin's hand: it keeps, relative to its
    /// bone's proxy, the pose it had relative to the game bone when attached.
    /// </summary>
    public static void Follow(string skinId, Transform[] game, Transform[] proxies, Quaternion[] offsets)
    {
        _attached.RemoveAll(a => a.Item == null || a.Item.WasCollected);
        foreach (var a in _attached)
        {
            if (a.SkinId != skinId || a.Parent == null || a.Parent.WasCollected) continue;
            if (a.Index < 0)
            {
                a.Index = FindProxy(a.Parent, game);
                if (a.Index < 0) continue;
                a.Bone = game[a.Index].Pointer;
            }
            // Another character's rig of the same skin: its bone at that index is not ours.
            if (a.Index >= game.Length || game[a.Index] == null || game[a.Index].Pointer != a.Bone) continue;

            var bone = game[a.Index];
            var inv = Quaternion.Inverse(bone.rotation);
            var relPos = inv * (a.Parent.TransformPoint(a.LocalPos) - bone.position);
            var relRot = inv * (a.Parent.rotation * a.LocalRot);
            var frame = proxies[a.Index].rotation * Quaternion.Inverse(offsets[a.Index]);
            a.Item.SetPositionAndRotation(proxies[a.Index].position + frame * relPos, frame * relRot);
        }
    }

    private static int FindProxy(Transform g, Transform[] game)
    {
        for (var t = g; t != null; t = t.parent)
            for (int i = 0; i < game.Length; i++)
                if (game[i] != null && game[i].Pointer == t.Pointer) return i;
        return -1;
    }

    private static void RestoreFor(CharacterSkinLogic logic)
    {
        // This also prunes attachments whose item transform is null or has been collected.
        _attached.RemoveAll(a => a.Logic == logic.Pointer || (a.Item == null || a.Item.WasCollected));
        if (!_byLogic.Remove(logic.Pointer, out var ptrs)) return;
        foreach (var p in ptrs)
        {
            if (!_rest.TryGetValue(p, out var r) || r.T == null || r.T.WasCollected) continue;
            r.T.localPosition = r.P;
            r.T.localRotation = r.R;
            r.T.localScale = r.S;
        }
    }

    private static Dictionary<string, Transform> Index(Transform root)
    {
        var map = new Dictionary<string, Transform>();
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t != null && !t.name.StartsWith("HOS_", StringComparison.Ordinal) && !map.ContainsKey(t.name)) map[t.name] = t;
        return map;
    }

    private static Vector3 V3(float[] a) =>
        a != null && a.Length >= 3 ? new Vector3(a[0], a[1], a[2]) : Vector3.zero;
}

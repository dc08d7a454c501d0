/*
 * Builds a hidden proxy skeleton for each custom skin that brings its own follow rig, one per game
 * root. It points that skin's skinned renderers at the proxies and copies the game character's
 * bone rotations onto them whenever the rig is driven. Attach handles a skin being applied, Scan
 * periodically finds live renderers showing custom meshes, and Drive(nint) runs a rig through its
 * FollowRigDriver component. Rigs live in _states, keyed by root pointer and skin Id, and in
 * _byDriver, keyed by driver pointer. BuildIndex must run before any Lookup, because it fills the
 * mesh tables that binding reads.
 */
using System;
using System.Collections.Generic;
using HandsOverSkins.API;
using Jaws.Characters;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HandsOverSkins.Core;

/// <summary>
/// Builds proxy skeletons for custom skins that bring their own follow rig, binds the
/// skins' renderers to them and drives them each frame from the game character's bones.
/// </summary>
internal static class FollowRigs
{
    /// <summary>
    /// State holds one proxy skeleton for one skin on one game root. Proxies, Game and Offsets all
    /// share the index of the skin's FollowRig.Bones entries.
    /// </summary>
    private sealed class State
    {
        public CustomSkin Skin;
        public Transform GameRoot;
        public GameObject Root;
        /// <summary>
        /// Proxies[i] is the proxy built for bone i, Game[i] is the game bone it follows (null when
        /// it follows none), and Offsets[i] is the rotation applied after that game bone's
        /// rotation.
        /// </summary>
        public Transform[] Proxies;
        public Transform[] Game;
        public Quaternion[] Offsets;
        /// <summary>
        /// Index of the proxy that follows "root.x". While it stays -1, no anchors are computed and
        /// top-level proxies are not placed from the game.
        /// </summary>
        public int Hips = -1;
        /// <summary>Proxies whose parent lies outside the proxy skeleton; they are placed
        /// from the game's hips each frame.</summary>
        public int[] TopLevel = Array.Empty<int>();
        /// <summary>Rest pose of each top-level proxy relative to the hips.</summary>
        public Vector3[] AnchorPos;
        /// <summary>
        /// Indexed by position in TopLevel, not by bone index, like AnchorPos.
        /// </summary>
        public Quaternion[] AnchorRot;
        /// <summary>
        /// Game bones read by the hanging and arm IK weights. Any of them can be null when the
        /// character has no bone of that name.
        /// </summary>
        public Transform GameHead;
        public Transform GameChest;
        public Transform GameThighL;
        public Transform GameThighR;
        /// <summary>Hand and arm proxies used by the arm IK.</summary>
        public int HandL = -1, HandR = -1, UpperL = -1, UpperR = -1, LowerL = -1, LowerR = -1;
        /// <summary>
        /// Stays null when the skin lists no usable jiggle bones.
        /// </summary>
        public JiggleSim Jiggle;
        /// <summary>
        /// The rig counts as dead once either its own root or the game root it hangs under is gone,
        /// and GetState then rebuilds it.
        /// </summary>
        public bool Dead => Root == null || Root.WasCollected || GameRoot == null || GameRoot.WasCollected;
    }

    /// <summary>
    /// Keyed by game root and skin Id, so the same skin on two characters gets two rigs. One root
    /// can hold rigs for several skins until DropOtherSkins removes them.
    /// </summary>
    private static readonly Dictionary<(nint root, string skin), State> _states = new();
    /// <summary>
    /// Lets Drive(nint) find a rig from the pointer of the FollowRigDriver on its root.
    /// </summary>
    private static readonly Dictionary<nint, State> _byDriver = new();
    /// <summary>
    /// Characters found by FindCharRig, keyed by the pointer of the ancestor transform that holds
    /// "root".
    /// </summary>
    private static readonly Dictionary<nint, CharRig> _chars = new();
    /// <summary>
    /// Maps a mesh pointer to its skin, for meshes listed in that skin's FollowSlots. _followByName
    /// holds the same meshes under "cleanName|vertexCount" for copies whose pointer differs.
    /// </summary>
    private static readonly Dictionary<nint, CustomSkin> _followMeshes = new();
    private static readonly Dictionary<string, (CustomSkin skin, int[] slots)> _followByName = new();
    /// <summary>
    /// Cleaned names of every custom mesh, so Scan can recognise instanced copies.
    /// </summary>
    private static readonly HashSet<string> _customMeshNames = new();
    /// <summary>
    /// Log-once sets keyed by renderer pointer.
    /// </summary>
    private static readonly HashSet<nint> _reported = new();
    private static readonly HashSet<nint> _warned = new();
    /// <summary>
    /// Successful binds per renderer pointer, used to spot something resetting the bones.
    /// </summary>
    private static readonly Dictionary<nint, int> _rebinds = new();
    private static readonly HashSet<nint> _customMeshes = new();
    /// <summary>
    /// Realtime at which Scan next does work. Zero makes the next call run.
    /// </summary>
    private static float _nextScan;

    /// <summary>
    /// A character found by walking up from a renderer. Bones maps each name under GameRoot to the
    /// first transform found with that name, leaving out HOS_ proxies. Layer stays -1 when no
    /// renderer was found to copy from.
    /// </summary>
    private sealed class CharRig
    {
        public Transform CharRoot;
        public Transform GameRoot;
        public Dictionary<string, Transform> Bones;
        public int Layer = -1;
        public uint Mask;
        public bool Dead => GameRoot == null || GameRoot.WasCollected;
    }

    /// <summary>
    /// Resolves the game root, refreshes the index and drops other skins' rigs on this root. If the
    /// skin has follow bones, it then gets or builds the rig and binds every renderer in
    /// logic.CurrentSkin to it. A skin without a follow rig still clears the others.
    /// </summary>
    public static void Attach(CharacterSkinLogic logic, CustomSkin skin)
    {
        if (logic == null || skin == null) return;
        var rig = logic._rigBones;
        if (rig == null) return;
        if (!rig.TryGetValue("root", out var gameRoot) || gameRoot == null)
        {
            // Fall back to the parent of "root.x", or the logic's own root.
            gameRoot = rig.TryGetValue("root.x", out var hips) && hips != null ? hips.parent : logic._root;
        }
        // Both fallbacks can still give null, and then nothing happens.
        if (gameRoot == null) return;

        // BuildIndex has to run before TryBind and Lookup, since they read the tables it fills.
        BuildIndex();
        DropOtherSkins(gameRoot, skin);

        if (skin.FollowRig is { Bones.Count: > 0 })
        {
            // The full name map is built at most once per Attach, and only if some bone is missing
            // from _rigBones.
            Dictionary<string, Transform> all = null;
            // findBone is only called while building. When a live rig already exists, the lambda
            // never runs.
            var st = GetState(gameRoot, skin, name =>
            {
                if (rig.TryGetValue(name, out var b) && b != null) return b;
                // Bones missing from the rig lookup are found by name under the root.
                if (all == null)
                {
                    all = new Dictionary<string, Transform>();
                    foreach (var t in gameRoot.GetComponentsInChildren<Transform>(true))
                        if (t != null && !t.name.StartsWith("HOS_") && !all.ContainsKey(t.name))
                            all[t.name] = t;
                }
                return all.TryGetValue(name, out var found) ? found : null;
            });
            if (st == null) return;
            var skins = logic.CurrentSkin;
            if (skins == null) return;
            foreach (var kv in skins)
            {
                var list = kv.Value;
                if (list == null) continue;
                for (int k = 0; k < list.Count; k++)
                {
                    var smr = list[k];
                    if (smr == null) continue;
                    // TryBind also returns false for a renderer that is already bound, so the
                    // warning is limited to meshes that Lookup doesn't know. Each renderer is
                    // warned about once.
                    if (TryBind(smr, st))
                        Plugin.Logger.LogInfo($"Follow rig: bound '{smr.name}' via TrySetSkin.");
                    else if ((smr.sharedMesh == null || Lookup(smr.sharedMesh).skin == null)
                             && _warned.Add(smr.Pointer))
                        Plugin.Logger.LogWarning($"Follow rig: CurrentSkin renderer '{smr.name}' mesh '{smr.sharedMesh?.name}' isn't a known follow-rig mesh.");
                }
            }
            // Poses the proxies again now that the renderers point at them. When Build has just
            // driven, this repeats the same work.
            Drive(st);
        }
    }

    /// <summary>Makes the next <see cref="Scan"/> run right away.</summary>
    public static void Refresh(CharacterSkinLogic logic) => _nextScan = 0f;

    public static void Detach(CharacterSkinLogic logic)
    {
        if (logic == null) return;
        var rig = logic._rigBones;
        Transform gameRoot = null;
        // Only the "root" entry is used. If it is missing, or rig is null, nothing is dropped.
        rig?.TryGetValue("root", out gameRoot);
        // Only the rigs under this character's root are dropped.
        if (gameRoot != null) DropOtherSkins(gameRoot, null);
    }

    /// <summary>At most every 0.25 s: finds live renderers showing custom meshes, styles them
    /// like the character's own renderers and binds follow-rig meshes to their proxies.</summary>
    public static void Scan()
    {
        // Throttled on real time, so the 0.25 s spacing does not change with the time scale.
        if (Time.realtimeSinceStartup < _nextScan) return;
        _nextScan = Time.realtimeSinceStartup + 0.25f;
        if (!SkinInjector.HasInjected) return;
        BuildIndex();
        // With no custom meshes registered, there is nothing to find.
        if (_customMeshes.Count == 0) return;
        Cleanup();
        // FindObjectsOfTypeAll also returns inactive objects and assets. The skins' own template
        // renderers are skipped through _assetRenderers, and inactive ones through
        // activeInHierarchy.
        foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<SkinnedMeshRenderer>()))
        {
            var r = obj.TryCast<SkinnedMeshRenderer>();
            if (r == null) continue;
            if (_assetRenderers.Contains(r.Pointer)) continue;
            var cur = r.sharedMesh;
            if (cur == null) continue;
            // Matches by pointer or by cleaned name, so renderers holding a renamed copy such as
            // "X (Instance)" are still caught.
            if (!_customMeshes.Contains(cur.Pointer) && !_customMeshNames.Contains(Clean(cur.name)))
                continue;

            var go = r.gameObject;
            if (go == null || !go.activeInHierarchy) continue;
            // Only renderers under an ancestor with a "root" child that has a "root.x" child are
            // handled.
            var cr = FindCharRig(r.transform);
            if (cr == null) continue;

            // Styling happens once per renderer pointer, until Cleanup clears the set after it
            // passes 4096 entries.
            if (_styled.Add(r.Pointer)) Style(r, cr);

            // Every matched renderer is reported once, whether or not it uses a follow rig.
            var (skin, _) = Lookup(cur);
            Report(r, cur, cr, skin != null);
            if (skin == null) continue;

            // Bones come only from the cached CharRig map, which was built when the character was
            // first found.
            var st = GetState(cr.GameRoot, skin, n => cr.Bones.TryGetValue(n, out var b) ? b : null);
            // A true result means bones were rewritten. Since a renderer that is still bound
            // returns false, repeated trues mean something else reset its bones.
            if (st != null && TryBind(r, st))
            {
                _rebinds.TryGetValue(r.Pointer, out int n);
                _rebinds[r.Pointer] = n + 1;
                // Example: the first bind (n=0) logs info, and the third bind (n=2) warns "reset
                // 2×". After that a warning comes each time n+1 is a multiple of 50, at n=49, 99
                // and so on.
                if (n == 0)
                    Plugin.Logger.LogInfo($"Follow rig: bound '{r.name}' to {skin.Id} proxies under '{cr.CharRoot.name}'.");
                else if (n == 2 || (n + 1) % 50 == 0)
                    Plugin.Logger.LogWarning($"Follow rig: '{r.name}' had its bones reset {n}\u00d7 by something else (re-bound each time).");
            }
        }
    }

    /// <summary>
    /// Renderers owned by the registered skins themselves, which Scan leaves alone.
    /// </summary>
    private static readonly HashSet<nint> _assetRenderers = new();
    private static readonly HashSet<nint> _styled = new();

    /// <summary>
    /// Starting at -1 forces the first build. Only the skin count is compared.
    /// </summary>
    private static int _indexedSkins = -1;

    private static void BuildIndex()
    {
        // Rebuilt whenever the number of registered skins changes.
        if (_indexedSkins == SkinAPI.Skins.Count) return;
        _indexedSkins = SkinAPI.Skins.Count;
        _followMeshes.Clear();
        _customMeshes.Clear();
        _assetRenderers.Clear();
        _followByName.Clear();
        _customMeshNames.Clear();
        foreach (var skin in SkinAPI.Skins)
        {
            foreach (var list in skin.BodyParts.Values)
            {
                foreach (var smr in list)
                {
                    if (smr == null) continue;
                    _assetRenderers.Add(smr.Pointer);
                    // Every custom mesh is recorded by pointer and by cleaned name, whether or not
                    // it uses a follow rig.
                    var cm = smr.sharedMesh; if (cm == null) continue;
                    _customMeshes.Add(cm.Pointer);
                    _customMeshNames.Add(Clean(cm.name));
                    // Only meshes in FollowSlots become follow meshes. When two skins share a
                    // pointer or a name key, the later one overwrites the earlier.
                    if (skin.FollowSlots.TryGetValue(cm.Pointer, out var fs))
                    {
                        _followMeshes[cm.Pointer] = skin;
                        _followByName[Clean(cm.name) + "|" + cm.vertexCount] = (skin, fs);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks up from the renderer's parent. The first ancestor that is either cached and alive, or
    /// has a direct child "root" with a direct child "root.x", is taken as the character. Dead
    /// cache entries are removed and the ancestor is examined again.
    /// </summary>
    private static CharRig FindCharRig(Transform t)
    {
        for (var cur = t.parent; cur != null; cur = cur.parent)
        {
            if (_chars.TryGetValue(cur.Pointer, out var cached)
                && !cached.Dead) return cached;
            if (_chars.ContainsKey(cur.Pointer)) _chars.Remove(cur.Pointer);

            var gr = cur.Find("root");
            if (gr == null || gr.Find("root.x") == null) continue;
            var cr = new CharRig { CharRoot = cur, GameRoot = gr, Bones = new Dictionary<string, Transform>() };
            foreach (var b in gr.GetComponentsInChildren<Transform>(true))
                if (b != null && !cr.Bones.ContainsKey(b.name) && !b.name.StartsWith("HOS_")) cr.Bones[b.name] = b;
            // Pins "root" to the game root itself, over any deeper transform with that name.
            cr.Bones["root"] = gr;
            // The first renderer that isn't ours gives the layer and rendering layer mask to copy.
            foreach (var smr in cur.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var m = smr.sharedMesh;
                // Renderers with custom meshes are skipped so a custom renderer does not copy its
                // own layer. If none qualifies, Layer stays -1 and Style leaves the layer alone.
                if (m == null || _customMeshes.Contains(m.Pointer)) continue;
                cr.Layer = smr.gameObject.layer;
                cr.Mask = smr.renderingLayerMask;
                break;
            }
            // Cached under the ancestor, so other renderers of the same character reuse it.
            _chars[cur.Pointer] = cr;
            return cr;
        }
        return null;
    }

    private static void Style(SkinnedMeshRenderer r, CharRig cr)
    {
        if (cr.Layer >= 0)
        {
            r.gameObject.layer = cr.Layer;
            r.renderingLayerMask = cr.Mask;
        }
        // Keep the renderer updating while its bounds are off screen.
        r.updateWhenOffscreen = true;
    }

    /// <summary>
    /// Returns the live rig for this root and skin, or tears down a dead one and builds a fresh rig
    /// with findBone.
    /// </summary>
    private static State GetState(Transform gameRoot, CustomSkin skin, Func<string, Transform> findBone)
    {
        var key = (gameRoot.Pointer, skin.Id);
        if (_states.TryGetValue(key, out var st) && !st.Dead) return st;
        // A dead rig is torn down and built again.
        if (st != null) { Destroy(st); _states.Remove(key); }
        st = Build(gameRoot, skin, findBone);
        if (st != null) _states[key] = st;
        return st;
    }

    /// <summary>
    /// Binds only when Lookup gives the same skin object as the rig's and a non-empty slot map,
    /// where map[j] is the proxy index for the mesh's bone slot j. Returns true only when it wrote
    /// bones.
    /// </summary>
    private static bool TryBind(SkinnedMeshRenderer smr, State st)
    {
        var mesh = smr != null ? smr.sharedMesh : null;
        if (mesh == null) return false;
        var (skin, map) = Lookup(mesh);
        if (!ReferenceEquals(skin, st.Skin) || map == null || map.Length == 0) return false;
        // Already bound to these proxies.
        var cur = smr.bones;
        // The bound check compares the bone count and the first bone's pointer only.
        if (cur != null && cur.Length == map.Length && cur[0] != null && cur[0].Pointer == st.Proxies[map[0]].Pointer)
            return false;
        var arr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>(map.Length);
        for (int i = 0; i < map.Length; i++) arr[i] = st.Proxies[map[i]];
        smr.bones = arr;
        // The hips proxy is the root bone, or proxy 0 when there are no hips.
        smr.rootBone = st.Proxies[st.Hips >= 0 ? st.Hips : 0];
        smr.updateWhenOffscreen = true;
        return true;
    }

    /// <summary>
    /// Creates the rig root under gameRoot, then one proxy per bone entry in list order, with its
    /// local pose from P and R. It records the game bone and offset for each entry that names a
    /// bone findBone can find, plus the special indices. The rig is anchored, registered with its
    /// driver and posed before it is returned.
    /// </summary>
    private static State Build(Transform gameRoot, CustomSkin skin, Func<string, Transform> findBone)
    {
        var data = skin.FollowRig.Bones;
        var st = new State
        {
            Skin = skin,
            GameRoot = gameRoot,
            Root = new GameObject("HOS_FollowRig_" + skin.Id),
            Proxies = new Transform[data.Count],
            Game = new Transform[data.Count],
            Offsets = new Quaternion[data.Count],
        };
        st.Root.transform.SetParent(gameRoot, false);

        int mapped = 0;
        for (int i = 0; i < data.Count; i++)
        {
            var d = data[i];
            // The HOS_ prefix keeps proxies out of the name searches in Attach and FindCharRig.
            var go = new GameObject("HOS_" + (d.Name ?? ("bone" + i)));
            var t = go.transform;
            // A parent index must point to an earlier entry, whose proxy already exists. Any other
            // value hangs the proxy off the rig root.
            var parent = d.Parent >= 0 && d.Parent < i ? st.Proxies[d.Parent] : st.Root.transform;
            t.SetParent(parent, false);
            t.localPosition = V3(d.P);
            t.localRotation = Q(d.R);
            st.Proxies[i] = t;

            if (string.IsNullOrEmpty(d.GameBone)) continue;
            var gb = findBone(d.GameBone);
            if (gb == null) continue;
            st.Game[i] = gb;
            st.Offsets[i] = Q(d.Offset);
            mapped++;
            // If several entries name the same special bone, the last one wins.
            if (d.GameBone == "root.x") st.Hips = i;
            else if (d.GameBone == "hand.l") st.HandL = i;
            else if (d.GameBone == "hand.r") st.HandR = i;
            else if (d.GameBone == "arm_stretch.l") st.UpperL = i;
            else if (d.GameBone == "arm_stretch.r") st.UpperR = i;
            else if (d.GameBone == "forearm_stretch.l") st.LowerL = i;
            else if (d.GameBone == "forearm_stretch.r") st.LowerR = i;
        }

        st.GameHead = findBone("head.x");
        // Chest = upper spine, falling back to spine_02.x.
        st.GameChest = findBone("spine_03.x") ?? findBone("spine_02.x");
        st.GameThighL = findBone("thigh_stretch.l");
        st.GameThighR = findBone("thigh_stretch.r");

        ComputeAnchors(st, data);
        BuildJiggle(st);
        // The driver is registered by pointer so Drive(nint) can reach this state.
        var driver = st.Root.AddComponent<FollowRigDriver>();
        _byDriver[driver.Pointer] = st;
        Plugin.Logger.LogInfo($"{skin}: follow rig built under '{gameRoot.parent?.name}' ({data.Count} bones, {mapped} following game bones{(st.Hips < 0 ? ", NO HIPS" : "")}).");
        // Posed once right away, so the proxies match the game pose before anything renders with
        // them.
        Drive(st);
        return st;
    }

    /// <summary>Collects the jiggle bones that don't follow a game bone and sorts them by
    /// index so parents come first.</summary>
    private static void BuildJiggle(State st)
    {
        // Tips are flat x,y,z triplets, and the k-th bone uses Tips[3k..3k+2]. For example, the
        // second bone needs at least 6 tips. Bones that are out of range, already follow a game
        // bone, or lack their tips are skipped.
        var jb = st.Skin.FollowRig.Jiggle;
        if (jb == null || jb.Count == 0) return;
        var list = new List<(int bone, Vector3 tip, float stiffness, float damping, float gravity)>();
        foreach (var j in jb)
        {
            if (j?.Bones == null) continue;
            for (int k = 0; k < j.Bones.Count; k++)
            {
                int b = j.Bones[k];
                if (b < 0 || b >= st.Proxies.Length || st.Game[b] != null || j.Tips == null || j.Tips.Count < k * 3 + 3) continue;
                list.Add((b, new Vector3(j.Tips[k * 3], j.Tips[k * 3 + 1], j.Tips[k * 3 + 2]), j.Stiffness, j.Damping, j.Gravity));
            }
        }
        if (list.Count == 0) return;
        // Sorting by index puts parents first, because each bone entry's parent comes earlier in
        // the list.
        list.Sort((a, b) => a.bone.CompareTo(b.bone));
        var sim = new JiggleSim();
        var data = st.Skin.FollowRig.Bones;
        // Each entry passes its proxy, its authored local rotation R, the tip and its group's
        // spring settings.
        foreach (var e in list) sim.Add(st.Proxies[e.bone], Q(data[e.bone].R), e.tip, e.stiffness, e.damping, e.gravity);
        st.Jiggle = sim;
        Plugin.Logger.LogInfo($"{st.Skin}: {sim.Count} jiggle bone(s).");
    }

    /// <summary>Rest pose of each top-level bone relative to the hips, taken from the
    /// authored bind data and expressed in the frame of the game's hips.</summary>
    private static void ComputeAnchors(State st, List<FollowBone> data)
    {
        // Without hips, TopLevel stays empty and Drive places no top-level proxies from the game.
        if (st.Hips < 0) return;
        int n = data.Count;
        var absPos = new Vector3[n];
        var absRot = new Quaternion[n];
        var topLevel = new List<int>();
        // Composes the authored local poses into rig-root space. A parent's pose is already known
        // because its index is lower.
        for (int i = 0; i < n; i++)
        {
            var d = data[i];
            var p = V3(d.P);
            var r = Q(d.R);
            if (d.Parent >= 0 && d.Parent < i)
            {
                absPos[i] = absPos[d.Parent] + absRot[d.Parent] * p;
                absRot[i] = absRot[d.Parent] * r;
            }
            else
            {
                absPos[i] = p;
                absRot[i] = r;
                topLevel.Add(i);
            }
        }
        var hipsAbs = absPos[st.Hips];
        // Drive sets the hips proxy to game rotation times offset, so the game hips at bind equal
        // absRot times the inverse offset. inv turns rig-space values into that frame. With an
        // identity offset and identity hips rotation, AnchorPos is just absPos minus the hips
        // position.
        var inv = Quaternion.Inverse(absRot[st.Hips] * Quaternion.Inverse(st.Offsets[st.Hips]));
        st.TopLevel = topLevel.ToArray();
        st.AnchorPos = new Vector3[topLevel.Count];
        st.AnchorRot = new Quaternion[topLevel.Count];
        for (int k = 0; k < topLevel.Count; k++)
        {
            int i = topLevel[k];
            // Drive reverses this as hips position plus hips rotation times AnchorPos.
            st.AnchorPos[k] = inv * (absPos[i] - hipsAbs);
            st.AnchorRot[k] = inv * absRot[i];
        }
    }

    /// <summary>Tears down every rig under this root except the one for <paramref name="keep"/>
    /// (all of them when it is null).</summary>
    private static void DropOtherSkins(Transform gameRoot, CustomSkin keep)
    {
        // Keys are collected first because a Dictionary can't be changed while it is being
        // enumerated.
        var gone = new List<(nint root, string skin)>();
        foreach (var kv in _states)
            if (kv.Key.root == gameRoot.Pointer && (keep == null || !ReferenceEquals(kv.Value.Skin, keep)))
                gone.Add(kv.Key);
        foreach (var k in gone) { Destroy(_states[k]); _states.Remove(k); }
    }

    private static void Cleanup()
    {
        var dead = new List<(nint root, string skin)>();
        foreach (var kv in _states) if (kv.Value.Dead) dead.Add(kv.Key);
        foreach (var k in dead) { Destroy(_states[k]); _states.Remove(k); }
        var deadRoots = new List<nint>();
        foreach (var kv in _chars) if (kv.Value.Dead) deadRoots.Add(kv.Key);
        foreach (var k in deadRoots) _chars.Remove(k);
        // Drop the styled marks once the set grows large.
        if (_styled.Count > 4096) _styled.Clear();
    }

    private static void Destroy(State st)
    {
        // Keys are copied because entries are removed during the loop.
        foreach (var k in new List<nint>(_byDriver.Keys)) if (ReferenceEquals(_byDriver[k], st)) _byDriver.Remove(k);
        // Destroying the root also removes its child proxies and its driver component.
        if (st.Root != null && !st.Root.WasCollected) Object.Destroy(st.Root);
    }

    /// <summary>Drives the rig that belongs to the given driver component.</summary>
    public static void Drive(nint driver)
    {
        if (_byDriver.TryGetValue(driver, out var st)) Drive(st);
    }

    /// <summary>
    /// Order: place the top-level proxies from the game hips, copy the followed rotations and the
    /// hips position, shift for hanging, run arm IK, step the jiggle and update held items. Each
    /// step reads the pose left by the one before.
    /// </summary>
    private static void Drive(State st)
    {
        var p = st.Proxies;

        if (st.Hips >= 0 && st.Game[st.Hips] != null)
        {
            var g = st.Game[st.Hips];
            var o = g.position; var rot = g.rotation;
            // Top-level proxies are placed from the game's hips at their rest offsets.
            for (int k = 0; k < st.TopLevel.Length; k++)
                p[st.TopLevel[k]].SetPositionAndRotation(o + rot * st.AnchorPos[k], rot * st.AnchorRot[k]);
        }
        // Setting world rotations after placement keeps the custom skeleton's own bone lengths.
        // Only the hips take a game position.
        for (int i = 0; i < p.Length; i++)
        {
            var g = st.Game[i];
            if (g == null) continue;
            // Followed bones take the game bone's rotation times the bind offset.
            p[i].rotation = g.rotation * st.Offsets[i];
            if (i == st.Hips)
                // The hips also take the game bone's position.
                p[i].position = g.position;
        }

        // When hanging is off, the weight is 0 and arm IK depends only on the hand's forward
        // distance.
        var hang = Plugin.Cfg.HangingHandAnchor.Value ? HangFromHands(st) : 0f;
        if (Plugin.Cfg.ArmIK.Value)
        {
            ArmIK(st, st.UpperL, st.LowerL, st.HandL, hang);
            ArmIK(st, st.UpperR, st.LowerR, st.HandR, hang);
        }

        if (st.Jiggle != null && Plugin.Cfg.Jiggle.Value) st.Jiggle.Update(Time.deltaTime);

        // Passes the rig's per-bone arrays on, indexed like the bone list.
        HeldItems.Follow(st.Skin.Id, st.Game, p, st.Offsets);
    }

    /// <summary>Pulls a proxy arm toward the game's hand, weighted by the hang amount or by
    /// how far the hand is in front of the chest.</summary>
    private static void ArmIK(State st, int upper, int lower, int hand, float hang)
    {
        // All three arm proxies must have been mapped.
        if (upper < 0 || lower < 0 || hand < 0) return;
        var h = st.Game[hand];
        if (h == null) return;
        // Unless forced, the weight also rises as the hand moves along the normal of the
        // plane through the thighs' axis and the root's up.
        float w = Plugin.Cfg.ArmIKAlways.Value ? 1f : hang;
        // Only runs when there is still weight to add and the chest and both thighs were found.
        if (w < 1f && st.GameChest != null && st.GameThighL != null && st.GameThighR != null)
        {
            var up = st.GameRoot.up;
            var thighs = st.GameThighR.position - st.GameThighL.position;
            var n = Vector3.Cross(thighs, up);
            if (n.sqrMagnitude > 1e-8f)
            {
                // pen is the hand's signed distance from the chest along n.
                float pen = Vector3.Dot(h.position - st.GameChest.position, n.normalized);
                float s = Mathf.InverseLerp(Plugin.Cfg.ArmIKForwardStart.Value, Plugin.Cfg.ArmIKForwardEnd.Value, pen);
                // Smoothstep of s, with the larger of it and the hang kept. For example, s=0.25
                // gives 0.15625 and s=0.5 gives 0.5.
                w = Mathf.Max(w, s * s * (3f - 2f * s));
            }
        }
        // A negligible weight skips solving.
        if (w <= 1e-3f) return;
        SolveTwoBone(st.Proxies[upper], st.Proxies[lower], st.Proxies[hand], h.position, w);
    }

    /// <summary>Aim a two bone chain's hand at target from wherever it is.</summary>
    internal static void SolveTwoBone(Transform upper, Transform lower, Transform hand, Vector3 target, float weight)
    {
        // The hand keeps its world rotation.
        var handRot = hand.rotation;
        // Works in world positions: A is the shoulder, B the elbow and C the hand. l0 and l1 are
        // the current bone lengths, and a zero-length bone aborts.
        var A = upper.position;
        var B = lower.position;
        var C = hand.position;
        float l0 = Vector3.Distance(A, B);
        float l1 = Vector3.Distance(B, C);
        if (l0 < 1e-5f || l1 < 1e-5f) return;

        var toTarget = target - A;
        // Reach is clamped so a triangle with sides l0, l1 and reach exists. Example: l0=0.3,
        // l1=0.25 and a target 0.8 away gives reach 0.5499, so the arm ends nearly straight.
        float reach = Mathf.Clamp(toTarget.magnitude,
            Mathf.Abs(l0 - l1) + 1e-4f, l0 + l1 - 1e-4f);
        // When the target sits on the shoulder, the arm aims along the current shoulder-to-hand
        // direction.
        var dir = toTarget.sqrMagnitude > 1e-10f
            ? toTarget.normalized
            : (hand.position - A).normalized;

        // Bend the elbow in the plane the arm already lies in.
        var perp = (B - A) - Vector3.Dot(B - A, dir) * dir;
        // Fallback bend directions for when the upper arm lies along dir.
        if (perp.sqrMagnitude < 1e-10f) perp = Vector3.Cross(dir, upper.right);
        if (perp.sqrMagnitude < 1e-10f) perp = Vector3.Cross(dir, Vector3.up);
        perp.Normalize();
        // Law of cosines at the shoulder. The example above gives cos ≈ 0.9998.
        float cos = Mathf.Clamp((l0 * l0 + reach * reach - l1 * l1) / (2f * l0 * reach), -1f, 1f);
        // B2 is the new elbow, at distance l0 from A and bent toward perp.
        var B2 = A + dir * (l0 * cos) + perp * (l0 * Mathf.Sqrt(1f - cos * cos));
        var solved = A + dir * reach;

        // Upper: the rotation carrying the elbow onto its new place.
        var before = Quaternion.FromToRotation(B - A, B2 - A);
        // Weight blends from no change (0) to the full rotation (1).
        upper.rotation = Quaternion.Slerp(Quaternion.identity, before, weight) * upper.rotation;

        // Lower: measured afterwards, from where the elbow now is.
        B = lower.position; C = hand.position;
        // The hand goal moves from its current spot toward the solved point by the weight.
        var hp = Vector3.Lerp(C, solved, weight);
        var after = Quaternion.FromToRotation(C - B, hp - B);
        lower.rotation = after * lower.rotation;

        hand.rotation = handRot;
    }

    /// <summary>Shifts the top-level proxies toward the game's hands as both hands rise above
    /// the head, by the blended amount, and returns that amount.</summary>
    private static float HangFromHands(State st)
    {
        // Needs both hand proxies mapped to game hands and a head bone, otherwise it returns 0 and
        // moves nothing.
        if (st.HandL < 0 || st.HandR < 0 || st.GameHead == null) return 0f;
        var handL = st.Game[st.HandL];
        var handR = st.Game[st.HandR];
        if (handL == null || handR == null) return 0f;
        var up = st.GameRoot.up;
        var head = st.GameHead.position;
        // sep is the lower hand's height above the head along the root's up, so both hands must
        // rise.
        float sep = Mathf.Min(
            Vector3.Dot(handL.position - head, up),
            Vector3.Dot(handR.position - head, up));
        // Example: with a blend from 0 to 0.2 and sep 0.1, pull is 0.5, and the smoothstep leaves
        // it at 0.5.
        float pull = Mathf.InverseLerp(Plugin.Cfg.HangingBlendStart.Value, Plugin.Cfg.HangingBlendEnd.Value, sep);
        if (pull <= 0f) return 0f;
        pull = pull * pull * (3f - 2f * pull);

        var p = st.Proxies;
        var handsMid = (handL.position + handR.position) * 0.5f;
        var topMid = (p[st.HandL].position + p[st.HandR].position) * 0.5f;
        // Moves the proxy hands' midpoint toward the game hands' midpoint by pull. Shifting every
        // top-level proxy carries the whole skeleton with it.
        var shift = (handsMid - topMid) * pull;
        for (int k = 0; k < st.TopLevel.Length; k++) p[st.TopLevel[k]].position += shift;
        return pull;
    }

    /// <summary>Strips Unity's instance and clone suffixes from a name.</summary>
    private static string Clean(string n)
        => string.IsNullOrEmpty(n) ? "" : n.Replace(" (Instance)", "").Replace("(Clone)", "").Trim();

    /// <summary>Mesh pointer first, then name+vertexCount.</summary>
    private static (CustomSkin skin, int[] slots) Lookup(UnityEngine.Mesh mesh)
    {
        // The pointer path also needs the skin's FollowSlots to still hold that pointer. Otherwise
        // it falls back to the cleaned name plus vertex count.
        if (mesh == null) return (null, null);
        if (_followMeshes.TryGetValue(mesh.Pointer, out var s)
            && s.FollowSlots.TryGetValue(mesh.Pointer, out var m))
            return (s, m);
        return _followByName.TryGetValue(Clean(mesh.name) + "|" + mesh.vertexCount, out var v) ? v : (null, null);
    }

    private static void Report(SkinnedMeshRenderer r, UnityEngine.Mesh mesh, CharRig cr, bool follow)
    {
        // Logs once per renderer pointer.
        if (!_reported.Add(r.Pointer)) return;
        var bones = r.bones;
        var bone0 = bones != null && bones.Length > 0 && bones[0] != null ? bones[0].name : "<none>";
        var p1 = r.transform.parent != null ? r.transform.parent.name : "<none>";
        var p2 = r.transform.parent != null && r.transform.parent.parent != null ? r.transform.parent.parent.name : "<none>";
        Plugin.Logger.LogInfo($"[diag] live renderer '{r.name}' mesh='{mesh.name}' ({mesh.vertexCount}v, bundleObject={_customMeshes.Contains(mesh.Pointer)}) parent='{p1}'/'{p2}' charRoot='{cr.CharRoot.name}' bones={bones?.Length ?? 0} bone0='{bone0}' followRig={follow}");
    }

    /// <summary>
    /// Arrays that are null or too short give zero or identity. Q reads the four values in x, y, z,
    /// w order.
    /// </summary>
    private static Vector3 V3(float[] a) => a is { Length: >= 3 } ? new Vector3(a[0], a[1], a[2]) : Vector3.zero;
    private static Quaternion Q(float[] a) => a is { Length: >= 4 } ? new Quaternion(a[0], a[1], a[2], a[3]) : Quaternion.identity;
}

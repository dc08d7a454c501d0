/*
 * Simulates a point at the tip of each registered bone with Verlet steps, then turns the bone so
 * it points at that point. Add stores each bone's rest rotation and tip, and maps stiffness,
 * damping and gravity to per-step amounts. Update accumulates frame time into fixed steps. Reset
 * makes every bone snap back to rest on the next tick.
 */
using System.Collections.Generic;
using HandsOverSkins.API;
using UnityEngine;

namespace HandsOverSkins.Core;

/// <summary>
/// Verlet jiggle for a skin's bones, stepped at a fixed 60 Hz (at most four steps
/// a frame). Each bone is turned from its rest orientation so its tip points at the
/// simulated point, which is kept at the tip's length.
/// </summary>
internal sealed class JiggleSim
{
    const float Step = 1f / 60f;
    const int MaxSteps = 4;

    sealed class Bone
    {
        public Transform T;
        public Quaternion RestLocal;
        public Vector3 Tip;
        public float S, D, G;
        public Vector3 Cur, Prev, LastPos;
        public bool Init;
    }

    readonly List<Bone> _bones = new();
    float _acc;

    public int Count => _bones.Count;

    public void Add(Transform t, Quaternion restLocal, Vector3 tipLocal, float stiffness, float damping, float gravity)
    {
        // A bone without a tip offset has nothing to swing.
        if (t == null || tipLocal.sqrMagnitude < 1e-12f) return;
        _bones.Add(new Bone
        {
            T = t, RestLocal = restLocal, Tip = tipLocal,
            S = Mathf.Lerp(0.01f, 0.5f, Mathf.Clamp01(stiffness)),
            D = Mathf.Lerp(0.02f, 0.6f, Mathf.Clamp01(damping)),
            G = Mathf.Clamp01(gravity) * 9.81f * Step * Step,
        });
    }

    public void Reset()
    {
        foreach (var b in _bones) b.Init = false;
        _acc = 0f;
    }

    public void Update(float dt)
    {
        if (_bones.Count == 0) return;
        // With dt clamped to 0.1, a frame holds at most six steps. The loop runs four of them.
        _acc += Mathf.Clamp(dt, 0f, 0.1f);
        int n = 0;
        while (_acc >= Step && n < MaxSteps)
        {
            Tick(true);
            _acc -= Step;
            n++;
        }
        // After hitting the cap, the remainder is dropped so slow frames do not pile up. For dt
        // 0.1, four steps use about 0.067 and about 0.033 is discarded.
        if (n == MaxSteps) _acc = 0f;
        // Frames without a full step still re-project the point at the current length, so the bone
        // follows its parent.
        if (n == 0) Tick(false);
    }

    void Tick(bool integrate)
    {
        foreach (var b in _bones)
        {
            var t = b.T;
            if (t == null) continue;
            var parent = t.parent;
            // Rest orientation under the parent's current rotation.
            var basis = (parent != null ? parent.rotation : Quaternion.identity) * b.RestLocal;
            var p = t.position;
            var off = basis * Vector3.Scale(b.Tip, t.lossyScale);
            float len = off.magnitude;
            if (len < 1e-6f) continue;

            var tip = p + off;
            // First tick and any teleport: rest, no swing
            if (!b.Init || (p - b.LastPos).sqrMagnitude > 0.25f)
                b.Cur = b.Prev = tip;
            b.Init = true;
            b.LastPos = p;

            if (integrate)
            {
                // Damping 0 to 1 removes 2% to 60% of the implied velocity each step.
                var v = (b.Cur - b.Prev) * (1f - b.D);
                var tc = b.Cur + v + (tip - b.Cur) * b.S + Vector3.down * b.G;
                // Keep the point at the tip's length from the bone.
                var d0 = tc - p;
                tc = d0.sqrMagnitude > 1e-12f ? p + d0.normalized * len : tip;
                b.Prev = b.Cur;
                b.Cur = tc;
            }
            else
            {
                var d = b.Cur - p;
                b.Cur = d.sqrMagnitude > 1e-12f ? p + d.normalized * len : tip;
            }

            // The bone is rotated from its rest direction toward the simulated point.
            t.rotation = Quaternion.FromToRotation(off, b.Cur - p) * basis;
        }
    }
}

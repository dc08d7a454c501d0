/*
 * Keeps a per-frame follow-rig update running on a game object, and copies the game's render
 * settings onto skin meshes. FollowRigDriver hands its own native pointer to FollowRigs.Drive in
 * LateUpdate. SkinRendering.Match takes the layer and rendering layer mask from a character's
 * first non-null default renderer and applies them to every renderer in the current skin.
 */
using System;
using HandsOverSkins.API;
using Jaws.Characters;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HandsOverSkins.Core;

/// <summary>
/// Drives the follow rigs of the object it is attached to in LateUpdate.
/// </summary>
public partial class FollowRigDriver : MonoBehaviour
{
    /// <summary>
    /// LateUpdate runs after Update and animation, so the driven rigs act on the pose for this
    /// frame.
    /// </summary>
    private void LateUpdate() => FollowRigs.Drive(Pointer);
}

/// <summary>
/// Matches a skin's meshes to the layer and rendering layer mask of the
/// entity's first default renderer, and keeps them updating off-screen.
/// </summary>
internal static class SkinRendering
{
    public static void Match(CharacterSkinLogic logic)
    {
        var defaults = logic._defaultRenderers;
        SkinnedMeshRenderer src = null;
        if (defaults != null)
            for (int i = 0; i < defaults.Count && src == null; i++) src = defaults[i];
        if (src == null) return;

        int layer = src.gameObject.layer;
        uint mask = src.renderingLayerMask; // uint over IL2CPP, not an enum typedef

        var skin = logic.CurrentSkin;
        if (skin == null) return;
        foreach (var kv in skin)
        {
            var rends = kv.Value;
            if (rends == null) continue;
            for (int r = 0; r < rends.Count; r++)
            {
                var sr = rends[r];
                if (sr == null) continue;
                sr.gameObject.layer = layer;
                sr.renderingLayerMask = mask;
                // Skin renderers always recompute their bounds, even when off-screen.
                sr.updateWhenOffscreen = true;
            }
        }
    }
}

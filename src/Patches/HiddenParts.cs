using HandsOverSkins.API;
using HandsOverSkins.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Jaws.Characters;
using UnityEngine;

namespace HandsOverSkins.Patches;

internal static class HiddenParts
{
    /// <summary>
    /// Keyed by the native pointer of the skin logic: the skin applied and the renderers hidden for
    /// it.
    /// </summary>
    private static readonly Dictionary<nint, (ESkinType skin, List<SkinnedMeshRenderer> renderers)> _state = new();
    /// <summary>
    /// Keyed by renderer pointer; holds the real materials while a renderer is hidden.
    /// </summary>
    private static readonly Dictionary<nint, Material[]> _savedMaterials = new();
    private static readonly Il2CppReferenceArray<Material> NoMaterials = new(0);

    // Парты, которые мы умеем заменять: любая из них выключает
    // дефолт. (При добавлении новой заменяемой части — подумать, испортит ли
    // замена на пустоту что-то ФП.)
    private static readonly HashSet<ESkinBodyPart> Replaceable = new()
    {
        ESkinBodyPart.Hair,
        ESkinBodyPart.Head,
        ESkinBodyPart.Shirt,
        ESkinBodyPart.ArmL,
        ESkinBodyPart.ArmR,
    };

    // Скрываем само множество материалов (не только 1-й слот): у многих частей
    // их несколько, и если оставить кроме первого —
    // дефолт проступает снова.
    private static void Hide(SkinnedMeshRenderer r)
    {
        // First save wins: a repeat Hide would otherwise store the empty set and lose the real
        // materials.
        if (!_savedMaterials.ContainsKey(r.Pointer))
            _savedMaterials[r.Pointer] = r.sharedMaterials.ToArray();
        r.sharedMaterials = NoMaterials;
    }

    private static void Show(SkinnedMeshRenderer r)
    {
        // Does nothing for a renderer that was never hidden.
        if (_savedMaterials.Remove(r.Pointer, out var m))
            r.sharedMaterials = m;
    }

    // Примитивы для других модов: скрыть/вернуть один SkinnedMeshRenderer
    // (свои ключи в _savedMaterials, как у Apply).
    // Меш без материалов просто пропускается.
    internal static void HideRenderer(SkinnedMeshRenderer r)
    {
        // Otherwise an empty set would be saved as original and IsHidden would report true.
        if (r != null && r.sharedMaterials.Length > 0)
            Hide(r);
    }

    internal static void ShowRenderer(SkinnedMeshRenderer r)
    {
        if (r != null)
            Show(r);
    }

    // Настоящие материалы меша, даже если он сейчас спрятан.
    internal static Material[] Original(SkinnedMeshRenderer r)
    {
        if (r == null) return Array.Empty<Material>();
        // Not hidden: a copy of the current materials.
        return _savedMaterials.TryGetValue(r.Pointer, out var m) ? m : r.sharedMaterials.ToArray();
    }

    internal static bool IsHidden(SkinnedMeshRenderer r) => r != null && _savedMaterials.ContainsKey(r.Pointer);

    public static void Apply(CharacterSkinLogic logic, ESkinType skinType)
    {
        if (logic == null) return;
        // Not a mod skin: only the tracking entry is dropped here; Show is never called.
        if (!SkinAPI.TryGetSkin(skinType, out var custom))
        {
            _state.Remove(logic.Pointer);
            return;
        }

        // 1) Скрытые части скина плюс заменяемые части, для которых у скина
        //    есть хотя бы один свой меш.
        var parts = new HashSet<ESkinBodyPart>(custom.HiddenParts);
        // Example: BodyParts {ArmL: [m1], Head: []} adds only ArmL; an empty list doesn't count.
        foreach (var kv in custom.BodyParts)
            if (kv.Value != null && kv.Value.Count > 0 && Replaceable.Contains(kv.Key))
                parts.Add(kv.Key);
        // Вместе с головой скрываются и волосы.
        if (parts.Contains(ESkinBodyPart.Head)) parts.Add(ESkinBodyPart.Hair);

        // Nothing to hide: any earlier entry for this logic is dropped.
        if (parts.Count == 0)
        {
            _state.Remove(logic.Pointer);
            return;
        }

        // Used to skip duplicates in the by-name pass, then stored for Reapply, Restore and
        // Forget.
        var hidden = new List<SkinnedMeshRenderer>();

        // 2) Меши дефолтного скина из логики скина (_defaultSkin).
        if (logic._defaultSkin != null)
        {
            foreach (var part in parts)
            {
                if (!logic._defaultSkin.TryGetValue(part, out var defaultList) || defaultList == null)
                    continue;
                for (var i = 0; i < defaultList.Count; i++)
                {
                    var r = defaultList[i];
                    if (r == null) continue;
                    Hide(r);
                    hidden.Add(r);
                }
            }
        }

        // 3) Остальные дефолтные меши под корнем — по имени.
        //    Меши мод-скинов пропускаем.
        try
        {
            // A failure here is only logged; meshes hidden in step 2 are still recorded.
            var root = Stumps.MeshRoot(logic._root);
            if (root != null)
            {
                var customMeshes = CustomMeshes();
                // true includes inactive children.
                foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r == null || hidden.Contains(r)) continue;
                    var mesh = r.sharedMesh;
                    // Meshes used by any mod skin are skipped, whatever their name.
                    if (mesh != null && customMeshes.Contains(mesh.Pointer)) continue;
                    var p = PartByName(r.name);
                    if (p == null || !parts.Contains(p.Value)) continue;
                    Hide(r);
                    hidden.Add(r);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Hidden parts (by name): {ex.Message}");
        }

        // Replaces any earlier entry for this logic.
        _state[logic.Pointer] = (skinType, hidden);
    }

    // Меши всех мод-скинов: их по имени не скрываем.
    private static HashSet<nint> CustomMeshes()
    {
        // Rebuilt on every Apply from all registered skins.
        var result = new HashSet<nint>();
        foreach (var s in SkinAPI.Skins)
            foreach (var list in s.BodyParts.Values)
                foreach (var r in list)
                    if (r != null && r.sharedMesh != null) result.Add(r.sharedMesh.Pointer);
        return result;
    }

    // Часть тела по суффиксу имени меша. Имена с "_cutted" в конце
    // и "rope_" в начале не наши.
    private static ESkinBodyPart? PartByName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Case-insensitive: "Body_Hand_L" gives ArmL.
        var n = name.ToLowerInvariant();
        // Checked first, so "rope_x_hair" gives null.
        if (n.EndsWith("_cutted") || n.StartsWith("rope_")) return null;
        if (n.EndsWith("_outfit")) return ESkinBodyPart.Shirt;
        if (n.EndsWith("_hair")) return ESkinBodyPart.Hair;
        if (n.EndsWith("_head")) return ESkinBodyPart.Head;
        if (n.EndsWith("_hand_l") || n.EndsWith("_arm_l")) return ESkinBodyPart.ArmL;
        if (n.EndsWith("_hand_r") || n.EndsWith("_arm_r")) return ESkinBodyPart.ArmR;
        return null;
    }

    // Снова прячем скрытые нами меши, которым вернули материалы.
    // Сохранённые настоящие материалы при этом не перезаписываются.
    public static void Reapply(CharacterSkinLogic logic)
    {
        if (logic == null || !_state.TryGetValue(logic.Pointer, out var entry)) return;
        foreach (var r in entry.renderers)
        {
            if (r == null || r.WasCollected) continue;                 // уже уничтожен движком
            // Only renderers that got materials back; Hide keeps the first saved set.
            if (r.sharedMaterials.Length > 0) Hide(r);
        }
    }

    /// <summary>
    /// Same as Reapply, for every tracked logic.
    /// </summary>
    public static void ReapplyAll()
    {
        foreach (var kv in _state)
        {
            foreach (var r in kv.Value.renderers)
            {
                if (r == null || r.WasCollected) continue;
                if (r.sharedMaterials.Length > 0) Hide(r);
            }
        }
    }

    // Возвращаем видимость тем конкретным мешам, которые мы сами скрыли.
    public static void Restore(CharacterSkinLogic logic)
    {
        if (logic == null || !_state.TryGetValue(logic.Pointer, out var entry)) return;
        foreach (var r in entry.renderers)
            if (r != null)
                Show(r);
        _state.Remove(logic.Pointer);
    }

    // Снимаем записи мешей ``logic``, не возвращая материалы в Unity.
    public static void Forget(CharacterSkinLogic logic)
    {
        // The saved materials are discarded; afterwards Original returns whatever the renderer
        // currently has.
        if (logic == null || !_state.TryGetValue(logic.Pointer, out var entry)) return;
        foreach (var r in entry.renderers)
            if (r != null)
                _savedMaterials.Remove(r.Pointer);
        _state.Remove(logic.Pointer);
    }
}

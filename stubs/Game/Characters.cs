// Stand-in for the game's character list and its in-match characters: the provider of skin
// configs, the skin logic over one model, the visual controller with its alive and dead bodies,
// and the networked character manager.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Jaws.Characters;
using Jaws.General;
using Jaws.Gameplay.Character.Visual;
using Jaws.Providers;
using Jaws.Utilities.Materials;
using UnityEngine;
using Il2List = Il2CppSystem.Collections.Generic.List<UnityEngine.SkinnedMeshRenderer>;
using Object = UnityEngine.Object;

namespace Jaws.Providers
{
    public class CharactersProvider : Il2CppObjectBase
    {
        public Il2CppSystem.Collections.Generic.Dictionary<ECharacterType, Il2CppSystem.Collections.Generic.List<CharacterSkinConfig>> _skins = new();
        public Il2CppSystem.Collections.Generic.Dictionary<ECharacterType, CharacterConfig> _characters = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CharactersProvider()
        {
            GameContent.Load();
            foreach (var c in GameContent.Characters)
            {
                _characters.Add(c, GameContent.CharacterConfig(c));
                var list = new Il2CppSystem.Collections.Generic.List<CharacterSkinConfig>();
                foreach (var (skin, order, level) in GameContent.Skins) list.Add(GameContent.SkinConfig(c, skin, order, level));
                _skins.Add(c, list);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<CharacterSkinConfig> GetSkins(ECharacterType character)
            => _skins.TryGetValue(character, out var list) ? list : new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGetSkin(ECharacterType character, ESkinType skin, out CharacterSkinConfig config)
        {
            config = null!;
            if (!_skins.TryGetValue(character, out var list)) return false;
            config = list.FirstOrDefault(c => c != null && c.skinType == skin)!;
            return config != null;
        }

        public bool TryGetCharacter(ECharacterType character, out CharacterConfig config)
            => _characters.TryGetValue(character, out config!);
    }
}

namespace Jaws.Characters
{
    public class CharacterSkinLogic : Il2CppObjectBase
    {
        public CharactersProvider _provider;
        public ECharacterType _characterType;
        public Transform _root;
        public Il2CppSystem.Collections.Generic.Dictionary<string, Transform> _rigBones = new();
        public Il2List _defaultRenderers = new();
        public Il2CppSystem.Collections.Generic.Dictionary<ESkinBodyPart, Il2List> _defaultSkin = new();
        private readonly List<GameObject> _copies = new();
        private SkinnedMeshRenderer? _cutLeft, _cutRight;

        public CharacterSkinLogic(CharactersProvider provider, ECharacterType character, Transform model)
        {
            _provider = provider;
            _characterType = character;
            _root = model;
            var rig = model.Find("root")!;
            foreach (var t in rig.GetComponentsInChildren<Transform>(true))
                if (!_rigBones.ContainsKey(t.name)) _rigBones.Add(t.name, t);
            foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var n = smr.name;
                if (n.EndsWith("_hand_L_cutted")) { _cutLeft = smr; continue; }
                if (n.EndsWith("_hand_R_cutted")) { _cutRight = smr; continue; }
                _defaultRenderers.Add(smr);
                var part = n.EndsWith("_hair") ? ESkinBodyPart.Hair
                    : n.EndsWith("_head") ? ESkinBodyPart.Head
                    : n.EndsWith("_outfit") ? ESkinBodyPart.Shirt
                    : n.EndsWith("_hand_l") ? ESkinBodyPart.ArmL : ESkinBodyPart.ArmR;
                _defaultSkin.Add(part, new Il2List { smr });
            }
            CurrentSkin = _defaultSkin;
        }

        public Il2CppSystem.Collections.Generic.Dictionary<ESkinBodyPart, Il2List> CurrentSkin { get; private set; }

        public ESkinType CurrentSkinType { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TrySetSkin(ESkinType targetSkin)
        {
            if (!_provider.TryGetSkin(_characterType, targetSkin, out var config)) return false;
            DropCopies();
            CurrentSkinType = targetSkin;
            if (targetSkin == ESkinType.Default)
            {
                CurrentSkin = _defaultSkin;
                return true;
            }
            CurrentSkin = new();
            foreach (var kv in config.bodyParts)
            {
                var list = new Il2List();
                foreach (var r in kv.Value)
                {
                    if (r == null) continue;
                    var copy = Object.Instantiate(r, _root);
                    // The skin's bones are the game rig's bones of the same name.
                    copy.bones = copy.bones.Select(b => b != null && _rigBones.TryGetValue(b.name, out var g) ? g : b).ToArray();
                    if (copy.rootBone != null && _rigBones.TryGetValue(copy.rootBone.name, out var root)) copy.rootBone = root;
                    _copies.Add(copy.gameObject);
                    list.Add(copy);
                }
                CurrentSkin.Add(kv.Key, list);
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowHead(bool state) => Enable(p => p is ESkinBodyPart.Head or ESkinBodyPart.Hair, state);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowFullBody(bool state) => Enable(p => p is not (ESkinBodyPart.Head or ESkinBodyPart.Hair), state);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CutHand(bool right)
        {
            Enable(p => p == (right ? ESkinBodyPart.ArmR : ESkinBodyPart.ArmL), false);
            var cut = right ? _cutRight : _cutLeft;
            if (cut != null) cut.enabled = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestoreHands()
        {
            Enable(p => p is ESkinBodyPart.ArmL or ESkinBodyPart.ArmR, true);
            if (_cutLeft != null) _cutLeft.enabled = false;
            if (_cutRight != null) _cutRight.enabled = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose() => DropCopies();

        private void DropCopies()
        {
            foreach (var go in _copies) Object.Destroy(go);
            _copies.Clear();
        }

        private void Enable(Func<ESkinBodyPart, bool> parts, bool state)
        {
            foreach (var skin in new[] { _defaultSkin, CurrentSkin })
                foreach (var kv in skin)
                    if (parts(kv.Key))
                        foreach (var r in kv.Value) if (r != null) r.enabled = state;
        }
    }
}

namespace Jaws.Gameplay.Character.Visual
{
    public class CharacterVisualController : MonoBehaviour
    {
        public GameObject aliveObject;
        public GameObject deadObject;
        public CharacterSkinLogic _aliveSkinLogic;
        public CharacterSkinLogic _deathSkinLogic;
        internal CharacterConfig _config;
        internal Func<ESkinType> _skin = () => ESkinType.Default;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            var skin = _skin();
            _aliveSkinLogic.TrySetSkin(skin);
            _deathSkinLogic.TrySetSkin(skin);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReplaceMaterials(EMaterialContentType contentType)
        {
            var table = _config.ghostMaterials;
            if (contentType == EMaterialContentType.Default)
            {
                // Back from ghost: every ghost material becomes its alive one again.
                var back = new Dictionary<Material, Material>();
                foreach (var kv in table)
                    foreach (var p in kv.Value) if (p?.from != null && p.to != null) back[p.to] = p.from;
                Swap(aliveObject.GetComponentsInChildren<SkinnedMeshRenderer>(true), back);
                return;
            }
            if (!table.TryGetValue(contentType, out var pairs)) return;
            var renderers = contentType == EMaterialContentType.Hands
                ? HandRenderers(_aliveSkinLogic)
                : aliveObject.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            Swap(renderers, Forward(pairs));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateDeadBody()
        {
            deadObject.SetActive(true);
            aliveObject.SetActive(false);
            if (!_config.deathMaterials.TryGetValue(EMaterialContentType.Body, out var pairs)) return;
            Swap(deadObject.GetComponentsInChildren<SkinnedMeshRenderer>(true), Forward(pairs));
        }

        private static Dictionary<Material, Material> Forward(IEnumerable<MaterialPair> pairs)
        {
            var map = new Dictionary<Material, Material>();
            foreach (var p in pairs) if (p?.from != null && p.to != null) map.TryAdd(p.from, p.to);
            return map;
        }

        private static SkinnedMeshRenderer[] HandRenderers(CharacterSkinLogic logic)
        {
            var hands = new List<SkinnedMeshRenderer>();
            foreach (var skin in new[] { logic._defaultSkin, logic.CurrentSkin })
                foreach (var part in new[] { ESkinBodyPart.ArmL, ESkinBodyPart.ArmR })
                    if (skin.TryGetValue(part, out var list)) hands.AddRange(list.Where(r => r != null));
            return hands.Distinct().ToArray();
        }

        private static void Swap(IEnumerable<SkinnedMeshRenderer> renderers, Dictionary<Material, Material> map)
        {
            foreach (var r in renderers)
                r.sharedMaterials = r.sharedMaterials.Select(m => m != null && map.TryGetValue(m, out var to) ? to : m).ToArray();
        }
    }
}

namespace Jaws.Gameplay.Character
{
    public class CharacterManager : MonoBehaviour
    {
        public ECharacterType characterType;
        public ulong ClientId;
        public bool IsLocalOwner;
        public CharacterVisualController characterVisualController;
        private bool _isDead;

        /// <summary>The networked dead flag; a change calls the game's callback.</summary>
        public bool IsDead
        {
            get => _isDead;
            set
            {
                if (value == _isDead) return;
                var previous = _isDead;
                _isDead = value;
                ClientHandleIsDeadChanged(previous, value);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClientHandleIsDeadChanged(bool previousValue, bool newValue)
        {
            if (newValue) characterVisualController.ActivateDeadBody();
        }

        /// <summary>Spawns a player's character in the match, as the game's spawner does.</summary>
        public static CharacterManager Spawn(CharactersProvider provider, PlayerDataService playerData,
            ECharacterType character, ulong clientId, bool isLocal, ESkinType chosenSkin, Vector3 at)
        {
            var go = new GameObject($"Player{clientId}_{character}");
            go.transform.position = at;
            var manager = go.AddComponent<CharacterManager>();
            manager.characterType = character;
            manager.ClientId = clientId;
            manager.IsLocalOwner = isLocal;

            var visual = go.AddComponent<CharacterVisualController>();
            visual.aliveObject = GameContent.BuildModel(character, character + "_Alive");
            visual.deadObject = GameContent.BuildModel(character, character + "_Dead");
            visual.aliveObject.transform.SetParent(go.transform, false);
            visual.deadObject.transform.SetParent(go.transform, false);
            visual.deadObject.SetActive(false);
            visual._aliveSkinLogic = new CharacterSkinLogic(provider, character, visual.aliveObject.transform);
            visual._deathSkinLogic = new CharacterSkinLogic(provider, character, visual.deadObject.transform);
            provider.TryGetCharacter(character, out visual._config);
            // The local player wears what the player data holds; the others what they chose.
            visual._skin = isLocal ? () => playerData.SkinType : () => chosenSkin;
            manager.characterVisualController = visual;
            visual.Initialize();
            return manager;
        }
    }
}

// Stand-in for the game's own enums, data objects and its serializable dictionary.
using Il2CppInterop.Runtime.InteropTypes;
using Jaws.Utilities.Materials;
using Project.Tools.DictionaryHelp;
using UnityEngine;
using UnityEngine.Localization;

namespace Project.Tools.DictionaryHelp
{
    public class SerializableDictionary<TKey, TValue> : Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue> where TKey : notnull
    {
    }
}

namespace Jaws.Utilities.Materials
{
    public enum EMaterialContentType { Default, Body, Hands }

    /// <summary>One material swap: the alive material and its ghost or dead replacement.</summary>
    public class MaterialPair : Il2CppObjectBase
    {
        public Material from;
        public Material to;
    }
}

namespace Jaws.Characters
{
    public enum ECharacterType { None, Ben, Garp, Gloria, Lisa, Livia, Lucas }

    public enum ESkinType { None = 0, Default = 1, Gold = 2, Night = 3 }

    public enum ESkinBodyPart { Hair, Head, Shirt, ArmL, ArmR, Arms }

    public class CharacterSkinConfig : ScriptableObject
    {
        public ECharacterType characterType;
        public ESkinType skinType;
        public int order;
        public int requiredLevel;
        public LocalizedString description;
        public Sprite wardrobeCardSprite;
        public SerializableDictionary<ESkinBodyPart, Il2CppSystem.Collections.Generic.List<SkinnedMeshRenderer>> bodyParts = new();
    }

    public class CharacterConfig : ScriptableObject
    {
        public ECharacterType characterType;
        public Sprite wardrobeCardSprite;
        public SerializableDictionary<EMaterialContentType, Il2CppSystem.Collections.Generic.List<MaterialPair>> ghostMaterials = new();
        public SerializableDictionary<EMaterialContentType, Il2CppSystem.Collections.Generic.List<MaterialPair>> deathMaterials = new();
    }
}

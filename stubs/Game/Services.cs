// Stand-in for the game's player data, wardrobe, chat and gameplay UI: the services and views
// the player's actions go through.
using System.Runtime.CompilerServices;
using Jaws.Characters;
using Jaws.General;
using Jaws.Gameplay.Character;
using Jaws.MainMenu.UI.Wardrobe;
using Jaws.Providers;
using Jaws.Wardrobe;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jaws.General
{
    public class PlayerDataService
    {
        private readonly Dictionary<ECharacterType, ESkinType> _skins = new();

        public int Level { get; set; } = 1;

        public ECharacterType Character { get; set; } = ECharacterType.Ben;

        /// <summary>The skin selected for the chosen character.</summary>
        public ESkinType SkinType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _skins.TryGetValue(Character, out var skin) ? skin : ESkinType.Default;
            set => _skins[Character] = value;
        }
    }
}

namespace Jaws.Wardrobe
{
    public class WardrobeService(PlayerDataService playerData)
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsUnlocked(CharacterSkinConfig skin) => skin != null && skin.requiredLevel <= playerData.Level;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TrySelectSkin(CharacterSkinConfig skin)
        {
            if (!IsUnlocked(skin)) return false;
            playerData.Character = skin.characterType;
            playerData.SkinType = skin.skinType;
            return true;
        }
    }
}

namespace Jaws.MainMenu.UI.Wardrobe
{
    public class WardrobeCardView : MonoBehaviour
    {
        public CharacterSkinConfig Config;
        public Image portrait;
        public bool IsLocked;
        internal WardrobeView _view;

        /// <summary>The player clicks the card.</summary>
        public void Click() => _view.HandleCardClicked(this);

        /// <summary>The card asks the wardrobe to show its description (hover or focus).</summary>
        public void RequestDescription() => _view.RequestDescription(Config.description);
    }

    public class WardrobeCharactersView : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.Dictionary<WardrobeCardView, CharacterSkinConfig> _skinCards = new();
        public Transform _strip;
        internal CharactersProvider _provider;
        internal WardrobeService _wardrobe;
        internal WardrobeView _view;
        internal ECharacterType _character;

        public void Show(ECharacterType character)
        {
            _character = character;
            ClearSkinCards();
            BuildSkinCards();
        }

        /// <summary>The cards in their on-screen order.</summary>
        public IEnumerable<WardrobeCardView> Cards
            => Enumerable.Range(0, _strip.childCount).Select(i => _strip.GetChild(i).GetComponent<WardrobeCardView>()).Where(c => c != null)!;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildSkinCards()
        {
            foreach (var config in _provider.GetSkins(_character))
            {
                var go = new GameObject("Card_" + config.name);
                go.transform.SetParent(_strip, false);
                var card = go.AddComponent<WardrobeCardView>();
                card.Config = config;
                card._view = _view;
                card.portrait = go.AddComponent<Image>();
                card.portrait.sprite = config.wardrobeCardSprite;
                card.IsLocked = !_wardrobe.IsUnlocked(config);
                _skinCards.Add(card, config);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearSkinCards()
        {
            foreach (var kv in _skinCards) Object.Destroy(kv.Key.gameObject);
            _skinCards.Clear();
        }
    }

    public class WardrobeView : MonoBehaviour
    {
        public TMP_Text descriptionText;
        public WardrobeCharactersView charactersView;
        private PlayerDataService _playerData;
        private WardrobeService _wardrobe;

        /// <summary>Builds the wardrobe screen, as the game's main menu does.</summary>
        public static WardrobeView Create(CharactersProvider provider, PlayerDataService playerData, WardrobeService wardrobe)
        {
            var go = new GameObject("Wardrobe");
            var view = go.AddComponent<WardrobeView>();
            view._playerData = playerData;
            view._wardrobe = wardrobe;
            var text = new GameObject("Description");
            text.transform.SetParent(go.transform, false);
            view.descriptionText = text.AddComponent<TextMeshProUGUI>();
            var chars = new GameObject("Characters");
            chars.transform.SetParent(go.transform, false);
            view.charactersView = chars.AddComponent<WardrobeCharactersView>();
            view.charactersView._provider = provider;
            view.charactersView._wardrobe = wardrobe;
            view.charactersView._view = view;
            var strip = new GameObject("SkinStrip");
            strip.transform.SetParent(chars.transform, false);
            view.charactersView._strip = strip.transform;
            go.SetActive(false);
            return view;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open()
        {
            gameObject.SetActive(true);
            charactersView.Show(_playerData.Character);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close() => gameObject.SetActive(false);

        internal void RequestDescription(LocalizedString description) => HandleDescriptionRequested(description);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleDescriptionRequested(LocalizedString description)
            => descriptionText.text = description.GetLocalizedString();

        internal void HandleCardClicked(WardrobeCardView card)
        {
            if (_wardrobe.TrySelectSkin(card.Config)) RequestDescription(card.Config.description);
        }
    }
}

namespace Jaws.Chat
{
    public class ChatContainerView : MonoBehaviour
    {
        public bool IsChatMode;

        /// <summary>The lines the chat shows, oldest first.</summary>
        public readonly List<string> Lines = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddPlayerMessage(string messageText)
        {
            Lines.Add(messageText);
            Console.WriteLine($"[chat] {messageText}");
        }
    }

    public class ChatManager : MonoBehaviour
    {
        /// <summary>The server hands the line to every client's chat, the sender's included.</summary>
        public void SendMessage_Rpc(FixedString512Bytes message, RpcParams rpcParams)
        {
            // rpcParams is ignored and no network message is sent. The line goes straight to the
            // ChatContainerView objects in this process, where a Netcode RPC would run on the
            // receiving peers.
            foreach (var o in Object.FindObjectsByType(Il2CppInterop.Runtime.Il2CppType.Of<ChatContainerView>(), FindObjectsSortMode.None))
                o.Cast<ChatContainerView>().AddPlayerMessage(message.ToString());
        }
    }
}

namespace Jaws.Gameplay.UI
{
    public class GameplayUiPresenter : MonoBehaviour
    {
        /// <summary>Back to the lobby: the match's characters go away.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleToLobbyClicked()
        {
            foreach (var o in Object.FindObjectsByType(Il2CppInterop.Runtime.Il2CppType.Of<CharacterManager>(), FindObjectsSortMode.None))
            {
                var m = o.Cast<CharacterManager>();
                m.characterVisualController._aliveSkinLogic.Dispose();
                m.characterVisualController._deathSkinLogic.Dispose();
                Object.Destroy(m.gameObject);
            }
        }
    }
}

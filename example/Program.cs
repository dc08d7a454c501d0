// The host example: does what BepInEx and the game do around the plugin. It loads the plugin
// through the loader stand-in, makes the game's services, then turns each typed line into one of
// the game's own calls and runs a few frames after it.
using System.Globalization;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Jaws;
using Jaws.Characters;
using Jaws.Chat;
using Jaws.General;
using Jaws.Gameplay.Character;
using Jaws.Gameplay.UI;
using Jaws.MainMenu.UI.Wardrobe;
using Jaws.Providers;
using Jaws.Utilities.Materials;
using Jaws.Wardrobe;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

const string Usage = "commands: level N | character NAME | locale CODE | wardrobe | describe I | star I | select I | close | play | show [CLIENT] | frames N | key NAME | chat open|close | recv TEXT | cut left|right | restore | head on|off | body on|off | ghost body|hands|none | dead on|off | move BONE X Y Z | lobby | quit";

if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <game folder>");
    return 1;
}

Paths.SetGameFolder(Path.GetFullPath(args[0]));
Chainloader.LoadPlugins(typeof(HandsOverSkins.Plugin).Assembly);

// The game at start: its content, services, character list and screens.
GameContent.Load();
var playerData = new PlayerDataService();
var wardrobe = new WardrobeService(playerData);
var provider = new CharactersProvider();
var wardrobeView = WardrobeView.Create(provider, playerData, wardrobe);
var chatObject = new GameObject("Chat");
var chat = chatObject.AddComponent<ChatContainerView>();
chatObject.AddComponent<ChatManager>();
var gameplayUi = new GameObject("GameplayUI").AddComponent<GameplayUiPresenter>();
var players = new Dictionary<ulong, CharacterManager>();
Frames(5);
Console.WriteLine(Usage);

string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    try
    {
        if (!Run(words, line)) Console.WriteLine(Usage);
    }
    catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or KeyNotFoundException)
    {
        Console.WriteLine(Usage);
    }
    Frames(30);
}
return 0;

bool Run(string[] w, string line)
{
    CharacterManager? local = players.GetValueOrDefault(1UL);
    // The in-match calls need a match.
    if (local == null && w[0] is "show" or "cut" or "restore" or "head" or "body" or "ghost" or "dead" or "move") return false;
    switch (w[0])
    {
        case "level": playerData.Level = int.Parse(w[1]); break;
        case "character": playerData.Character = Enum.Parse<ECharacterType>(w[1], true); break;
        case "locale": LocalizationSettings.SelectedLocale = Locale.CreateLocale(w[1]); break;
        case "wardrobe": wardrobeView.Open(); ListCards(); break;
        case "describe":
            Card(w[1]).RequestDescription();
            Console.WriteLine("[description]\n" + wardrobeView.descriptionText.text);
            break;
        case "star":
            var star = Card(w[1]).transform.Find("HOS_Favorite");
            if (star == null) { Console.WriteLine("this card has no star"); break; }
            star.GetComponent<Button>()!.onClick.Invoke();
            ListCards();
            break;
        case "select":
            Card(w[1]).Click();
            Console.WriteLine($"selected skin #{(int)playerData.SkinType} for {playerData.Character}");
            break;
        case "close": wardrobeView.Close(); break;
        case "play":
            if (players.Count > 0) gameplayUi.HandleToLobbyClicked();
            players.Clear();
            var other = GameContent.Characters.First(c => c != playerData.Character);
            players[1] = CharacterManager.Spawn(provider, playerData, playerData.Character, 1, true, ESkinType.Default, Vector3.zero);
            players[2] = CharacterManager.Spawn(provider, playerData, other, 2, false, ESkinType.Default, new Vector3(2f, 0f, 0f));
            Console.WriteLine($"match: client 1 {playerData.Character} (you), client 2 {other}");
            break;
        case "show": Show(players[w.Length > 1 ? ulong.Parse(w[1]) : 1UL]); break;
        case "frames": Frames(int.Parse(w[1])); break;
        case "key": Keyboard.current.Press(Enum.Parse<Key>(w[1], true)); break;
        case "chat": chat.IsChatMode = OnOff(w[1], "open", "close"); break;
        case "recv": chat.AddPlayerMessage(line.Substring(line.IndexOf("recv", StringComparison.Ordinal) + 4).Trim()); break;
        case "cut": local!.characterVisualController._aliveSkinLogic.CutHand(OnOff(w[1], "right", "left")); break;
        case "restore": local!.characterVisualController._aliveSkinLogic.RestoreHands(); break;
        case "head": local!.characterVisualController._aliveSkinLogic.ShowHead(OnOff(w[1], "on", "off")); break;
        case "body": local!.characterVisualController._aliveSkinLogic.ShowFullBody(OnOff(w[1], "on", "off")); break;
        case "ghost":
            local!.characterVisualController.ReplaceMaterials(w[1] switch
            {
                "body" => EMaterialContentType.Body,
                "hands" => EMaterialContentType.Hands,
                "none" => EMaterialContentType.Default,
                _ => throw new FormatException(),
            });
            break;
        case "dead": local!.IsDead = OnOff(w[1], "on", "off"); break;
        case "move":
            var bone = local!.characterVisualController._aliveSkinLogic._rigBones[w[1]];
            bone.position = new Vector3(F(w[2]), F(w[3]), F(w[4]));
            break;
        case "lobby": gameplayUi.HandleToLobbyClicked(); players.Clear(); break;
        default: return false;
    }
    return true;
}

void Frames(int n)
{
    for (int i = 0; i < n; i++) PlayerLoop.RunFrame();
}

WardrobeCardView Card(string index) => wardrobeView.charactersView.Cards.ElementAt(int.Parse(index));

void ListCards()
{
    int i = 0;
    foreach (var card in wardrobeView.charactersView.Cards)
    {
        var star = card.transform.Find("HOS_Favorite")?.GetComponent<Image>();
        var starText = star == null ? "" : star.color.a >= 1f ? "  *starred*" : "  (star)";
        Console.WriteLine($"  [{i++}] #{(int)card.Config.skinType,-11} {card.Config.name}{(card.IsLocked ? "  [locked]" : "")}{starText}");
    }
}

void Show(CharacterManager m)
{
    var v = m.characterVisualController;
    var model = v.aliveObject.activeSelf ? v.aliveObject : v.deadObject;
    Console.WriteLine($"{m.name} ({model.name}, dead={m.IsDead})");
    foreach (var r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
    {
        var mats = string.Join(", ", r.sharedMaterials.Select(x => x == null ? "null" : $"{x.name} [{x.shader?.name}]"));
        var shown = r.enabled && r.gameObject.activeInHierarchy;
        Console.WriteLine($"  {r.name,-34} mesh={r.sharedMesh?.name} {(shown ? "on " : "off")} layer={r.gameObject.layer} mask={r.renderingLayerMask} materials: {(mats.Length == 0 ? "(none)" : mats)}");
    }
    foreach (var rig in model.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("HOS_FollowRig_")))
    {
        Console.WriteLine($"  follow rig {rig.name}:");
        foreach (var bone in rig.GetComponentsInChildren<Transform>(true).Skip(1))
            Console.WriteLine($"    {bone.name,-24} {bone.position}");
    }
    foreach (var held in model.GetComponentsInChildren<Transform>(true).Where(t => t.name == "cards"))
        Console.WriteLine($"  held item {held.name} at {held.position}");
}

static bool OnOff(string word, string yes, string no)
    => word == yes ? true : word == no ? false : throw new FormatException();

static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

// Stand-in for the game (global namespace): the console, localization, the start menus with their
// saved characters and worlds, starting a world with its local player, and the HUD, inventory
// screen and game camera.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat;
        readonly Action<string[]> m_action;

        public ConsoleCommand(string command, string description, Action<string[]> action, bool isCheat = false)
        {
            Command = command; Description = description; m_action = action; IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }

        internal void Run(string[] args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool m_cheat;
    public List<string> m_chatBuffer = new List<string>();

    static Terminal()
    {
        new ConsoleCommand("devcommands", "toggles cheats", a =>
        {
            m_cheat = !m_cheat;
            Console.instance?.Print("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("god", "invulnerability", a =>
        {
            if (!Player.m_localPlayer) return;
            Player.m_localPlayer.m_godMode = !Player.m_localPlayer.m_godMode;
            Console.instance?.Print("God mode: " + Player.m_localPlayer.m_godMode);
        }, true);
        new ConsoleCommand("nocost", "build and attack without cost", a =>
        {
            if (!Player.m_localPlayer) return;
            Player.m_localPlayer.m_noPlacementCost = !Player.m_localPlayer.m_noPlacementCost;
            Console.instance?.Print("No placement cost: " + Player.m_localPlayer.m_noPlacementCost);
        }, true);
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var cmd))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        if (cmd.IsCheat && !m_cheat && !skipAllowedCheck) { AddString("'" + args[0] + "' needs devcommands"); return; }
        cmd.Run(args);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public void Print(string text) => AddString(text);
}

public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public static event Action OnLanguageChange;

    string m_language = "English";
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;

    /// <summary>
    /// Choosing a language here only clears the translations and raises the event, without loading
    /// any words for it, unlike the game, which loads that language's translations.
    /// </summary>
    public void SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        OnLanguageChange?.Invoke();
    }

    void AddWord(string key, string value) => m_translations[key] = value;
    internal void AddWords(Dictionary<string, string> words) { foreach (var kv in words) AddWord(kv.Key, kv.Value); }

    // each $token becomes its word in the selected language
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var w) ? w : "[" + m.Groups[1].Value + "]");
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Legacy }
}

static class Saves
{
    internal static string Dir(string kind)
    {
        var d = Path.Combine(AppContext.BaseDirectory, "saves", kind);
        Directory.CreateDirectory(d);
        return d;
    }

    internal static IEnumerable<Dictionary<string, string>> Read(string kind) =>
        Directory.GetFiles(Dir(kind), "*.json").OrderBy(f => f)
            .Select(f => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f)));
}

public class PlayerProfile
{
    readonly string m_filename;
    string m_playerName = "";
    public bool m_firstSpawn = true;

    /// <summary>
    /// The file source argument is ignored in this stub, and the profile always goes to the
    /// saves/characters folder as JSON, unlike the game, which uses the source to choose where the
    /// profile is stored.
    /// </summary>
    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "player";
    }

    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;

    /// <summary>
    /// In this stub only the name is written and true is always returned, while the game's profile
    /// save holds far more than the name.
    /// </summary>
    public bool Save()
    {
        File.WriteAllText(Path.Combine(Saves.Dir("characters"), m_filename + ".json"),
            JsonSerializer.Serialize(new Dictionary<string, string> { ["name"] = m_playerName }));
        return true;
    }

    internal static List<PlayerProfile> LoadAll() =>
        Saves.Read("characters").Select(d => new PlayerProfile(d["name"], FileHelpers.FileSource.Local) { m_playerName = d["name"] }).ToList();
}

public class World
{
    public string m_name, m_seedName;
    public int m_seed;

    public World(string name, string seedName)
    {
        m_name = name; m_seedName = seedName; m_seed = seedName.GetStableHashCode();
    }

    internal static List<World> LoadAll() => Saves.Read("worlds").Select(d => new World(d["name"], d["seed"])).ToList();
}

// The start screen: main menu, character selection from saved profiles, world selection from saved worlds.
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    GameObject m_mainMenu, m_characterSelectScreen, m_startGamePanel;
    List<PlayerProfile> m_profiles;
    int m_profileIndex;
    List<World> m_worlds;
    World m_world;

    void Awake()
    {
        instance = this;
        m_mainMenu = Panel("MainMenu", true);
        m_characterSelectScreen = Panel("CharacterSelection", false);
        m_startGamePanel = Panel("StartGame", false);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    GameObject Panel(string name, bool active)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.SetActive(active);
        return go;
    }

    public void OnStartGame()
    {
        m_mainMenu.SetActive(false);
        m_profiles = PlayerProfile.LoadAll();
        ShowCharacterSelection();
    }

    void ShowCharacterSelection()
    {
        m_profileIndex = Mathf.Clamp(m_profileIndex, 0, Math.Max(0, m_profiles.Count - 1));
        m_characterSelectScreen.SetActive(true);
    }

    public void OnCharacterStart()
    {
        if (m_profiles == null || m_profiles.Count == 0) return;
        m_characterSelectScreen.SetActive(false);
        m_startGamePanel.SetActive(true);
        m_worlds = World.LoadAll();
    }

    World FindWorld(string name) => m_worlds.FirstOrDefault(w => w.m_name == name);

    public void OnWorldStart()
    {
        if (m_world == null || m_profiles == null || m_profiles.Count == 0) return;
        Game.StartWorld(m_profiles[m_profileIndex], m_world);
        Destroy(gameObject);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    bool m_pieceSelectionVisible;
    void Awake() => instance = this;
    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionVisible;
    public void TogglePieceSelection() => m_pieceSelectionVisible = !m_pieceSelectionVisible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
    /// <summary>
    /// The container and group arguments are ignored in this stub, which only marks the screen
    /// visible, unlike the game, which opens that container beside the player's inventory.
    /// </summary>
    public void Show(Container container, int activeGroup = 1) => m_visible = true;
    public void Hide() => m_visible = false;
}

// Follows the local player from behind and above.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;

    void Update()
    {
        var p = Player.m_localPlayer;
        if (!p) return;
        transform.position = p.transform.position - p.transform.forward * 4f + Vector3.up * 2.5f;
        transform.LookAt(p.GetEyePoint());
    }
}

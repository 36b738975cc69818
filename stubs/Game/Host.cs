// Plain stand-in for the game starting and leaving a world, written for the host (the example
// and the tests): one process is the server and the local player's client at once.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static partial class GameHost
{
    public const long SessionId = 1;

    /// <summary>The object that carries the world's managers.</summary>
    public static GameObject Root { get; private set; }

    /// <summary>
    /// Starts a world: the network, the scene, the zones, the console; then the host's content
    /// (the game's prefabs, items and locations) is added, the plug-ins are told the game's
    /// prefabs and locations are there, the GUI is up and a local player stands in the world.
    /// </summary>
    public static Player Start(string playerName = "Player", System.Action content = null)
    {
        new ZDOMan(SessionId, ZDOMan.instance);
        Root = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(MessageHud),
            typeof(Console), typeof(Chat), typeof(TextInput), typeof(ObjectDB), typeof(EnvMan), typeof(Game),
            typeof(Pathfinding), typeof(EnemyHud), typeof(RandEventSystem));
        // The game camera sits on the main camera, as the game's does.
        new GameObject("Main Camera", typeof(Camera), typeof(GameCamera)) { tag = "MainCamera" }.transform.SetParent(Root.transform, false);
        // The map wakes once the host's content has given it its icons, as the game's map prefab has them.
        var map = new GameObject("_Minimap");
        map.SetActive(false);
        map.transform.SetParent(Root.transform, false);
        map.AddComponent<Minimap>();
        new ZRoutedRpc(true);
        ZNet.World = new World { m_uid = SessionId, m_seed = 1 };
        new WorldGenerator(ZNet.World);
        // A new world begins in the morning.
        ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * 0.3);
        content?.Invoke();
        map.SetActive(true);
        Jotunn.Managers.PrefabManager.VanillaReady();
        Jotunn.Managers.ZoneManager.VanillaLocationsReady();
        Jotunn.Managers.GUIManager.GuiAvailable();
        // The local player's client draws.
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Direct3D11;
        var body = new GameObject("Player", typeof(ZNetView), typeof(Player));
        var player = body.GetComponent<Player>();
        player.SetPlayerID(SessionId, playerName);
        Player.m_localPlayer = player;
        PlayerLoop.Frame();
        return player;
    }

    /// <summary>Leaves the world the way the game does: the world saved, the game shut down, the player and the managers gone.</summary>
    public static void Quit()
    {
        ZNet.instance?.SaveWorld(true);
        Game.instance?.Shutdown();
        if (Player.m_localPlayer != null) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        if (Root != null) Object.Destroy(Root);
        PlayerLoop.Frame();
        Root = null;
    }

    /// <summary>What the screen shows: the text of every active uGUI element on the GUI canvas, in tree order.</summary>
    public static List<string> Screen()
    {
        var lines = new List<string>();
        var root = Jotunn.Managers.GUIManager.CustomGUIFront;
        if (root != null) Collect(root.transform, lines);
        return lines;
    }

    private static void Collect(Transform at, List<string> lines)
    {
        if (!at.gameObject.activeSelf) return;
        var text = at.GetComponent<Text>();
        if (text != null && text.enabled && !string.IsNullOrEmpty(text.text)) lines.Add(text.text);
        foreach (Transform child in at) Collect(child, lines);
    }

    /// <summary>
    /// Presses the visible button whose words are these; words that stand on no button of their
    /// own press what lies under them, as a pointer would. False when there is none.
    /// </summary>
    public static bool Click(string words)
    {
        var root = Jotunn.Managers.GUIManager.CustomGUIFront;
        if (root == null) return false;
        var buttons = root.GetComponentsInChildren<Button>().Where(b => b.interactable).ToList();
        var button = buttons.FirstOrDefault(b => b.GetComponentsInChildren<Text>().Any(t => t.enabled && t.text.Trim() == words.Trim()));
        if (button == null)
        {
            button = root.GetComponentsInChildren<Text>().Where(t => t.enabled && t.text.Trim() == words.Trim())
                .Select(t => buttons.LastOrDefault(b => b.transform.parent == t.transform.parent && Covers((RectTransform)b.transform, t.rectTransform)))
                .FirstOrDefault(b => b != null);
        }
        if (button == null)
        {
            // A field showing these words takes the keyboard, as a pointer on it would.
            var field = root.GetComponentsInChildren<InputField>()
                .FirstOrDefault(f => f.interactable && f.textComponent != null && f.textComponent.text.Trim() == words.Trim());
            field?.OnPointerClick(new PointerEventData(EventSystem.current));
            return field != null;
        }
        button.OnPointerClick(new PointerEventData(EventSystem.current));
        return true;
    }

    // Whether a box hung from its parent's top left covers the middle of another.
    private static bool Covers(RectTransform box, RectTransform other)
    {
        var middle = other.anchoredPosition + new Vector2(other.sizeDelta.x / 2f, -other.sizeDelta.y / 2f);
        var corner = box.anchoredPosition;
        return middle.x >= corner.x && middle.x <= corner.x + box.sizeDelta.x
            && middle.y <= corner.y && middle.y >= corner.y - box.sizeDelta.y;
    }

    /// <summary>Types into the focused input field; false when none has the keyboard.</summary>
    public static bool Type(string text)
    {
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        var field = selected != null ? selected.GetComponent<InputField>() : null;
        if (field == null || !field.isFocused) return false;
        field.text = text;
        return true;
    }
}

// Plain stand-in for the game starting and leaving a world, written for the host (the example
// and the tests): one process is the server and the local player's client at once.
using UnityEngine;

public static class GameHost
{
    public const long SessionId = 1;

    /// <summary>The object that carries the world's managers.</summary>
    public static GameObject Root { get; private set; }

    /// <summary>Starts a world: the network, the scene, the zones, the console and a local player;
    /// then the GUI is up.</summary>
    public static Player Start(string playerName = "Player")
    {
        if (ZDOMan.instance == null) new ZDOMan(SessionId);
        Root = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem),
            typeof(MessageHud), typeof(Console), typeof(Chat), typeof(TextInput), typeof(ObjectDB));
        var body = new GameObject("Player", typeof(ZNetView), typeof(Player));
        var player = body.GetComponent<Player>();
        player.SetPlayerID(SessionId, playerName);
        Player.m_localPlayer = player;
        Jotunn.Managers.GUIManager.GuiAvailable();
        PlayerLoop.Frame();
        return player;
    }

    /// <summary>Leaves the world the way the game does: the player and the managers go.</summary>
    public static void Quit()
    {
        if (Player.m_localPlayer != null) Object.Destroy(Player.m_localPlayer.gameObject);
        if (Root != null) Object.Destroy(Root);
        PlayerLoop.Frame();
        Root = null;
    }
}

// Plain stand-in for the game's characters and items (Character, Player, ItemDrop), written from
// the plug-in's calls. It holds what the plug-in reads and moves nothing on its own.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    protected static readonly List<Character> s_characters = new List<Character>();

    public string m_name = string.Empty;

    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    private string _playerName = "Player";
    private long _playerId;
    private GameObject _hover;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        // What passes through the player's hands becomes known, as the game learns it.
        m_inventory.m_onChanged += () => { foreach (var item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name); };
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>The host names the player and gives the player's id, which the character's ZDO carries for the other machines.</summary>
    public void SetPlayerID(long id, string name)
    {
        _playerId = id;
        _playerName = name;
        var view = GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) view.GetZDO().Set(ZDOVars.s_playerID, id);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => _playerName;
    public long GetPlayerID() => _playerId;

    /// <summary>The host says what the crosshair rests on.</summary>
    public void SetHoverObject(GameObject hover) => _hover = hover;

    public GameObject GetHoverObject() => _hover;
}

public partial class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);

    public partial class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public partial class SharedData
        {
            public string m_name = string.Empty;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

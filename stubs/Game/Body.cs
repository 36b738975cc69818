// Plain stand-in for the game's player actions and the parts a creature is made of (Player's
// placing and messages, Ragdoll, VisEquipment, ZSyncAnimation, CharacterDrop, Tameable,
// Procreation, Growup, EggGrow), written from the plug-in's calls. What they hold is kept in
// their fields or their object's ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>What the player steers (a ship's controls), set by the host.</summary>
    public MonoBehaviour m_doodadController;
    public float m_maxCarryWeight;
    /// <summary>The materials the player knows, by item name.</summary>
    public HashSet<string> m_knownMaterial = new HashSet<string>();

    private GameObject m_placementGhost;
    private int _teleportFrame = -1;

    /// <summary>A message on the local player's screen.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public ZDOID GetZDOID()
    {
        var view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
    }

    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public Transform GetAttachPoint() => m_attachPoint;
    public Ship GetControlledShip() => m_doodadController is ShipControlls controls ? controls.m_ship : null;

    /// <summary>Lets go of what the player steers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl() => m_doodadController = null;

    /// <summary>The player is there at once; the move counts as a teleport until the next frame.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        _teleportFrame = Time.frameCount + 1;
        return true;
    }

    public bool IsTeleporting() => Time.frameCount <= _teleportFrame;

    /// <summary>The living player nearest the point within the range, or null.</summary>
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (var player in GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance > best) continue;
            best = distance;
            closest = player;
        }
        return closest;
    }

    /// <summary>The host puts the placement ghost (a blank object) where the next piece goes.</summary>
    public void SetPlacementGhost(Vector3 point, Quaternion rotation)
    {
        if (m_placementGhost == null) m_placementGhost = new GameObject("PlacementGhost");
        m_placementGhost.transform.SetPositionAndRotation(point, rotation);
    }

    /// <summary>The game's placing: a copy of the piece's prefab at the ghost (or at the player),
    /// made by this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null) return false;
        Transform at = m_placementGhost != null ? m_placementGhost.transform : transform;
        GameObject placed = Object.Instantiate(piece.gameObject, at.position, at.rotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        return true;
    }

    /// <summary>Removes the piece the player looks at: its resources drop, then it and its ZDO go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        GameObject hover = GetHoverObject();
        Piece piece = hover != null ? hover.GetComponentInParent<Piece>() : null;
        if (piece == null) return false;
        piece.DropResources();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(piece.gameObject);
        else Object.Destroy(piece.gameObject);
        return true;
    }
}

public partial class Ragdoll : MonoBehaviour
{
    /// <summary>How long the body lies before it goes.</summary>
    public float m_ttl;
    public bool m_dropItems;

    private void Awake()
    {
        if (m_ttl > 0f) Invoke("DestroyNow", m_ttl);
    }

    /// <summary>The owner takes the body away, with its ZDO.</summary>
    private void DestroyNow()
    {
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && !view.IsOwner()) return;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}

/// <summary>What a body shows: its model, colours, hair and worn items (by item name hash), kept in
/// its ZDO. The hand items hang on their joints as blank objects named after the item.</summary>
public partial class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;

    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    private readonly Dictionary<int, Vector3> _colours = new Dictionary<int, Vector3>();
    private GameObject _rightInstance;
    private GameObject _leftInstance;

    public void SetModel(int index) => Set(ZDOVars.s_modelIndex, index);
    public void SetSkinColor(Vector3 color) => Set(ZDOVars.s_skinColor, color);
    public void SetHairColor(Vector3 color) => Set(ZDOVars.s_hairColor, color);
    public void SetHairItem(int hash) => Set(ZDOVars.s_hairItem, hash);
    public void SetBeardItem(int hash) => Set(ZDOVars.s_beardItem, hash);
    public void SetHelmetItem(int hash) => Set(ZDOVars.s_helmetItem, hash);
    public void SetChestItem(int hash) => Set(ZDOVars.s_chestItem, hash);
    public void SetLegItem(int hash) => Set(ZDOVars.s_legItem, hash);
    public void SetUtilityItem(int hash) => Set(ZDOVars.s_utilityItem, hash);

    public void SetShoulderItem(int hash, int variant)
    {
        Set(ZDOVars.s_shoulderItem, hash);
        Set(ZDOVars.s_shoulderItemVariant, variant);
    }

    public void SetRightItem(int hash)
    {
        if (!Set(ZDOVars.s_rightItem, hash)) return;
        if (_rightInstance != null) Object.Destroy(_rightInstance);
        _rightInstance = hash != 0 ? AttachItem(hash, 0, m_rightHand) : null;
    }

    public void SetLeftItem(int hash)
    {
        if (!Set(ZDOVars.s_leftItem, hash)) return;
        if (_leftInstance != null) Object.Destroy(_leftInstance);
        _leftInstance = hash != 0 ? AttachItem(hash, 0, m_leftHand) : null;
    }

    /// <summary>What the body shows in a slot (an item hash or index; 0 for nothing).</summary>
    public int GetInt(int key) => _ints.TryGetValue(key, out int value) ? value : 0;

    public Vector3 GetColor(int key) => _colours.TryGetValue(key, out var value) ? value : Vector3.one;

    private bool Set(int key, int value)
    {
        bool changed = GetInt(key) != value;
        _ints[key] = value;
        var zdo = OwnZdo();
        if (zdo != null) zdo.Set(key, value);
        return changed;
    }

    private void Set(int key, Vector3 value)
    {
        _colours[key] = value;
        OwnZdo()?.Set(key, value);
    }

    private ZDO OwnZdo()
    {
        var view = GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
    }

    /// <summary>Hangs the item on the joint (or the body): a blank object named after its prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        var attached = new GameObject(prefab != null ? prefab.name : itemHash.ToString());
        attached.transform.SetParent(joint != null ? joint : transform, false);
        return attached;
    }
}

/// <summary>An object's animation, synced: a trigger is sent to everybody and played (kept) on arrival.</summary>
public partial class ZSyncAnimation : MonoBehaviour
{
    public ZNetView m_nview;

    /// <summary>The last trigger played, for the host to read.</summary>
    public string m_lastTrigger = string.Empty;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<string>("SetTrigger", RPC_SetTrigger);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name)
    {
        if (m_nview == null || !m_nview.IsValid()) m_lastTrigger = name;
        else m_nview.InvokeRPC(ZNetView.Everybody, "SetTrigger", name);
    }

    private void RPC_SetTrigger(long sender, string name) => m_lastTrigger = name;
}

public partial class CharacterDrop : MonoBehaviour
{
    public partial class Drop
    {
        public GameObject m_prefab;
    }

    public List<Drop> m_drops = new List<Drop>();
}

/// <summary>A tame creature: when it was last fed, its name and saddle, kept in its ZDO.</summary>
public partial class Tameable : MonoBehaviour
{
    private const string FedKey = "TameLastFeeding";
    private const string NameKey = "TamedName";
    private const string SaddleKey = "HaveSaddle";

    /// <summary>How long a meal lasts, in seconds.</summary>
    public float m_fedDuration;

    private ZDO Zdo()
    {
        var view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO() : null;
    }

    private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

    /// <summary>Hungry once its last meal is longer ago than a meal lasts.</summary>
    public bool IsHungry()
    {
        var zdo = Zdo();
        if (zdo == null) return false;
        double fed = zdo.GetLong(FedKey, 0L) / 1000.0;
        return Now() - fed > m_fedDuration;
    }

    /// <summary>It ate: fed from now.</summary>
    public void OnConsumedItem(ItemDrop item) => Zdo()?.Set(FedKey, (long)(Now() * 1000.0));

    public string GetText() => Zdo()?.GetString(NameKey, string.Empty) ?? string.Empty;
    public void SetText(string text) => Zdo()?.Set(NameKey, text ?? string.Empty);
    public bool HaveSaddle() => Zdo()?.GetBool(SaddleKey, false) ?? false;
    public void SetSaddle(bool saddle) => Zdo()?.Set(SaddleKey, saddle);
}

public partial class Procreation : MonoBehaviour
{
    public EffectList m_loveEffects = new EffectList();
}

public partial class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;
    public float m_growTime;
}

public partial class EggGrow : MonoBehaviour
{
    public GameObject m_grownPrefab;
    public float m_growTime;

    /// <summary>An egg can grow when there is something for it to grow into.</summary>
    public bool CanGrow() => m_grownPrefab != null;
}

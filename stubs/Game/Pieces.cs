// Plain stand-in for the game's pieces and what stands on them (Piece, WearNTear, Door, Ladder,
// Teleport, Bed, Chair, CraftingStation, Recipe, PrivateArea, Cover, EffectArea, EffectList,
// ImpactEffect and the marker components), written from the plug-in's calls. A piece keeps its
// creator, a door its state and a wall its health in the object's ZDO.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public partial class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = string.Empty;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public int m_comfort;
    public ComfortGroup m_comfortGroup;

    private ZNetView m_nview;
    private long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    /// <summary>Stamps who built the piece, on the piece and in its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_creator;
    public int GetComfort() => m_comfort;

    /// <summary>Adds the live pieces that give comfort within the radius.</summary>
    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
        {
            if (piece == null || !piece.isActiveAndEnabled || piece.m_comfort <= 0) continue;
            if (Vector3.Distance(piece.transform.position, p) <= radius) pieces.Add(piece);
        }
    }

    /// <summary>Puts back in the world what the piece was built of, where it stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources(HitData hitData = null)
    {
        foreach (var requirement in m_resources)
        {
            if (requirement?.m_resItem == null || !requirement.m_recover) continue;
            var item = requirement.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = requirement.m_resItem.gameObject;
            int left = requirement.m_amount;
            while (left > 0)
            {
                int stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
                ItemDrop.DropItem(item, stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                left -= stack;
            }
        }
    }

    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

/// <summary>The name a piece-borne component shows: the piece's own when it has one.</summary>
internal static class PieceNames
{
    internal static string Of(Component component, string own)
    {
        var piece = component.GetComponentInParent<Piece>();
        string name = !string.IsNullOrEmpty(own) ? own : piece != null ? piece.m_name : Utils.GetPrefabName(component.gameObject);
        return Localization.instance != null ? Localization.instance.Localize(name) : name;
    }

    internal static string Use(string verb) => "\n[<color=yellow><b>$KEY_Use</b></color>] " + verb;
}

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealthPercentage()
    {
        if (m_nview == null || !m_nview.IsValid() || m_health <= 0f) return 1f;
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }

    /// <summary>The hit goes to the owner at once: one process holds every peer.</summary>
    public void Damage(HitData hit) => RPC_Damage(ZDOMan.GetSessionID(), hit);

    /// <summary>The owner takes the blow off the health in the ZDO; at none left the piece comes down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit == null) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Remove();
    }

    /// <summary>Takes the piece down: its materials drop and its object and ZDO go.</summary>
    public bool Remove()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        var piece = GetComponent<Piece>();
        if (piece != null) piece.DropResources();
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public partial class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public Animator m_animator;

    private ZNetView m_nview;
    private int m_shown;

    private void Awake()
    {
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    /// <summary>Shows the state the ZDO holds: 0 shut, 1 open forward, -1 open backward.</summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        if (state != m_shown) SetState(state);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(int state)
    {
        m_shown = state;
        if (m_animator == null) return;
        m_animator.SetInteger("state", state);
        // The animation swings the leaf a quarter turn on its hinge, one way or the other.
        m_animator.transform.localRotation = Quaternion.Euler(0f, state * 90f, 0f);
    }

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        if (state == 0) state = forward ? 1 : -1;
        else if (!m_canNotBeClosed) state = 0;
        m_nview.GetZDO().Set(ZDOVars.s_state, state);
        SetState(state);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_nview == null || !m_nview.IsValid()) return false;
        if (m_keyItem != null && user.GetInventory().CountItems(m_keyItem.m_itemData.m_shared.m_name) == 0) return false;
        bool forward = Vector3.Dot(transform.forward, (user.transform.position - transform.position).normalized) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName() => PieceNames.Of(this, m_name);

    public string GetHoverText()
    {
        bool open = m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;
        return GetHoverName() + PieceNames.Use(open ? "Close" : "Open");
    }
}

public partial class Ladder : MonoBehaviour, Interactable
{
    public Transform m_targetPos;
    public float m_useDistance = 2f;

    /// <summary>Climbing puts the user at the top.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_targetPos == null) return false;
        if (Vector3.Distance(user.transform.position, transform.position) > m_useDistance) return false;
        user.transform.SetPositionAndRotation(m_targetPos.position, m_targetPos.rotation);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public Teleport m_targetPoint;

    /// <summary>Going through puts the character at the other end.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || character == null) return false;
        character.transform.SetPositionAndRotation(m_targetPoint.transform.position, m_targetPoint.transform.rotation);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => "Entrance";
    public string GetHoverText() => PieceNames.Use("Enter").TrimStart('\n');
}

public partial class Bed : MonoBehaviour, Hoverable
{
    public string GetHoverName() => PieceNames.Of(this, null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();
}

public partial class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    /// <summary>In use while a character sits on the seat's point.</summary>
    public bool IsInUse()
    {
        var seat = m_attachPoint != null ? m_attachPoint.position : transform.position;
        return Character.GetAllCharacters().Any(c => c != null && Vector3.Distance(c.transform.position, seat) < 0.3f);
    }
}

public partial class CraftingStation : MonoBehaviour, Hoverable
{
    public string m_name = string.Empty;
    public bool m_craftRequireFire;
    public int m_useAnimation;

    public string GetHoverName() => PieceNames.Of(this, m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();
}

public partial class Recipe
{
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public int m_minStationLevel = 1;

    /// <summary>Each quality above the first asks one station level more.</summary>
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}

public partial class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    private bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    /// <summary>Whether the local player may act at the point: no live ward of someone else's reaches it.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var area in s_allAreas)
        {
            if (area == null || !area.isActiveAndEnabled || !area.IsInside(point, radius)) continue;
            var piece = area.GetComponent<Piece>();
            if (piece == null || piece.GetCreator() != me) return false;
        }
        return true;
    }

    public static bool InsideFactionArea(Vector3 point, Character.Faction faction) =>
        s_allAreas.Any(a => a != null && a.isActiveAndEnabled && a.m_ownerFaction == faction && a.IsInside(point, 0f));
}

public partial class Cover
{
    private static readonly Vector3[] Rays = BuildRays();

    /// <summary>
    /// How much of the sky above the point is blocked, as a share of rays cast over the upper half
    /// of the sky, and whether something stands straight overhead.
    /// </summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        var from = startPos + Vector3.up * offset;
        int hits = Rays.Count(ray => Blocked(from, ray));
        coverPercentage = (float)hits / Rays.Length;
        underRoof = Blocked(from, Vector3.up);
    }

    private static bool Blocked(Vector3 from, Vector3 direction) =>
        Physics.RaycastAll(from, direction, 30f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            .Any(hit => hit.collider != null && hit.collider.GetComponentInParent<Character>() == null);

    private static Vector3[] BuildRays()
    {
        var rays = new List<Vector3> { Vector3.up };
        foreach (float elevation in new[] { 30f, 60f })
            for (int i = 0; i < 8; i++)
                rays.Add(Quaternion.Euler(-elevation, i * 45f, 0f) * Vector3.forward);
        return rays.ToArray();
    }
}

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, PlayerBase = 4, Burning = 8 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>A live area of this type whose collider lies within the radius of the point, or null.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (var area in s_allAreas)
        {
            if (area == null || !area.isActiveAndEnabled || (area.m_type & type) == 0) continue;
            var reach = area.GetComponent<Collider>();
            if (reach != null && reach.enabled && Vector3.Distance(reach.ClosestPoint(p), p) <= radius) return area;
        }
        return null;
    }

    public static bool IsPointPlus025InsideBurningArea(Vector3 p) => IsPointInsideArea(p, Type.Burning, 0.25f) != null;
}

public partial class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Puts a copy of each enabled effect of the variant at the place; the copies.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1,
        ZDOID parent = default)
    {
        var made = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            if (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant) continue;
            var rotation = effect.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            var copy = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, rotation);
            if (effect.m_scale) copy.transform.localScale = effect.m_prefab.transform.localScale * scale;
            if (effect.m_attach && baseParent != null)
            {
                var at = string.IsNullOrEmpty(effect.m_childTransform) ? null : baseParent.Find(effect.m_childTransform);
                copy.transform.SetParent(at != null ? at : baseParent, true);
            }
            made.Add(copy);
        }
        return made.ToArray();
    }

    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = string.Empty;
    }
}

public partial class ImpactEffect : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();
    public bool m_damageToSelf;
    public HitData.DamageTypes m_damages;

    /// <summary>A bump plays the hit effect where it touched and, when set, damages the object itself.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision info)
    {
        if (info == null || info.collider == null) return;
        var at = info.collider.ClosestPoint(transform.position);
        m_hitEffect.Create(at, Quaternion.identity);
        if (!m_damageToSelf) return;
        var wear = GetComponentInParent<WearNTear>();
        if (wear != null) wear.Damage(new HitData { m_damage = m_damages, m_point = at });
    }
}

namespace UnityEngine
{
    /// <summary>The integer parameters a door's animator is driven by.</summary>
    public partial class Animator
    {
        private readonly Dictionary<string, int> _integers = new Dictionary<string, int>();

        public int GetInteger(string name) => _integers.TryGetValue(name, out int value) ? value : 0;
        public void SetInteger(string name, int value) => _integers[name] = value;
    }
}

/// <summary>Draws a ring of a piece's reach in the game; nothing here.</summary>
public partial class CircleProjector : MonoBehaviour { }

/// <summary>Sound of an effect in the game; a marker here.</summary>
public partial class ZSFX : MonoBehaviour { }

/// <summary>Stands for a location's content in the game; a marker here.</summary>
public partial class LocationProxy : MonoBehaviour { }

/// <summary>Holds terrain edits in the game; a marker here.</summary>
public partial class TerrainComp : MonoBehaviour { }

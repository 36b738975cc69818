// Plain stand-in for the game's ships (Ship, ShipControlls) and carts (Vagon), written from the
// plug-in's calls. A ship moves plainly: the sail setting gives a force along its heading, the
// water holds it back, the rudder turns it; the owner moves it each fixed step. The player at the
// controls is kept in the ship's ZDO.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Ship : MonoBehaviour
{
    /// <summary>The sail settings, from backing up to full sail.</summary>
    public enum Speed { Stop, Back, Slow, Half, Full }

    public ShipControlls m_shipControlls;
    public BoxCollider m_floatCollider;
    public List<Player> m_players = new List<Player>();
    public Speed m_speed;
    public float m_rudderValue;
    public Vector3 m_sailForce;
    public ZNetView m_nview;

    public float m_sailForceFactor = 3f;
    public float m_backwardForce = 1f;
    public float m_stearForce = 10f;
    public float m_waterDamping = 0.5f;

    private float m_sailSize;
    private Vector3 m_velocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_shipControlls == null) m_shipControlls = GetComponentInChildren<ShipControlls>(true);
        if (m_shipControlls != null) m_shipControlls.m_ship = this;
    }

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    /// <summary>Who is aboard, then, for the owner, the sail's and the rudder's step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        UpdatePlayers();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var body = GetComponent<Rigidbody>();
        if (body != null && body.isKinematic) return;

        UpdateSailSize(fixedDeltaTime);
        Vector3 force = GetSailForce(m_sailSize, fixedDeltaTime);
        if (m_speed == Speed.Back) force -= transform.forward * m_backwardForce;
        if (m_speed == Speed.Slow) force += transform.forward * m_backwardForce;

        Vector3 velocity = body != null ? body.linearVelocity : m_velocity;
        velocity += force * fixedDeltaTime;
        velocity -= velocity * Mathf.Clamp01(m_waterDamping * fixedDeltaTime);
        velocity.y = 0f;
        float along = Vector3.Dot(velocity, transform.forward);
        transform.rotation = Quaternion.Euler(0f, m_rudderValue * m_stearForce * along * fixedDeltaTime, 0f) * transform.rotation;
        transform.position += velocity * fixedDeltaTime;
        m_velocity = velocity;
        if (body != null) body.linearVelocity = velocity;
    }

    /// <summary>The sail's share: half sail a half, full sail all of it, none otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSailSize(float dt) =>
        m_sailSize = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        m_sailForce = transform.forward * (sailSize * m_sailForceFactor);
        return m_sailForce;
    }

    /// <summary>Aboard: standing within the hull's box, up to a few metres above the deck.</summary>
    private void UpdatePlayers()
    {
        m_players.Clear();
        if (m_floatCollider == null) return;
        var hull = m_floatCollider.bounds;
        hull.Encapsulate(hull.max + Vector3.up * 3f);
        m_players.AddRange(Player.GetAllPlayers().Where(p => p != null && hull.Contains(p.transform.position)));
    }

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
    public bool IsPlayerInBoat(long playerID) => m_players.Any(p => p != null && p.GetPlayerID() == playerID);
}

public partial class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public Ship m_ship;
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";

    private static readonly int s_user = "user".GetStableHashCode();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_ship == null) m_ship = GetComponentInParent<Ship>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<long>("RequestControl", RPC_RequestControl);
    }

    /// <summary>A press takes the controls, a second press lets them go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        var player = character as Player;
        if (repeat || player == null || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        long user = GetUser();
        if (user == playerID)
        {
            m_nview.GetZDO().Set(s_user, 0L);
            Seat(playerID, null);
        }
        else if (!HaveValidUser())
        {
            m_nview.GetZDO().Set(s_user, playerID);
            Seat(playerID, this);
        }
    }

    /// <summary>The player's hands are on these controls, or off them.</summary>
    private void Seat(long playerID, ShipControlls controls)
    {
        var player = Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetPlayerID() == playerID);
        if (player != null && (controls != null || player.m_doodadController == this)) player.m_doodadController = controls;
    }

    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_user, 0L) : 0L;

    /// <summary>Someone has the controls and is still aboard.</summary>
    public bool HaveValidUser()
    {
        long user = GetUser();
        return user != 0L && m_ship != null && m_ship.IsPlayerInBoat(user);
    }

    public string GetHoverName() => "Ship controls";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => PieceNames.Use("Steer").TrimStart('\n');
}

/// <summary>A cart in the game; a marker here.</summary>
public partial class Vagon : MonoBehaviour { }

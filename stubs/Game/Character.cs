// Plain stand-in for the game's characters (Character, Humanoid, their skills and status
// effects), written from the plug-in's calls. A character keeps its health, level and tameness
// in its ZDO, moves plainly along the direction its AI sets, at its speed, in its own
// FixedUpdate (its ZNetView carries the ZDO along), and takes damage for real:
// Damage -> RPC_Damage -> ApplyDamage, and death when no health is left.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : Hoverable
{
    public enum Faction { Players, Boss, Dverger, PlayerSpawned }

    /// <summary>The animation tag of a seated body.</summary>
    public static int s_animatorTagSitting = "sitting".GetStableHashCode();

    public Faction m_faction;
    public bool m_boss;
    public float m_speed;
    public float m_walkSpeed;
    public float m_runSpeed;
    public float m_swimSpeed;
    public bool m_canSwim;
    public float m_swimDepth;
    /// <summary>The most health the character has; what is left is kept in its ZDO.</summary>
    public float m_health;
    public float m_regenAllHPTime;
    public EffectList m_deathEffects = new EffectList();
    public Transform m_eye;
    public Rigidbody m_body;
    public ZNetView m_nview;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir;
    public Vector3 m_currentVel;
    public bool m_run;
    /// <summary>Walking instead of its usual pace (the host may set it).</summary>
    public bool m_walk;
    public Collider m_lastGroundCollider;
    public Vector3 m_lastGroundNormal = Vector3.up;
    public float m_lastGroundTouch;
    public float m_maxAirAltitude;
    /// <summary>Seated or holding on: the host sets these, as the game's attach does.</summary>
    public bool m_attached;
    public bool m_attachedToShip;
    public Transform m_attachPoint;

    private const string LevelKey = "level";
    private bool _setUp;
    private bool _dead;
    private float _health = float.NaN;
    private int _level = 1;
    private bool _tamed;
    private SEMan _seman;

    private void Start() => Setup();

    /// <summary>Finds its network view and body once.</summary>
    protected void Setup()
    {
        if (_setUp) return;
        _setUp = true;
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_body == null) m_body = GetComponent<Rigidbody>();
    }

    private ZDO Zdo()
    {
        Setup();
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    private bool Owner() => Zdo() == null || m_nview.IsOwner();

    // ------------------------------------------------------------------ motion

    private void FixedUpdate()
    {
        Setup();
        if (!Owner()) return;
        if (_dead) return;
        UpdateMotion();
    }

    /// <summary>Moves the body along its move direction at its speed (running, walking or
    /// swimming), along the ground, and turns it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion()
    {
        float dt = Time.fixedDeltaTime;
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        if (!CanMove()) dir = Vector3.zero;
        float speed = IsSwimming() ? m_swimSpeed : m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        GetSEMan().ApplyStatusEffectSpeedMods(ref speed, dir);
        m_currentVel = dir * speed;
        bool grounded = IsOnGround();
        Vector3 to = transform.position + m_currentVel * dt;
        // A body on the ground keeps to it; one above it (on a deck) keeps its height.
        if (grounded) to.y = GroundHeight(to);
        transform.position = to;
        if (m_body != null && !m_body.isKinematic) m_body.linearVelocity = m_currentVel;
        // It faces where it goes; standing, it turns once to a look direction it was given.
        Vector3 face = dir.sqrMagnitude > 0.0001f ? dir : m_lookDir;
        m_lookDir = Vector3.zero;
        face.y = 0f;
        if (face.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(face);
        if (IsOnGround())
        {
            m_lastGroundTouch = Time.time;
            m_maxAirAltitude = transform.position.y;
        }
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir;

    /// <summary>There is no physics: a jump leaves the body where it is.</summary>
    public void Jump(bool force = false) { }

    public Vector3 GetVelocity() => m_currentVel;

    /// <summary>Able to move: alive, and not seated or holding on.</summary>
    public bool CanMove() => !IsDead() && !m_attached;

    /// <summary>Hits do not stagger in the stand-in.</summary>
    public bool IsStaggering() => false;

    /// <summary>A body at (or below) the ground's height stands on it.</summary>
    public bool IsOnGround() => transform.position.y <= GroundHeight(transform.position) + 0.05f;

    private static float GroundHeight(Vector3 point) => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : 0f;

    /// <summary>Below the world's water level.</summary>
    public bool InWater() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;

    /// <summary>In water deeper than the character wades.</summary>
    public bool IsSwimming() => InWater() && ZoneSystem.instance.m_waterLevel - transform.position.y > m_swimDepth;

    public bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;

    /// <summary>The ship whose collider the body last stood on.</summary>
    public Ship GetStandingOnShip() => m_lastGroundCollider != null ? m_lastGroundCollider.GetComponentInParent<Ship>() : null;

    /// <summary>The current animation's tag: seated while attached.</summary>
    public int GetNextOrCurrentAnimHash() => m_attached ? s_animatorTagSitting : 0;

    /// <summary>Where the body sits relative to the ship it stands on, when it stands on one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetRelativePosition(out ZDOID parent, out string attachJoint, out Vector3 relativePos,
        out Quaternion relativeRot, out Vector3 relativeVel)
    {
        parent = ZDOID.None;
        attachJoint = string.Empty;
        relativePos = Vector3.zero;
        relativeRot = Quaternion.identity;
        relativeVel = Vector3.zero;
        Ship ship = GetStandingOnShip();
        var view = ship != null ? ship.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid()) return false;
        parent = view.GetZDO().m_uid;
        relativePos = ship.transform.InverseTransformPoint(transform.position);
        relativeRot = Quaternion.Inverse(ship.transform.rotation) * transform.rotation;
        relativeVel = Quaternion.Inverse(ship.transform.rotation) * m_currentVel;
        return true;
    }

    // ------------------------------------------------------------------ shape

    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();

    public float GetHeight()
    {
        var capsule = GetCollider();
        return capsule != null ? capsule.height * transform.lossyScale.y : 0f;
    }

    public Vector3 GetCenterPoint()
    {
        var capsule = GetCollider();
        return capsule != null ? capsule.bounds.center : transform.position;
    }

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * GetHeight();

    // ------------------------------------------------------------------ who it is

    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();

    public int GetLevel()
    {
        var zdo = Zdo();
        return zdo != null ? zdo.GetInt(LevelKey, _level) : _level;
    }

    public void SetLevel(int level)
    {
        _level = level;
        Zdo()?.Set(LevelKey, level);
    }

    public bool IsTamed()
    {
        var zdo = Zdo();
        return zdo != null ? zdo.GetBool(ZDOVars.s_tamed, _tamed) : _tamed;
    }

    public void SetTamed(bool tamed)
    {
        _tamed = tamed;
        Zdo()?.Set(ZDOVars.s_tamed, tamed);
    }

    public SEMan GetSEMan() => _seman ??= new SEMan(this);

    public float GetSkillLevel(Skills.SkillType skill)
    {
        var skills = GetComponent<Skills>();
        return skills != null ? skills.GetSkillLevel(skill) : 0f;
    }

    /// <summary>The skill's share of its full level: 0 for a character without skills.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillFactor(Skills.SkillType skill)
    {
        var skills = GetComponent<Skills>();
        return skills != null ? skills.GetSkillFactor(skill) : 0f;
    }

    /// <summary>A random factor between the skill factor and 1.</summary>
    public float GetRandomSkillFactor(Skills.SkillType skill) => Random.Range(GetSkillFactor(skill), 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localization.instance.Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();

    // ------------------------------------------------------------------ health and damage

    public float GetMaxHealth() => m_health;

    public float GetHealth()
    {
        float held = float.IsNaN(_health) ? GetMaxHealth() : _health;
        var zdo = Zdo();
        return zdo != null ? zdo.GetFloat(ZDOVars.s_health, held) : held;
    }

    public void SetHealth(float health)
    {
        _health = health;
        Zdo()?.Set(ZDOVars.s_health, health);
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public bool IsDead() => _dead;

    /// <summary>No god mode in the stand-in; the plug-in's patch may turn it on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InGodMode() => false;

    /// <summary>A hit on this character: delivered to it at once (one process is every peer).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    /// <summary>The hit arrives: the owner takes it, unless dead or in god mode.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || !Owner() || InGodMode()) return;
        ApplyDamage(hit);
    }

    /// <summary>Health goes down by the hit's total damage; at nothing left the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit)
    {
        if (IsDead()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    /// <summary>Dies: the death effects are made (a ragdoll among them is handed to
    /// OnRagdollCreated), and the character's object and ZDO go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (_dead) return;
        _dead = true;
        m_moveDir = Vector3.zero;
        m_currentVel = Vector3.zero;
        foreach (GameObject made in CreateDeathEffects())
        {
            var ragdoll = made != null ? made.GetComponent<Ragdoll>() : null;
            if (ragdoll != null) OnRagdollCreated(ragdoll);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    private GameObject[] CreateDeathEffects() =>
        m_deathEffects != null ? m_deathEffects.Create(transform.position, transform.rotation) ?? new GameObject[0] : new GameObject[0];

    protected virtual void OnRagdollCreated(Ragdoll ragdoll) { }
}

public partial class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public bool m_deathAnimation;
    public float m_deathAnimationStartDelay;
    public float m_attackDrawTime;
    public EffectList m_consumeItemEffects = new EffectList();
    /// <summary>The model's root, where the joints hang; the host sets it.</summary>
    public GameObject m_visual;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private ItemDrop.ItemData _rightItem;
    private ItemDrop.ItemData _leftItem;
    private ItemDrop.ItemData _helmetItem;
    private ItemDrop.ItemData _chestItem;
    private ItemDrop.ItemData _legItem;
    private ItemDrop.ItemData _shoulderItem;
    private ItemDrop.ItemData _utilityItem;
    private Attack _currentAttack;
    private int _attackFrame = -1;

    public Inventory GetInventory() => m_inventory;
    public GameObject GetVisual() => m_visual;
    public ItemDrop.ItemData GetRightItem() => _rightItem;
    public ItemDrop.ItemData GetLeftItem() => _leftItem;

    /// <summary>Seated: the seated animation plays.</summary>
    public bool IsSitting() => GetNextOrCurrentAnimHash() == s_animatorTagSitting;

    /// <summary>The weapon in the right hand, else one in the left (a bow), else the bare hands.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (IsWeapon(_rightItem)) return _rightItem;
        if (IsWeapon(_leftItem)) return _leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    private static bool IsWeapon(ItemDrop.ItemData item) => item != null && item.m_shared.m_attack != null
        && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch;

    /// <summary>Puts the item on: a shield or bow in the left hand, other hand items in the right,
    /// armour in its slot; what was there before comes off.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Put(ref _leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
                Put(ref _rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Helmet: Put(ref _helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Put(ref _chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Put(ref _legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Put(ref _shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Put(ref _utilityItem, item); break;
            default: return false;
        }
        UpdateVisEquipment();
        return true;
    }

    private static void Put(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (Take(ref _rightItem, item) | Take(ref _leftItem, item) | Take(ref _helmetItem, item) | Take(ref _chestItem, item)
            | Take(ref _legItem, item) | Take(ref _shoulderItem, item) | Take(ref _utilityItem, item))
            UpdateVisEquipment();
    }

    private static bool Take(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != item) return false;
        slot.m_equipped = false;
        slot = null;
        return true;
    }

    private void UpdateVisEquipment()
    {
        var vis = GetComponent<VisEquipment>();
        if (vis != null) SetupVisEquipment(vis, false);
    }

    /// <summary>The visible equipment shows what is equipped: each item by its prefab's name hash.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetRightItem(Hash(_rightItem));
        visEq.SetLeftItem(Hash(_leftItem));
        visEq.SetHelmetItem(Hash(_helmetItem));
        visEq.SetChestItem(Hash(_chestItem));
        visEq.SetLegItem(Hash(_legItem));
        visEq.SetShoulderItem(Hash(_shoulderItem), _shoulderItem != null ? _shoulderItem.m_variant : 0);
        visEq.SetUtilityItem(Hash(_utilityItem));
    }

    private static int Hash(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab).GetStableHashCode() : 0;

    /// <summary>A ragdoll made at death wears what the humanoid wore.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnRagdollCreated(Ragdoll ragdoll)
    {
        var vis = ragdoll != null ? ragdoll.GetComponent<VisEquipment>() : null;
        if (vis != null) SetupVisEquipment(vis, true);
    }

    /// <summary>Swinging until the next frame.</summary>
    public bool InAttack() => _currentAttack != null && Time.frameCount <= _attackFrame;

    /// <summary>Attacks with the current weapon. A projectile attack fires its burst with ammo of the
    /// weapon's kind from the inventory; any other strikes the target when it is within reach.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon?.m_shared?.m_attack;
        if (attack == null) return false;
        _currentAttack = attack.Clone();
        _currentAttack.m_character = this;
        _currentAttack.m_weapon = weapon;
        _attackFrame = Time.frameCount + 1;
        weapon.m_lastAttackTime = Time.time;
        if (attack.m_attackType == Attack.AttackType.Projectile || attack.m_attackType == Attack.AttackType.TriggerProjectile)
        {
            string ammo = weapon.m_shared.m_ammoType;
            if (!string.IsNullOrEmpty(ammo))
            {
                _currentAttack.m_ammoItem = m_inventory.GetAllItems().Find(i => i.m_shared.m_ammoType == ammo && i != weapon);
                if (_currentAttack.m_ammoItem == null) return false;
            }
            _currentAttack.FireProjectileBurst();
            return true;
        }
        if (target == null || Vector3.Distance(target.transform.position, transform.position) > attack.m_attackRange) return true;
        var hit = new HitData
        {
            m_damage = weapon.GetDamage(),
            m_point = target.GetCenterPoint(),
            m_dir = (target.transform.position - transform.position).normalized,
            m_pushForce = weapon.m_shared.m_attackForce,
            m_toolTier = (short)weapon.m_shared.m_toolTier,
            m_skill = weapon.m_shared.m_skillType,
            m_hitType = HitData.HitType.EnemyHit,
        };
        hit.SetAttacker(this);
        target.Damage(hit);
        return true;
    }
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Crossbows, ElementalMagic, BloodMagic,
        Unarmed, Pickaxes, WoodCutting,
    }

    /// <summary>One skill: a level from 0 to 100, and what has been learnt toward the next.</summary>
    public partial class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;
    }

    private readonly Dictionary<SkillType, Skill> _skills = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!_skills.TryGetValue(type, out var skill)) _skills[type] = skill = new Skill { m_type = type };
        return skill;
    }

    public float GetSkillLevel(SkillType type) => _skills.TryGetValue(type, out var skill) ? skill.m_level : 0f;

    public float GetSkillFactor(SkillType type) => Mathf.Clamp01(GetSkillLevel(type) / 100f);

    /// <summary>Learning adds to the accumulator; each whole point goes into the level, up to 100.</summary>
    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        var skill = GetSkill(type);
        skill.m_accumulator += factor;
        while (skill.m_accumulator >= 1f && skill.m_level < 100f)
        {
            skill.m_accumulator -= 1f;
            skill.m_level += 1f;
        }
    }
}

/// <summary>A status effect on a character: a name, and what it does to speed and to attacks.</summary>
public partial class StatusEffect : Object
{
    /// <summary>Added to the speed as a share of it: 0.1 is ten percent faster.</summary>
    public float m_speedModifier;
    /// <summary>Multiplies the damage of the wearer's attacks.</summary>
    public float m_damageModifier = 1f;

    public int NameHash() => name.GetStableHashCode();
}

/// <summary>The status effects a character carries.</summary>
public partial class SEMan
{
    private readonly List<StatusEffect> _effects = new List<StatusEffect>();
    private readonly Character _character;

    public SEMan(Character character) => _character = character;

    public List<StatusEffect> GetStatusEffects() => _effects;

    public void AddStatusEffect(StatusEffect effect)
    {
        if (effect != null && !_effects.Contains(effect)) _effects.Add(effect);
    }

    public void RemoveStatusEffect(StatusEffect effect) => _effects.Remove(effect);

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float share = 0f;
        foreach (var effect in _effects) share += effect.m_speedModifier;
        speed *= Mathf.Max(0f, 1f + share);
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (var effect in _effects) hitData.m_damage.Modify(effect.m_damageModifier);
    }
}

public partial class SE_Rested : StatusEffect
{
    /// <summary>1, plus under a roof the comfort of the pieces within ten metres: per comfort group
    /// its best piece, and every ungrouped piece.</summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int level = 1;
        if (!inShelter) return level;
        var pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(position, 10f, pieces);
        var best = new Dictionary<Piece.ComfortGroup, int>();
        foreach (var piece in pieces)
        {
            if (piece == null) continue;
            if (piece.m_comfortGroup == Piece.ComfortGroup.None) level += piece.GetComfort();
            else if (!best.TryGetValue(piece.m_comfortGroup, out int had) || piece.GetComfort() > had) best[piece.m_comfortGroup] = piece.GetComfort();
        }
        foreach (int comfort in best.Values) level += comfort;
        return level;
    }
}

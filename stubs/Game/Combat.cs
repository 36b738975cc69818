// Plain stand-in for the game's combat data (HitData and its damage types, Attack, Projectile),
// written from the plug-in's calls. A hit carries what the attacker put into it; damage adds up
// and scales plainly.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class HitData
{
    public enum DamageModifier { Normal, Immune, Ignore }

    public enum HitType { Undefined, EnemyHit }

    /// <summary>How one thing takes each kind of damage.</summary>
    public partial struct DamageModifiers
    {
        public DamageModifier m_pickaxe;
    }

    /// <summary>Damage by kind; the total is their sum.</summary>
    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_radius;
    public short m_toolTier;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public float m_skillLevel;
    public float m_backstabBonus;
    public float m_staggerMultiplier;
    public float m_skillRaiseAmount;
    public float m_healthReturn;
    public float m_eitrAdd;
    public int m_statusEffectHash;
    public int m_variant;
    public bool m_blockable;
    public bool m_dodgeable;
    public bool m_ranged;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public Collider m_hitCollider;
    public ZDOID m_attacker;

    private Character _attacker;

    /// <summary>The attacker is kept by its object id, as the hit may outlive it.</summary>
    public void SetAttacker(Character attacker)
    {
        _attacker = attacker;
        var view = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (!m_attacker.IsNone() && ZNetScene.instance != null)
        {
            var found = ZNetScene.instance.FindInstance(m_attacker);
            if (found != null) return found.GetComponent<Character>();
        }
        return _attacker;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>Scales every kind of damage.</summary>
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    /// <summary>Armour takes its value off the total damage, never below nothing; the kinds keep their shares.</summary>
    public void ApplyArmor(float armor)
    {
        float total = GetTotalDamage();
        if (total <= 0f || armor <= 0f) return;
        m_damage.Modify(Mathf.Max(0f, total - armor) / total);
    }
}

public partial class Attack
{
    public enum AttackType { Horizontal, Projectile, TriggerProjectile }

    public AttackType m_attackType;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public GameObject m_attackProjectile;
    public string m_attackOriginJoint = string.Empty;
    public float m_attackHeight;
    public float m_attackRange;
    public float m_attackOffset;
    public bool m_bowDraw;
    public float m_attackDrawPercentage;
    public float m_forceMultiplier;
    public float m_staggerMultiplier;
    public float m_raiseSkillAmount;
    public float m_attackHealthReturnHit;
    public float m_attackEitrAdd;
    public int m_projectiles;

    /// <summary>The attack as the character swings it: a copy, so the weapon's own stays untouched.</summary>
    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Where the projectile starts: the origin joint (or the character), raised by the attack
    /// height, out by its range and aside by its offset; aimed along the character's facing.</summary>
    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform root = m_character.transform;
        Transform origin = root;
        if (!string.IsNullOrEmpty(m_attackOriginJoint))
        {
            var visual = m_character.GetVisual();
            var joint = visual != null ? Joint(visual.transform, m_attackOriginJoint) : null;
            if (joint != null) origin = joint;
        }
        spawnPoint = origin.position + Vector3.up * m_attackHeight + root.forward * m_attackRange + root.right * m_attackOffset;
        aimDir = root.forward;
    }

    private static Transform Joint(Transform at, string name)
    {
        if (at.name == name) return at;
        foreach (Transform child in at)
        {
            var found = Joint(child, name);
            if (found != null) return found;
        }
        return null;
    }

    public void ModifyDamage(HitData hitData, float damageFactor) => hitData.m_damage.Modify(damageFactor);

    /// <summary>Sends off the burst: one projectile (at least) of the ammo's kind, else the attack's,
    /// from the spawn point along the aim. There is no flight: each lies where it was fired.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        GameObject prefab = m_ammoItem?.m_shared?.m_attack?.m_attackProjectile;
        if (prefab == null) prefab = m_attackProjectile;
        if (prefab == null || m_character == null) return;
        GetProjectileSpawnPoint(out Vector3 from, out Vector3 aim);
        Quaternion facing = aim.sqrMagnitude > 0f ? Quaternion.LookRotation(aim) : Quaternion.identity;
        for (int n = Mathf.Max(1, m_projectiles); n > 0; n--) Object.Instantiate(prefab, from, facing);
    }
}

public partial class Projectile : MonoBehaviour
{
    public float m_aoe;
    public GameObject m_spawnOnHit;
    public bool m_respawnItemOnHit;
    public EffectList m_hitEffects = new EffectList();
}

// Stand-in for the game's own classes (its publicized assembly), which no registry serves: the members the
// plug-in and its hosts call, each doing the game's plain part and no more. Every method a patch targets is
// kept from inlining, so a patch applied at start reaches every call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// This is a single pass of multiply-by-33 and xor, while the game's version mixes two hashes
    /// over alternate characters, so names hash to other values than in the game.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            var hash = 5381;
            foreach (var c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public interface IDoodadController
{
}

public class Skills
{
    public enum SkillType { Swords, Knives, Clubs, Spears, Axes, Bows, ElementalMagic, BloodMagic }
}

public class EffectList
{
    /// <summary>Effects are art: nothing is spawned here.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null) => new GameObject[0];
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
        }

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce;
    }

    public enum HitType { Undefined, PlayerHit }

    public DamageTypes m_damage;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f, m_skillRaiseAmount = 1f;
    public bool m_dodgeable, m_blockable;
    public short m_toolTier;
    public Skills.SkillType m_skill;
    public Vector3 m_point, m_dir;
    public HitType m_hitType;
    public Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

/// <summary>The networked data of one object: a bool is kept as an int, as the game does.</summary>
public class ZDO
{
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    /// <summary>The one process plays every peer: the owner's view, whose handlers the ZDO's RPCs reach.</summary>
    internal ZNetView m_ownerView;

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set before spawning a peer's copy of an object that another peer owns, sharing its ZDO.</summary>
    public static ZDO m_initZDO;

    ZDO m_zdo;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    void Awake()
    {
        m_zdo = m_initZDO ?? new ZDO { m_ownerView = this };
        m_initZDO = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo.m_ownerView == this;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    /// <summary>Reaches the handler registered on this object, on its owner's side.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        // The sender passed to the handler is always 0 in this stub, while the game passes the
        // calling peer's id and routes the call over the network.
        if (m_zdo.m_ownerView.m_functions.TryGetValue(method, out var f)) f.DynamicInvoke(new object[] { 0L }.Concat(parameters).ToArray());
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    const int BoolSalt = 438569;
    Animator m_animator;
    ZNetView m_nview;

    void Awake()
    {
        m_animator = GetComponent<Animator>();
        m_nview = GetComponent<ZNetView>();
    }

    public static int GetHash(string name) => Animator.StringToHash(name);

    /// <summary>Each synced boolean is kept on the ZDO under its hash plus the salt.</summary>
    public void SetBool(string name, bool value)
    {
        m_animator.SetBool(GetHash(name), value);
        m_nview.GetZDO().Set(GetHash(name) + BoolSalt, value);
    }

    public void SetInt(string name, int value) => m_animator.SetInteger(name, value);

    /// <summary>
    /// The trigger plays only on this object's animator, while the game sends it by RPC to every
    /// peer's copy.
    /// </summary>
    public void SetTrigger(string name) => RPC_SetTrigger(0L, name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTrigger(long sender, string name) => m_animator.SetTrigger(name);
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }

    public static readonly List<Character> s_characters = new List<Character>();
    public static readonly int s_animatorTagSitting = ZSyncAnimation.GetHash("sitting");
    static readonly int s_animatorTagStagger = ZSyncAnimation.GetHash("stagger");

    public ZNetView m_nview;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public Rigidbody m_body;
    public Faction m_faction;
    public bool m_tamed, m_pvp;
    public float m_health = 100f;
    public Vector3 m_currentVel, m_pushForce;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_blocking;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponent<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    void OnDestroy() => s_characters.Remove(this);

    public bool IsTamed() => m_tamed;
    public bool IsPVPEnabled() => m_pvp;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Vector3 GetVelocity() => m_currentVel;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    /// <summary>Reaches the owner's RPC_Damage.</summary>
    public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // The raw total is taken off with no resistances, blocking, dodging, stagger or death, all
        // of which the game handles at this point.
        m_health -= hit.GetTotalDamage();
        ApplyPushback(hit.m_dir, hit.m_pushForce);
    }

    public void ApplyPushback(Vector3 dir, float pushForce) => m_pushForce = dir * pushForce;

    public bool IsStaggering() => m_animator != null && m_animator.GetCurrentAnimatorStateInfo(0).tagHash == s_animatorTagStagger;

    public int GetNextOrCurrentAnimHash() => m_animator.IsInTransition(0)
        ? m_animator.GetNextAnimatorStateInfo(0).tagHash
        : m_animator.GetCurrentAnimatorStateInfo(0).tagHash;

    /// <summary>Not while staggering, nor seated.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanMove() => !IsStaggering() && GetNextOrCurrentAnimHash() != s_animatorTagSitting;
}

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;

    public bool IsAggravatable() => m_aggravatable;

    /// <summary>Tames side with players; animals are nobody's enemy; two players only with PvP on both.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        Character.Faction Side(Character c) => c.IsTamed() ? Character.Faction.Players : c.m_faction;
        if (a == b || Side(a) == Character.Faction.AnimalsVeg || Side(b) == Character.Faction.AnimalsVeg) return false;
        if (Side(a) != Side(b)) return true;
        return a is Player && b is Player && a.IsPVPEnabled() && b.IsPVPEnabled();
    }
}

public class Projectile : MonoBehaviour
{
    public static readonly List<Projectile> s_instances = new List<Projectile>();
    public Vector3 m_vel;

    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);

    /// <summary>The networked object a collider belongs to, or the collider's own.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        for (var t = collider.transform; t != null; t = t.parent)
            if (t.GetComponent<ZNetView>() != null) return t.gameObject;
        return collider.gameObject;
    }
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon = 3, Torch = 15 }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public HitData.DamageTypes m_damages;
            public bool m_useDurability, m_dodgeable = true, m_blockable = true;
            public float m_useDurabilityDrain = 1f, m_attackForce = 20f, m_backstabBonus = 1f;
            public int m_toolTier;
            public EffectList m_hitEffect = new EffectList();
        }

        public SharedData m_shared = new SharedData();
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public int m_rightItem;
    public GameObject m_rightItemInstance;
    public List<GameObject> m_shoulderItemInstances = new List<GameObject>();

    /// <summary>Shows the item in the right hand: a copy of its prefab's child points, and its hash for the peers.</summary>
    public void SetRightItem(ItemDrop.ItemData item)
    {
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItem = item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        m_rightItemInstance = null;
        if (item?.m_dropPrefab == null) return;

        m_rightItemInstance = new GameObject(item.m_dropPrefab.name);
        m_rightItemInstance.transform.SetParent(m_rightHand, false);
        foreach (Transform point in item.m_dropPrefab.transform)
            new GameObject(point.name).transform.SetParent(m_rightItemInstance.transform, false);
        foreach (Transform point in m_rightItemInstance.transform)
            point.localPosition = item.m_dropPrefab.transform.Find(point.name).localPosition;
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile }

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f, m_attackHeight = 1f, m_attackRayWidth = 0.7f, m_projectileVel = 30f;
    public bool m_bowDraw, m_useCharacterFacing;
    public string m_drawAnimationState = "";
    public float m_raiseSkillAmount = 1f, m_staggerMultiplier = 1f;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>The attacker turns to where it looks and its attack animation starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        var look = character.GetLookDir();
        look.y = 0f;
        if (look != Vector3.zero) character.transform.rotation = Quaternion.LookRotation(look);
        zanim.SetTrigger(m_attackAnimation);
        character.m_animator.CrossFadeInFixedTime(ZSyncAnimation.GetHash("Base Layer." + m_attackAnimation), 0.1f, 0);
        // Start always succeeds in this stub, while the game refuses an attack without enough
        // stamina and uses up stamina and durability when the attack starts.
        return true;
    }

    /// <summary>The animation's hit event.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered();
        else DoMeleeAttack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = m_character.transform;
        attackDir = m_character.transform.forward;
    }

    /// <summary>Hits every enemy within the range along the attack direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        GetMeleeAttackDir(out var origin, out var dir);
        var from = origin.position + Vector3.up * m_attackHeight;
        foreach (var target in Character.s_characters.ToArray())
        {
            if (target == m_character || !BaseAI.IsEnemy(m_character, target)) continue;
            var to = target.GetCenterPoint() - from;
            var along = Vector3.Dot(to, dir);
            if (along < 0f || along > m_attackRange || (to - dir * along).magnitude > m_attackRayWidth) continue;
            // The damage is the weapon's as it stands, while the game also scales it by the
            // attacker's skill factor.
            var hit = new HitData { m_damage = m_weapon.GetDamage(), m_point = target.GetCenterPoint(), m_dir = dir,
                m_pushForce = m_weapon.m_shared.m_attackForce };
            hit.SetAttacker(m_character);
            target.Damage(hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character.transform.position + Vector3.up * m_attackHeight + m_character.transform.forward * 0.5f;
        aimDir = m_character.GetAimDir(spawnPoint);
    }

    /// <summary>A projectile leaves from the spawn point along the aim.</summary>
    public void ProjectileAttackTriggered()
    {
        GetProjectileSpawnPoint(out var spawnPoint, out var aimDir);
        // This makes a bare object with a velocity and no ammo prefab, hit data or damage, unlike
        // the game, which spawns the weapon's projectile and sets it up with the attack's hit.
        var projectile = new GameObject("projectile").AddComponent<Projectile>();
        projectile.transform.position = spawnPoint;
        projectile.m_vel = aimDir.normalized * m_projectileVel;
    }
}

public class Humanoid : Character
{
    public VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_rightItem;
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public bool InAttack() => m_currentAttack != null;

    /// <summary>Holds the item in the right hand, in its posture.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        m_visEquipment.SetRightItem(item);
        m_zanim.SetInt("statei", (int)(item?.m_shared.m_animationState ?? 0));
    }

    /// <summary>Refused while the character can't move; otherwise the weapon's attack starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        // Only CanMove is checked in this stub, while the game also refuses while an attack is
        // already running (unless it chains), while dodging or while staggered.
        if (weapon == null || !CanMove()) return false;
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_body, m_zanim, weapon)) return false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetAimDir(Vector3 fromPoint) => GetLookDir();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly int s_movement = ZSyncAnimation.GetHash("Base Layer.Movement");

    public bool m_attached;
    public Transform m_attachPoint;
    public string m_attachAnimation = "";
    IDoodadController m_doodadController;
    public float m_autoPickupRange = 2f, m_stamina = 100f, m_attackDrawTime;
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake() => base.Awake();

    /// <summary>One frame of the player: attacks, bow draw, block, pickup and the seat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var dt = Time.deltaTime;
        var weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_bowDraw) UpdateAttackBowDraw(weapon, dt);
        else if (m_attack) StartAttack(null, false);
        if (m_secondaryAttack) StartAttack(null, true);
        m_zanim.SetBool("blocking", m_blocking);
        AutoPickup(dt);
        if (m_attached) transform.position = m_attachPoint.position;
    }

    /// <summary>The game drops attack input while attached.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold)
    {
        if (IsAttached()) attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = block || blockHold;
    }

    /// <summary>No bow is drawn while attached; letting go of a drawn bow fires it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        var draw = weapon.m_shared.m_attack.m_drawAnimationState;
        if (IsAttached())
        {
            m_attackDrawTime = 0f;
            m_zanim.SetBool(draw, false);
        }
        else if (m_attackHold)
        {
            m_attackDrawTime += dt;
            m_zanim.SetBool(draw, true);
        }
        else if (m_attackDrawTime > 0f)
        {
            m_attackDrawTime = 0f;
            m_zanim.SetBool(draw, false);
            StartAttack(null, false);
        }
    }

    /// <summary>Takes every item within the pickup range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        // Every item in range is taken at once in this stub, while the game first pulls items
        // toward the player and checks that the inventory has room.
        foreach (var item in ItemDrop.s_instances.ToArray())
        {
            if (Vector3.Distance(item.transform.position, GetCenterPoint()) > m_autoPickupRange) continue;
            m_inventory.Add(item.m_itemData);
            Destroy(item.gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAttached() => m_attached;

    public IDoodadController GetDoodadController() => m_doodadController;

    /// <summary>Sits down on the attach point: the attach boolean on, the seated state playing.</summary>
    public void AttachStart(Transform attachPoint, string attachAnimation, IDoodadController doodadController)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachAnimation = attachAnimation;
        m_doodadController = doodadController;
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
        m_zanim.SetBool(attachAnimation, true);
        // The game lets the attach boolean drive the transition, but this stub jumps straight into
        // the seated state, named from the text after the first seven characters: attach_lox gives
        // Base Layer.RideLox, so the name needs at least eight characters.
        m_animator.Play("Base Layer.Ride" + char.ToUpperInvariant(attachAnimation[7]) + attachAnimation.Substring(8));
    }

    /// <summary>Gets off: the dismount plays from the seat only while the attach boolean is still on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_animator.GetBool(m_attachAnimation)) m_animator.CrossFadeInFixedTime(s_movement, 0.2f, 0);
        m_zanim.SetBool(m_attachAnimation, false);
        m_attached = false;
        m_attachPoint = null;
        m_doodadController = null;
    }

    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public bool HaveStamina(float amount) => m_stamina > amount;

    /// <summary>The game rolls a random factor from the skill's level; the stand-in has no levels and no roll.</summary>
    public float GetRandomSkillFactor(Skills.SkillType skill) => 1f;

    /// <summary>
    /// The raw value is added in this stub, while the game turns it into experience toward the next
    /// level and levels the skill up.
    /// </summary>
    public void RaiseSkill(Skills.SkillType skill, float value) =>
        m_skills[skill] = (m_skills.TryGetValue(skill, out var v) ? v : 0f) + value;
}

public class Sadle : MonoBehaviour, IDoodadController
{
    public string m_attachAnimation = "attach_lox";
    public Transform m_attachPoint;
    Character m_character;
    Player m_user;

    void Awake() => m_character = transform.parent.GetComponent<Character>();

    public Character GetCharacter() => m_character;
    public bool HaveValidUser() => m_user != null && m_user.IsAttached() && m_user.GetDoodadController() == (IDoodadController)this;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Any player is seated at once in this stub, while the game also checks that the mount is
        // tame, that the saddle is free and that the player is close enough.
        if (!(character is Player player)) return false;
        m_user = player;
        player.AttachStart(m_attachPoint, m_attachAnimation, this);
        return true;
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    [Serializable]
    public class Foot
    {
        public Foot(AvatarIKGoal handle) => m_ikHandle = handle;
        public AvatarIKGoal m_ikHandle;
        public float m_ikWeight;
    }

    public Foot[] m_feets = { new Foot(AvatarIKGoal.LeftFoot), new Foot(AvatarIKGoal.RightFoot) };
    public Vector3 m_headLookDir;
    public float m_lookAtWeight = 0.5f, m_headLookWeight = 1f, m_eyeLookWeight, m_lookClamp = 0.5f;

    public Character m_character => GetComponent<Character>();
    public Animator m_animator => GetComponent<Animator>();

    /// <summary>Runs after the animation each frame: the head look, then the feet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomLateUpdate(float deltaTime)
    {
        UpdateLookat();
        UpdateFootIK();
    }

    /// <summary>Plants the feet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFootIK()
    {
        foreach (var foot in m_feets)
        {
            foot.m_ikWeight = 1f;
            m_animator.SetIKPositionWeight(foot.m_ikHandle, 1f);
            m_animator.SetIKRotationWeight(foot.m_ikHandle, 1f);
        }
    }

    /// <summary>The head follows the look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLookat()
    {
        m_headLookDir = m_character.GetLookDir();
        m_animator.SetLookAtWeight(m_lookAtWeight, 0f, m_headLookWeight, m_eyeLookWeight, m_lookClamp);
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup m_instance;

    /// <summary>The start screen wakes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => m_instance = this;
}

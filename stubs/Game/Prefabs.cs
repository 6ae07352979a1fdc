// Stand-in for the game's prefabs and its frame loop, shared by the tests and the example: builds a ready player
// (animator with its controller and a humanoid skeleton, view, ZDO, equipment, a cape), a saddled tame, an enemy
// and weapons as the game spawns them, and runs one frame in the engine's order.
using System.Linq;
using BepInEx;
using UnityEngine;

public static class Prefabs
{
    static AnimatorControllerParameter Parameter(string name, AnimatorControllerParameterType type) =>
        new AnimatorControllerParameter { name = name, type = type };

    /// <summary>The game's player controller: its clips, parameters and tagged states.</summary>
    public static readonly RuntimeAnimatorController PlayerController = new RuntimeAnimatorController("player",
        new[]
        {
            "Attack1", "Attack2", "Attack3", "Sword-Attack-R4", "throw_spear", "Bow Aim Idle 01", "Bow Aim Recoil",
            "Riding_Idle", "Riding_Walk", "Riding_Canter", "Block idle", "Sword And Shield Idle", "Knife JumpAttack",
        }.Select(n => new AnimationClip { name = n, length = 1f }).ToArray(),
        new[]
        {
            Parameter("statei", AnimatorControllerParameterType.Int),
            Parameter("attach_lox", AnimatorControllerParameterType.Bool), Parameter("attach_horse", AnimatorControllerParameterType.Bool),
            Parameter("bow_aim", AnimatorControllerParameterType.Bool), Parameter("blocking", AnimatorControllerParameterType.Bool),
            Parameter("swing_longsword", AnimatorControllerParameterType.Trigger), Parameter("bow_fire", AnimatorControllerParameterType.Trigger),
            Parameter("knife_secondary", AnimatorControllerParameterType.Trigger),
        },
        ("Base Layer.Movement", ""), ("Base Layer.RideLox", "sitting"), ("Base Layer.RideHorse", "sitting"),
        ("Base Layer.swing_longsword", "attack"), ("Base Layer.bow_fire", "attack"), ("Base Layer.knife_secondary", "attack"),
        ("Base Layer.bow aim", ""), ("Base Layer.One handed Blocking", ""), ("Base Layer.Shield blocking", ""),
        ("Base Layer.stagger", "stagger"));

    static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    static void Skeleton(Animator animator)
    {
        Transform Bone(HumanBodyBones id, Transform parent, float x, float y) =>
            animator.bones[id] = Child(parent, id.ToString(), new Vector3(x, y, 0f));

        var hips = Bone(HumanBodyBones.Hips, animator.transform, 0f, 1f);
        var upperChest = Bone(HumanBodyBones.UpperChest, Bone(HumanBodyBones.Chest, Bone(HumanBodyBones.Spine, hips, 0f, 0.1f), 0f, 0.15f), 0f, 0.15f);
        Bone(HumanBodyBones.Head, Bone(HumanBodyBones.Neck, upperChest, 0f, 0.15f), 0f, 0.1f);
        Bone(HumanBodyBones.LeftHand, Bone(HumanBodyBones.LeftUpperArm, upperChest, -0.2f, 0.1f), -0.5f, 0f);
        Bone(HumanBodyBones.RightHand, Bone(HumanBodyBones.RightUpperArm, upperChest, 0.2f, 0.1f), 0.5f, 0f);
        Bone(HumanBodyBones.LeftFoot, Bone(HumanBodyBones.LeftLowerLeg, Bone(HumanBodyBones.LeftUpperLeg, hips, -0.1f, -0.05f), 0f, -0.45f), 0f, -0.45f);
        Bone(HumanBodyBones.RightFoot, Bone(HumanBodyBones.RightLowerLeg, Bone(HumanBodyBones.RightUpperLeg, hips, 0.1f, -0.05f), 0f, -0.45f), 0f, -0.45f);
    }

    /// <summary>A player; given another peer's ZDO, that peer's copy of its player, which it doesn't own.</summary>
    public static Player Player(string name = "Player", ZDO ownersZdo = null)
    {
        ZNetView.m_initZDO = ownersZdo;
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        go.AddComponent<ZNetView>();
        var animator = go.AddComponent<Animator>();
        animator.runtimeAnimatorController = PlayerController;
        Skeleton(animator);
        go.AddComponent<ZSyncAnimation>();
        var equipment = go.AddComponent<VisEquipment>();
        equipment.m_rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
        var cape = Child(go.transform, "cape", new Vector3(0f, 1.3f, -0.2f)).gameObject;
        cape.AddComponent<Renderer>();
        cape.AddComponent<Cloth>();
        equipment.m_shoulderItemInstances.Add(cape);
        go.AddComponent<CharacterAnimEvent>();
        go.AddComponent<Rigidbody>();
        // Collider and Renderer are abstract in Unity, which adds a concrete shape such as a
        // BoxCollider and a concrete renderer, while this stub adds the base classes and gives
        // Collider a size and a center.
        var body = go.AddComponent<Collider>();
        body.size = new Vector3(0.6f, 2f, 0.6f);
        body.center = Vector3.up;
        return go.AddComponent<Player>();
    }

    public static Character Creature(string name, Character.Faction faction, Vector3 position)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Collider>().center = Vector3.up;
        go.AddComponent<BaseAI>();
        var creature = go.AddComponent<Character>();
        creature.m_faction = faction;
        return creature;
    }

    /// <summary>A tame with a saddle, whose attach point is two meters up.</summary>
    public static Character Tame(string name = "Lox(Clone)", string attachAnimation = "attach_lox")
    {
        var tame = Creature(name, Character.Faction.AnimalsVeg, Vector3.zero);
        tame.m_tamed = true;
        var saddle = Child(tame.transform, "saddle", Vector3.zero).gameObject.AddComponent<Sadle>();
        saddle.m_attachAnimation = attachAnimation;
        saddle.m_attachPoint = Child(saddle.transform, "attach", new Vector3(0f, 2f, 0f));
        return tame;
    }

    public static void Mount(Player player, Character tame) => tame.GetComponentInChildren<Sadle>().Interact(player, false, false);

    public static ItemDrop.ItemData Weapon(string prefabName, string attackAnimation, Skills.SkillType skill,
        ItemDrop.ItemData.AnimationState posture = ItemDrop.ItemData.AnimationState.OneHanded)
    {
        var weapon = new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefabName) };
        weapon.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        weapon.m_shared.m_skillType = skill;
        weapon.m_shared.m_animationState = posture;
        weapon.m_shared.m_attack.m_attackAnimation = attackAnimation;
        // Every weapon made here deals a fixed 10 slash damage with default attack values,
        // whatever the game's item of that name deals.
        weapon.m_shared.m_damages.m_slash = 10f;
        return weapon;
    }

    public static ItemDrop.ItemData Sword()
    {
        var sword = Weapon("SwordIron", "swing_longsword", Skills.SkillType.Swords);
        sword.m_shared.m_attack.m_attackRange = 2f;
        return sword;
    }

    /// <summary>One frame: the loader's queued calls, every player's Update, then the animation and its late update.</summary>
    public static void Frame(float deltaTime, params Player[] players)
    {
        // These values are set by hand in this stub, while in Unity the engine advances
        // Time.deltaTime and Time.time each frame and scripts can only read them.
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        ThreadingHelper.Instance.Update();
        foreach (var player in players) player.Update();
        foreach (var player in players)
        {
            player.m_animator.Update(deltaTime);
            player.GetComponent<CharacterAnimEvent>().CustomLateUpdate(deltaTime);
        }
    }
}

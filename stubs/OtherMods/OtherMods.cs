// Stand-ins for the other mods the plug-in works alongside (BetterRiding, Balrond's overhaul, DualWield and
// Windstride's bow animations), which can't be had: only the members the plug-in patches or looks up, each doing
// its one visible thing. Their own assembly, loaded only where a test or run asks for it.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BetterRiding.Behaviour
{
    /// <summary>Its own attacks from the saddle, one an update.</summary>
    public class MountAttackController : MonoBehaviour
    {
        public int m_attacks;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() => m_attacks++;

        /// <summary>Drops an attached player's attack input.</summary>
        public static class Ygg_RestrictPlayerAttack
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(Player __instance, ref bool attack, ref bool secondaryAttack)
            {
                if (__instance.IsAttached()) attack = secondaryAttack = false;
            }
        }
    }
}

namespace Balrond.Features.Combat
{
    /// <summary>No attack starts, and no hit lands, while the attacker is attached.</summary>
    public static class EquipmentTransitionCoordinator
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanStartAttack(Player player) => !player.IsAttached();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AllowNativeHitTrigger(Attack attack) =>
            attack.m_weapon.m_shared != null && !((Player)attack.m_character).IsAttached();
    }
}

namespace DualWield
{
    public class DualWield
    {
        /// <summary>Swaps the player's animator controller for its own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FastReplaceRAC(Player player, RuntimeAnimatorController controller) =>
            player.m_animator.runtimeAnimatorController = controller;
    }
}

namespace QuickMod.BowString
{
    /// <summary>Poses the bow arm after the animation while it is enabled.</summary>
    public class BowDrawDriver : MonoBehaviour
    {
        public void LateUpdate()
        {
            if (enabled) GetComponent<Animator>().GetBoneTransform(HumanBodyBones.LeftHand).localRotation = Quaternion.Euler(0f, 0f, 30f);
        }
    }
}

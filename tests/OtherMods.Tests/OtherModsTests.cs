/*
 * Checks that the effects of other mods' types step aside while a rider fights mounted and come
 * back otherwise. The types are an attack controller, an attack-restriction prefix, an equipment
 * transition gate, a fast controller replacement and a bow-draw pose driver. Touching their
 * assembly in the constructor loads them before Host.Reset starts the plug-in.
 */
using System;
using Balrond.Features.Combat;
using BetterRiding.Behaviour;
using QuickMod.BowString;
using UnityEngine;
using Xunit;

public class OtherModsTests
{
    public OtherModsTests()
    {
        // The other mods' stand-ins are loaded before the plug-in starts, as a loader would load them.
        _ = typeof(MountAttackController).Assembly;
        Host.Reset();
    }

    [Fact]
    public void Each_mods_effect_stands_down_while_a_rider_fights_and_comes_back_when_not()
    {
        var rider = Host.Rider();
        var mountAttacks = rider.gameObject.AddComponent<MountAttackController>();
        var bowPose = rider.gameObject.AddComponent<BowDrawDriver>();
        var foreign = new AnimatorOverrideController(Prefabs.PlayerController);
        bool attack = true, secondary = true;
        Host.Frames(1, rider);

        mountAttacks.Update();
        MountAttackController.Ygg_RestrictPlayerAttack.Prefix(rider, ref attack, ref secondary);
        // With Swords on, the controller makes no attack, the prefix leaves attack set, the gate
        // allows the attack and the native hit, and the rider stays attached.
        Assert.Equal(0, mountAttacks.m_attacks);
        Assert.True(attack);
        Assert.True(EquipmentTransitionCoordinator.CanStartAttack(rider));
        Assert.True(EquipmentTransitionCoordinator.AllowNativeHitTrigger(new Attack { m_character = rider, m_weapon = rider.GetCurrentWeapon() }));
        Assert.Throws<NullReferenceException>(() => EquipmentTransitionCoordinator.AllowNativeHitTrigger(new Attack { m_character = rider }));
        Assert.True(rider.IsAttached());
        DualWield.DualWield.FastReplaceRAC(rider, foreign);
        // The controller replacement is refused and the bow pose driver is disabled.
        Assert.NotSame(foreign, rider.m_animator.runtimeAnimatorController);
        Assert.False(bowPose.enabled);

        // With Swords off, the controller counts its own attack, the prefix clears attack and the
        // gate refuses.
        Host.Setting("Weapons", "Swords", false);
        mountAttacks.Update();
        MountAttackController.Ygg_RestrictPlayerAttack.Prefix(rider, ref attack, ref secondary);
        Assert.Equal(1, mountAttacks.m_attacks);
        Assert.False(attack);
        Assert.False(EquipmentTransitionCoordinator.CanStartAttack(rider));

        // After getting off, the pose driver is enabled again and the replacement goes through.
        rider.AttachStop();
        Host.Frames(1, rider);
        Assert.True(bowPose.enabled);
        DualWield.DualWield.FastReplaceRAC(rider, foreign);
        Assert.Same(foreign, rider.m_animator.runtimeAnimatorController);
    }
}

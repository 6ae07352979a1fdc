/*
 * Checks what a rider can do with weapons in the saddle. A sword attack starts with the body still
 * facing forward and reaches an enemy outside the plain attack range. A bow draws while seated,
 * and its arrow follows the aim clamped at the turn limit. The tests also cover damage scaling for
 * rider and mount and a pickup reach that is widened and then put back. Turning a weapon family's
 * setting off stops the seated attack from starting.
 */
using UnityEngine;
using Xunit;

public class AttackTests
{
    public AttackTests() => Host.Reset();

    static Character Enemy(Vector3 position) => Prefabs.Creature("Greydwarf", Character.Faction.ForestMonsters, position);

    [Fact]
    public void A_seated_sword_attack_starts_facing_the_mount_and_hits_beyond_the_plain_range_unless_Swords_is_off()
    {
        var rider = Host.Rider();
        var enemy = Enemy(new Vector3(2f, 0f, 2.5f));
        // The look runs from one metre above the rider's origin to the enemy's centre, so it
        // points to the side and slightly down.
        rider.m_lookDir = (enemy.GetCenterPoint() - rider.transform.position - Vector3.up).normalized;
        rider.SetControls(Vector3.zero, true, false, false, false, false, false);
        Host.Frames(1, rider);
        Assert.True(rider.InAttack());
        // The body still faces +Z although the look points to the side.
        Assert.True(rider.transform.forward == Vector3.forward);

        rider.m_currentAttack.OnAttackTrigger();
        // The enemy is about 3.2 m away on the ground plane (x 2, z 2.5), yet the trigger lands
        // and leaves it at 90.
        Assert.Equal(90f, enemy.m_health);
        // The attack's own range still reads 2 after the hit, so the hit did not come from a
        // larger m_attackRange left on the attack.
        Assert.Equal(2f, rider.m_currentAttack.m_attackRange);

        Host.Setting("Weapons", "Swords", false);
        // The current attack is cleared so that a new attack can be tried with Swords off.
        rider.m_currentAttack = null;
        rider.SetControls(Vector3.zero, true, false, false, false, false, false);
        Host.Frames(1, rider);
        Assert.False(rider.InAttack());
    }

    [Fact]
    public void A_bow_draws_in_the_saddle_and_its_arrow_leaves_the_hand_along_the_aim_held_at_the_turn_limit()
    {
        var bow = Prefabs.Weapon("Bow", "bow_fire", Skills.SkillType.Bows, ItemDrop.ItemData.AnimationState.Bow);
        bow.m_shared.m_attack.m_bowDraw = true;
        bow.m_shared.m_attack.m_drawAnimationState = "bow_aim";
        bow.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
        var rider = Host.Rider(weapon: bow);
        // The look points mostly backward and a little to the right (x 0.2, z -1), past the turn
        // limit, so the arrow is expected along +X, the aim held at the limit.
        rider.m_lookDir = new Vector3(0.2f, 0f, -1f).normalized;

        // Holding the second input draws the bow while the rider stays attached; releasing it on
        // the next frame lets the arrow go.
        rider.SetControls(Vector3.zero, false, true, false, false, false, false);
        Host.Frames(1, rider);
        Assert.True(rider.m_animator.GetBool("bow_aim"));
        Assert.True(rider.IsAttached());

        rider.SetControls(Vector3.zero, false, false, false, false, false, false);
        Host.Frames(1, rider);
        rider.m_currentAttack.OnAttackTrigger();
        var arrow = Assert.Single(Projectile.s_instances);
        Assert.True(Vector3.Angle(arrow.m_vel, Vector3.right) < 0.1f);
        var hand = rider.m_animator.GetBoneTransform(HumanBodyBones.LeftHand).position;
        // The arrow starts 0.4 m along the aim from the left hand.
        Assert.True(Vector3.Distance(arrow.transform.position, hand + Vector3.right * 0.4f) < 0.01f);
    }

    [Fact]
    public void Damage_to_a_mounted_rider_and_its_mount_is_scaled()
    {
        Host.Setting("Mounted Combat", "Player Damage Taken While Mounted", 0.5f);
        Host.Setting("Mounted Combat", "Mount Damage Taken While Mounted", 2f);
        var rider = Host.Rider();
        // With factors 0.5 and 2, 10 blunt becomes 5 on the rider (100 to 95) and 20 on the mount
        // (100 to 80).
        rider.Damage(new HitData { m_damage = { m_blunt = 10f } });
        Host.MountOf(rider).Damage(new HitData { m_damage = { m_blunt = 10f } });
        Assert.Equal(95f, rider.m_health);
        Assert.Equal(80f, Host.MountOf(rider).m_health);
    }

    [Fact]
    public void Riding_reaches_further_for_pickups_and_puts_the_range_back()
    {
        var rider = Host.Rider();
        var coins = new GameObject("Coins").AddComponent<ItemDrop>();
        coins.transform.position = new Vector3(3f, 0f, 0f);
        Host.Frames(1, rider);
        // Coins 3 m away are picked up during the frame while the range reads 2 afterwards, so the
        // reach is widened only while the pickup runs.
        Assert.Contains(coins.m_itemData, rider.m_inventory);
        Assert.Equal(2f, rider.m_autoPickupRange);
    }
}

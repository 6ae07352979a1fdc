/*
 * Drives the lance feature that another plug-in opts into. The constructor registers a lance item
 * name and passes the API twelve settings bound in a separate config file. The tests then hold or
 * release the attack input in 0.1 s frames and read the pose from the name of the animator's
 * controller. Couching lowers and raises the lance without starting a normal attack. A couched
 * lance at speed strikes enemies on an interval and can unhorse a PvP rider, stamina drain ends
 * the couch, and on foot the charge clip replaces the leap.
 */
using BepInEx.Configuration;
using OdinMountedCombat;
using UnityEngine;
using Xunit;

/// <summary>Another plug-in registers a lance and hands over lance settings from its own config.</summary>
public class LanceTests
{
    /// <summary>
    /// The config and its drain entry are static, so every test shares them; the drain is the only
    /// value a test changes, so the constructor sets it back to 0.
    /// </summary>
    static readonly ConfigFile s_other = new("other.cfg");
    static readonly ConfigEntry<float> s_drain = s_other.Bind("Lance", "Stamina Drain", 0f);

    public LanceTests()
    {
        Host.Reset();
        s_drain.Value = 0f;
        ConfigEntry<float> Setting(string key, float value) => s_other.Bind("Lance", key, value);
        OdinMountedCombatApi.RegisterLance("TestLance");
        // The arguments go in a fixed order: turn limits and pitch, unhorse flag and power,
        // stamina drain, hit interval, minimum and full charge speed, maximum power, charge damage
        // and charge push.
        OdinMountedCombatApi.UseLanceSettings(Setting("Turn Right", 30f), Setting("Turn Left", 30f), Setting("Pitch", 20f),
            s_other.Bind("Lance", "Unhorse", true), Setting("Unhorse Power", 0.5f), s_drain, Setting("Hit Interval", 1f),
            Setting("Min Speed", 4f), Setting("Full Speed", 10f), Setting("Max Power", 1.5f), Setting("Charge Damage", 2f),
            Setting("Charge Push", 1f));
    }

    /// <summary>Its tip is 2.5 m ahead of the right hand.</summary>
    static ItemDrop.ItemData Lance()
    {
        var lance = Prefabs.Weapon("TestLance", "spear_poke", Skills.SkillType.Spears);
        // The secondary attack is set to knife_secondary; the on-foot test then finds the charge
        // clip in the slot named Knife JumpAttack.
        lance.m_shared.m_secondaryAttack.m_attackAnimation = "knife_secondary";
        var tip = new GameObject("tip").transform;
        tip.SetParent(lance.m_dropPrefab.transform, false);
        tip.localPosition = new Vector3(0f, 0f, 2.5f);
        return lance;
    }

    static Player Lancer()
    {
        var rider = Host.Rider(weapon: Lance());
        // The mount moves at 10 along +Z, equal to the Full Speed setting.
        Host.MountOf(rider).m_currentVel = new Vector3(0f, 0f, 10f);
        return rider;
    }

    /// <summary>
    /// Tests match the end of this name, for example "LanceCouched)".
    /// </summary>
    static string Pose(Player rider) => rider.m_animator.runtimeAnimatorController.name;

    static void Hold(Player rider, bool attack, int frames)
    {
        // Each step sets the controls and advances 0.1 s, so n frames span n/10 seconds; the same
        // flag goes to both attack inputs.
        for (var i = 0; i < frames; i++)
        {
            rider.SetControls(Vector3.zero, attack, attack, false, false, false, false);
            Prefabs.Frame(0.1f, rider);
        }
    }

    [Fact]
    public void Attack_couches_the_lance_over_the_lowering_time_and_raises_it_on_release_without_a_swing()
    {
        var rider = Lancer();
        Hold(rider, true, 1);
        Assert.EndsWith("LanceLower)", Pose(rider));
        // After one held frame the lance is lowering, and after six frames (0.6 s) it is couched,
        // so the lowering time lies between 0.1 and 0.6 s.
        Hold(rider, true, 5);
        Assert.EndsWith("LanceCouched)", Pose(rider));
        Assert.False(rider.InAttack());

        Hold(rider, false, 1);
        Assert.EndsWith("LanceRaise)", Pose(rider));
        Hold(rider, false, 5);
        Assert.EndsWith("mounted Lance)", Pose(rider));
    }

    [Fact]
    public void A_couched_lance_at_speed_strikes_an_enemy_once_per_interval_and_spares_tames()
    {
        var rider = Lancer();
        // The enemy stands 0.7 m right, 2.5 m ahead and 2.5 m up, in the lance's path; the tamed
        // wolf stands 0.3 m nearer on the same line.
        var enemy = Prefabs.Creature("Greydwarf", Character.Faction.ForestMonsters, new Vector3(0.7f, 2.5f, 2.5f));
        var wolf = Prefabs.Creature("Wolf", Character.Faction.ForestMonsters, new Vector3(0.7f, 2.5f, 2.2f));
        wolf.m_tamed = true;

        // Six frames couch the lance and strike once (90). Five more frames stay within the 1 s
        // hit interval, so there is no second hit. The next six frames pass the interval and
        // strike again (80).
        Hold(rider, true, 6);
        Assert.Equal(90f, enemy.m_health);
        Hold(rider, true, 5);
        Assert.Equal(90f, enemy.m_health);
        Hold(rider, true, 6);
        Assert.Equal(80f, enemy.m_health);
        // Neither the tamed wolf nor the rider's own mount is hurt.
        Assert.Equal(100f, wolf.m_health);
        Assert.Equal(100f, Host.MountOf(rider).m_health);

        // At 3, below Min Speed 4, eleven frames (1.1 s, longer than one interval) pass without a
        // strike.
        Host.MountOf(rider).m_currentVel = new Vector3(0f, 0f, 3f);
        Hold(rider, true, 11);
        Assert.Equal(80f, enemy.m_health);
    }

    [Fact]
    public void A_PvP_rider_struck_hard_enough_is_unhorsed_and_pushed()
    {
        var rider = Lancer();
        var other = Prefabs.Player("Other");
        var mount = Prefabs.Tame("Lox(Clone)");
        // The other player's mount is 50 m away, so only the copy stands in reach.
        mount.transform.position = new Vector3(0.7f, 0f, 50f);
        Prefabs.Mount(other, mount);
        // This peer's copy of the other peer's rider stands where the lance strikes.
        var copy = Prefabs.Player("Other", other.m_nview.GetZDO());
        copy.transform.position = new Vector3(0.7f, 2f, 2.5f);
        rider.m_pvp = other.m_pvp = copy.m_pvp = true;

        Hold(rider, true, 6);
        Assert.False(other.IsAttached());
        // The copy shares the other player's ZDO; the unhorsing, push and damage show up on the
        // other player, while the copy keeps 100 health.
        Assert.Equal(12f, other.m_pushForce.magnitude, 2);
        Assert.True(other.m_health < 100f);
        Assert.Equal(100f, copy.m_health);
    }

    [Fact]
    public void Spent_stamina_raises_the_lance_until_the_button_is_let_go()
    {
        // A drain of 50 against 20 stamina ends the couch: after ten held frames the lance is back
        // in the plain mounted pose, though the input is still held.
        s_drain.Value = 50f;
        var rider = Lancer();
        rider.m_stamina = 20f;
        Hold(rider, true, 10);
        Assert.EndsWith("mounted Lance)", Pose(rider));

        rider.m_stamina = 100f;
        // One released frame re-arms couching, and the next held frame starts lowering again.
        Hold(rider, false, 1);
        Hold(rider, true, 1);
        Assert.EndsWith("LanceLower)", Pose(rider));
    }

    [Fact]
    public void On_foot_the_charge_clip_replaces_the_leap_and_hits_each_target_once_until_the_stab_lands()
    {
        var player = Prefabs.Player();
        player.EquipItem(Lance());
        Host.Frames(1, player);
        // Equipping the lance on foot puts the charge clip into the leap slot of the override
        // controller.
        Assert.Equal("Lance_Charge", ((AnimatorOverrideController)player.m_animator.runtimeAnimatorController)["Knife JumpAttack"].name);

        var enemy = Prefabs.Creature("Greydwarf", Character.Faction.ForestMonsters, new Vector3(0.7f, 0.5f, 2.3f));
        // The third input starts the on-foot charge; within three frames the enemy in its path
        // drops to 80.
        player.SetControls(Vector3.zero, false, false, true, false, false, false);
        Host.Frames(1, player);
        player.SetControls(Vector3.zero, false, false, false, false, false, false);
        Host.Frames(2, player);
        Assert.Equal(80f, enemy.m_health);

        // After the stab's trigger fires, a creature that appears in the same spot is not hit, so
        // the charge's hits end at the trigger.
        player.m_currentAttack.OnAttackTrigger();
        var late = Prefabs.Creature("Neck", Character.Faction.ForestMonsters, new Vector3(0.7f, 0.5f, 2.3f));
        Host.Frames(1, player);
        Assert.Equal(100f, late.m_health);
    }
}

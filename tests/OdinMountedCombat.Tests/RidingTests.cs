/*
 * Checks how the rider's animator is driven on a mount. Mounting swaps in an override controller
 * whose mounted clips follow the held posture, and getting off restores the game's own controller
 * object. A remote peer follows the owner through the shared ZDO. The tests also cover the ride
 * state handing over to bow aim and blocking and back, other mounts' attach booleans redirected to
 * the lox seat, and a seats-file flag that keeps a tame's own riding animation. Hiding the cape
 * while riding, and setting a trigger again when it arrives under another controller, are checked
 * too.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class RidingTests
{
    public RidingTests() => Host.Reset();

    /// <summary>
    /// Fails the test unless the animator carries an override controller, then returns it so slots
    /// can be looked up by clip name.
    /// </summary>
    static AnimatorOverrideController Controller(Player player) =>
        Assert.IsType<AnimatorOverrideController>(player.m_animator.runtimeAnimatorController);

    [Fact]
    public void Mounting_a_Lox_plays_the_mounted_clips_of_the_posture_and_getting_off_restores_the_game_controller()
    {
        var rider = Host.Rider();
        Assert.Equal("Mounted_Attack1_2", Controller(rider)["Attack1"].name);
        Assert.Equal("Mounted_Riding_Idle_1H", Controller(rider)["Riding_Idle"].name);

        // Setting statei to 4 switches the idle clip to the shield variant, while the animator
        // keeps the integer and stays in RideLox.
        rider.m_zanim.SetInt("statei", 4);
        Host.Frames(1, rider);
        Assert.Equal("Mounted_Riding_Idle_Shield", Controller(rider)["Riding_Idle"].name);
        Assert.Equal(4, rider.m_animator.GetInteger("statei"));
        Assert.Equal(Host.Hash("RideLox"), Host.State(rider));

        rider.AttachStop();
        Host.Frames(1, rider);
        // Getting off puts back the very same controller object, and the statei value carries
        // across the swap.
        Assert.Same(Prefabs.PlayerController, rider.m_animator.runtimeAnimatorController);
        Assert.Equal(4, rider.m_animator.GetInteger("statei"));
    }

    [Fact]
    public void A_remote_peer_follows_the_owners_ZDO()
    {
        var owner = Host.Rider();
        // Passing the owner's ZDO makes this player a second view of the owner's rider; it takes
        // the same controller object and the seat's hip offset of z 0.1.
        var remote = Prefabs.Player("Remote", owner.m_nview.GetZDO());
        remote.m_zanim.SetInt("statei", 1);
        Host.Frames(1, remote);
        Assert.Same(owner.m_animator.runtimeAnimatorController, remote.m_animator.runtimeAnimatorController);
        Assert.Equal(0.1f, remote.m_animator.GetBoneTransform(HumanBodyBones.Hips).position.z, 2);

        owner.AttachStop();
        // Stepping both players in one frame lets the owner's dismount reach the remote.
        Host.Frames(1, owner, remote);
        Assert.Same(Prefabs.PlayerController, remote.m_animator.runtimeAnimatorController);
    }

    [Fact]
    public void In_the_ride_state_bow_and_block_take_over_and_an_ending_attack_goes_back_to_the_seat()
    {
        var rider = Host.Rider();
        // While aiming, the bow aim state plays and attach_lox is held off.
        rider.m_zanim.SetBool("bow_aim", true);
        Host.Frames(2, rider);
        Assert.Equal(Host.Hash("bow aim"), Host.State(rider));
        Assert.False(rider.m_animator.GetBool("attach_lox"));

        rider.m_zanim.SetBool("bow_aim", false);
        // Fading to Movement ends the aim: the next frame returns to RideLox, and one frame later
        // attach_lox is set again.
        rider.m_animator.CrossFadeInFixedTime(Host.Hash("Movement"), 0.2f, 0);
        Host.Frames(1, rider);
        Assert.Equal(Host.Hash("RideLox"), Host.State(rider));
        Host.Frames(1, rider);
        Assert.True(rider.m_animator.GetBool("attach_lox"));

        // The last input raises the block: the state becomes one-handed blocking, and attach_lox
        // is cleared on the frame after.
        rider.SetControls(Vector3.zero, false, false, false, false, false, true);
        Host.Frames(1, rider);
        Assert.Equal(Host.Hash("One handed Blocking"), Host.State(rider));

        Host.Frames(1, rider);
        Assert.False(rider.m_animator.GetBool("attach_lox"));
        rider.AttachStop();
        // Getting off in mid-block queues a transition back to Movement.
        Assert.Equal(Host.Hash("Movement"), rider.m_animator.GetNextAnimatorStateInfo(0).fullPathHash);
    }

    [Fact]
    public void A_mount_with_its_own_attach_animation_is_redirected_to_the_lox_seat()
    {
        // The second argument names the mount's own attach boolean; it stays false and attach_lox
        // is set instead.
        var rider = Host.Rider("Moose(Clone)", "attach_horse");
        Assert.False(rider.m_animator.GetBool("attach_horse"));
        Assert.True(rider.m_animator.GetBool("attach_lox"));

        rider.AttachStop();
        Host.Frames(1, rider);
        Assert.False(rider.m_animator.GetBool("attach_lox"));
    }

    [Fact]
    public void A_tame_that_keeps_its_riding_animation_keeps_its_own_seat_and_holds_its_boolean_off_while_attacking()
    {
        // The seats file is edited on disk and restored in finally; the last wait shows the
        // original is read again and the horse stops counting as mounted.
        var original = File.ReadAllText(Host.SeatsPath);
        var rider = Host.Rider("Horse(Clone)", "attach_horse");
        try
        {
            File.WriteAllText(Host.SeatsPath, original + "\nHorse:\n  KeepRidingAnimation: true\n");
            Assert.True(Host.FramesUntil(() => Host.Mounted(rider), rider));
            // KeepRidingAnimation leaves the game's own clip in the Riding_Idle slot, while attack
            // slots still get the mounted clips.
            Assert.Equal("Riding_Idle", Controller(rider)["Riding_Idle"].name);
            Assert.Equal("Mounted_Attack1_2", Controller(rider)["Attack1"].name);
            Assert.True(rider.m_animator.GetBool("attach_horse"));

            // Attacking clears attach_horse within two frames; after a fade to Movement, the state
            // returns to RideHorse and the boolean is set again.
            rider.SetControls(Vector3.zero, true, false, false, false, false, false);
            Host.Frames(2, rider);
            Assert.False(rider.m_animator.GetBool("attach_horse"));
            rider.SetControls(Vector3.zero, false, false, false, false, false, false);
            rider.m_animator.CrossFadeInFixedTime(Host.Hash("Movement"), 0.2f, 0);
            Host.Frames(2, rider);
            Assert.Equal(Host.Hash("RideHorse"), Host.State(rider));
            Assert.True(rider.m_animator.GetBool("attach_horse"));
        }
        finally
        {
            File.WriteAllText(Host.SeatsPath, original);
        }
        Assert.True(Host.FramesUntil(() => !Host.Mounted(rider), rider));
    }

    [Fact]
    public void Riding_hides_the_cape_and_calms_cloth_until_Hide_Cape_is_off_or_the_rider_gets_off()
    {
        var rider = Host.Rider();
        // The cape is the first shoulder item instance; riding disables its renderer and scales
        // its cloth's world velocity to 0.25.
        var cape = rider.m_visEquipment.m_shoulderItemInstances[0];
        Assert.False(cape.GetComponent<Renderer>().enabled);
        Assert.Equal(0.25f, cape.GetComponent<Cloth>().worldVelocityScale);

        // The setting is read each frame: off shows the cape, on hides it again.
        Host.Setting("Mounted Combat", "Hide Cape", false);
        Host.Frames(1, rider);
        Assert.True(cape.GetComponent<Renderer>().enabled);

        Host.Setting("Mounted Combat", "Hide Cape", true);
        Host.Frames(1, rider);
        Assert.False(cape.GetComponent<Renderer>().enabled);
        // Getting off shows the cape and sets worldVelocityScale back to 1.
        rider.AttachStop();
        Host.Frames(1, rider);
        Assert.True(cape.GetComponent<Renderer>().enabled);
        Assert.Equal(1f, cape.GetComponent<Cloth>().worldVelocityScale);
    }

    [Fact]
    public void A_trigger_arriving_under_a_foreign_controller_is_set_again_on_ours()
    {
        var rider = Host.Rider();
        var ours = rider.m_animator.runtimeAnimatorController;
        // A fresh override is installed over the game controller before the trigger arrives. The
        // mod puts its own controller back and sets the trigger on it, so the swing is kept and
        // the ride state stays.
        rider.m_animator.runtimeAnimatorController = new AnimatorOverrideController(Prefabs.PlayerController);
        rider.m_zanim.SetTrigger("swing_longsword");
        Assert.Same(ours, rider.m_animator.runtimeAnimatorController);
        Assert.True(rider.m_animator.GetBool("swing_longsword"));
        Assert.Equal(Host.Hash("RideLox"), Host.State(rider));
    }
}

/*
 * Checks the rider's pose each frame: the seat places the hips and legs from the animated pose
 * without building up offsets, a ready sword turns the upper chest toward the look direction up to
 * the Ranged Turn Right limit, and a mounted rider loses foot IK and the head look. xUnit builds a
 * new instance per test, so Host.Reset in the constructor runs before each test.
 */
using UnityEngine;
using Xunit;

public class AimTests
{
    public AimTests() => Host.Reset();

    /// <summary>
    /// Yaw of the bone's forward vector about the vertical axis, in degrees: Atan2(x, z) reads 0
    /// along +Z and grows toward +X, so a look of Euler(0, 60, 0) reads 60.
    /// </summary>
    static float Yaw(Transform bone) => Mathf.Atan2((bone.rotation * Vector3.forward).x, (bone.rotation * Vector3.forward).z) * Mathf.Rad2Deg;

    [Fact]
    public void The_seat_moves_the_hips_and_legs_from_the_animated_pose_every_frame_without_drift()
    {
        var rider = Host.Rider();
        var hips = rider.m_animator.GetBoneTransform(HumanBodyBones.Hips);
        var thigh = rider.m_animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
        Assert.True(hips.position == new Vector3(0f, 3f, 0.1f));
        var fitted = thigh.rotation;
        Assert.True(Quaternion.Angle(fitted, Quaternion.identity) > 40f);

        // Three more frames leave both values exactly equal, so each frame starts from the
        // animated pose and does not add to the last frame's offset.
        Host.Frames(3, rider);
        Assert.True(hips.position == new Vector3(0f, 3f, 0.1f));
        Assert.True(thigh.rotation == fitted);
    }

    [Fact]
    public void A_ready_sword_turns_the_upper_body_toward_the_look_within_Ranged_Turn_Right()
    {
        var rider = Host.Rider();
        var upperChest = rider.m_animator.GetBoneTransform(HumanBodyBones.UpperChest);
        rider.m_lookDir = Quaternion.Euler(0f, 60f, 0f) * Vector3.forward;
        Host.Frames(12, rider);
        Assert.Equal(60f, Yaw(upperChest), 1);

        // With the limit lowered to 30, the 60-degree look is clamped, and two frames are enough
        // for the chest to settle at 30.
        Host.Setting("Mounted Combat", "Ranged Turn Right", 30f);
        Host.Frames(2, rider);
        Assert.Equal(30f, Yaw(upperChest), 1);
    }

    [Fact]
    public void Mounted_feet_are_not_planted_and_the_head_look_gives_way_to_the_aim()
    {
        var walker = Prefabs.Player();
        Host.Frames(1, walker);
        Assert.Equal(1f, walker.m_animator.GetIKPositionWeight(AvatarIKGoal.LeftFoot));

        var rider = Host.Rider();
        Assert.Equal(0f, rider.m_animator.GetIKPositionWeight(AvatarIKGoal.LeftFoot));
        Assert.Equal(0f, rider.m_animator.GetIKRotationWeight(AvatarIKGoal.RightFoot));
        // The look-at weight fades out rather than dropping at once: below 0.5 right after
        // mounting and 0 after twelve frames.
        Assert.True(rider.m_animator.lookAtWeight < 0.5f);
        Host.Frames(12, rider);
        Assert.Equal(0f, rider.m_animator.lookAtWeight);
    }
}

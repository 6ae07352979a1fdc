/*
 * Checks the seats file. At start, an old-format file is rewritten with a version header, its
 * values are kept and the old text is saved beside it as .bak. MountSeatsFile.Parse reads
 * per-mount blocks leniently and logs bad lines by number. Saved edits and API registrations
 * decide which tames ride with mounted combat.
 */
using System.IO;
using System.Linq;
using OdinMountedCombat;
using UnityEngine;
using Xunit;

public class SeatsTests
{
    public SeatsTests() => Host.Reset();

    [Fact]
    public void An_old_file_is_upgraded_at_start_keeping_its_values_and_a_bak()
    {
        Assert.Equal(Host.OldSeats, File.ReadAllText(Host.SeatsPath + ".bak"));
        var text = File.ReadAllText(Host.SeatsPath);
        Assert.StartsWith("# Odin Mounted Combat mount seats v1\n", text);
        var seats = MountSeatsFile.Parse(text);
        // Values from the old file survive the upgrade, and Asksvin is present afterwards.
        Assert.Equal(0.2f, seats["Wolf"].SeatHeight);
        Assert.Equal(0.5f, seats["Wolf"].MeleeReach);
        Assert.Equal(-41.4f, seats["Lox"].ThighsDown);
        Assert.Equal(0.47f, seats["Moose"].SeatForward);
        Assert.True(seats.ContainsKey("Asksvin"));
    }

    [Fact]
    public void A_saved_edit_changes_at_once_which_tames_ride_with_mounted_combat()
    {
        var original = File.ReadAllText(Host.SeatsPath);
        var rider = Host.Rider("Troll(Clone)");
        Assert.False(Host.Mounted(rider));
        // A forced collection and finalizer run before the save shows the reload still fires
        // afterwards.
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        try
        {
            // Adding a Troll block makes the troll count as mounted within some frames; restoring
            // the file takes that back.
            File.WriteAllText(Host.SeatsPath, original + "\nTroll:\n  SeatHeight: 0.1\n");
            Assert.True(Host.FramesUntil(() => Host.Mounted(rider), rider));
        }
        finally
        {
            File.WriteAllText(Host.SeatsPath, original);
        }
        Assert.True(Host.FramesUntil(() => !Host.Mounted(rider), rider));
    }

    [Fact]
    public void Parse_reads_comments_quotes_flags_and_repeats_and_warns_of_bad_lines_by_number()
    {
        var seats = MountSeatsFile.Parse(
            "# a comment\n" +
            "\"Quoted Mount\":  # named in quotes\n" +
            "  Seat_Height: 0.5\n" +
            "  LegsOut: 0,5\n" +
            "  keep riding animation: yes\n" +
            "Bad Name: 3\n" +
            "  MeleeReach: 9\n" +
            "Twice:\n" +
            "  PickupReach: 5\n" +
            "  KeepRidingAnimation: maybe\n" +
            "Twice:\n" +
            "  MeleeReach: 1\n");

        // The quoted name is read without its quotes or trailing comment. "Bad Name: 3" is not a
        // block, and its indented line is dropped. The second "Twice" block replaces the first.
        Assert.Equal(new[] { "Quoted Mount", "Twice" }, seats.Keys.OrderBy(k => k));
        var quoted = seats["Quoted Mount"];
        // Seat_Height matches SeatHeight, so underscores, spaces and case in keys are ignored, and
        // "yes" reads as true.
        Assert.Equal(0.5f, quoted.SeatHeight);
        Assert.Equal(0f, quoted.LegsOut);
        Assert.True(quoted.KeepRidingAnimation);
        // MeleeReach 9 under the bad header did not fall through to Quoted Mount.
        Assert.Equal(0f, quoted.MeleeReach);
        Assert.Equal(0f, seats["Twice"].PickupReach);
        Assert.Equal(1f, seats["Twice"].MeleeReach);
        Assert.False(seats["Twice"].KeepRidingAnimation);
        Assert.Contains(Host.Log, l => l.Contains("line 4:"));
        Assert.Contains(Host.Log, l => l.Contains("line 6:"));
        Assert.Contains(Host.Log, l => l.Contains("line 10:") && l.Contains("maybe"));
        Assert.Equal(3, Host.Log.Count);
    }

    [Fact]
    public void RegisterMount_adds_a_tame_the_file_lacks_and_loses_a_name_the_file_has()
    {
        // Hare is not in the file, so registering it makes a Hare rider count as mounted.
        OdinMountedCombatApi.RegisterMount("Hare", 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
        OdinMountedCombatApi.RegisterMount("Lox", 0f, 0f, 0f, 0f, 5f, 0f, 0f, 0f, 0f, 0f);
        Assert.True(Host.Mounted(Host.Rider("Hare(Clone)")));

        // The Lox call passes a nonzero value, yet the Lox seat still puts the hips at y 3 and z
        // 0.1, so the file's Lox entry wins.
        var hips = Host.Rider().m_animator.GetBoneTransform(HumanBodyBones.Hips);
        Assert.Equal(3f, hips.position.y, 2);
        Assert.Equal(0.1f, hips.position.z, 2);
    }
}

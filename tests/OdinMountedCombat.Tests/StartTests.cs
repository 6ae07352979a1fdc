/*
 * Checks the plug-in's start-up: every config entry is bound, with the lock, fifteen Mounted
 * Combat entries, an on/off entry for each weapon family and a reach entry only for melee
 * families. It also checks that every family is available, the seats file holds the base mounts,
 * and a default rider counts as mounted.
 */
using System.IO;
using System.Linq;
using OdinMountedCombat;
using Xunit;

public class StartTests
{
    public StartTests() => Host.Reset();

    [Fact]
    public void Start_binds_every_entry_loads_every_family_writes_the_seats_and_patches_the_game()
    {
        var keys = Host.Plugin.Config.Entries.Select(e => e.Definition.Section + "/" + e.Definition.Key).ToList();
        Assert.Contains("General/Lock Configuration", keys);
        Assert.Equal(15, keys.Count(k => k.StartsWith("Mounted Combat/")));
        foreach (var family in MountedAttacks.Families)
        {
            Assert.Contains("Weapons/" + family.Name, keys);
            Assert.Equal(family.Melee, keys.Contains("Weapons/" + family.Name + " Reach"));
            Assert.True(family.Available, family.Name);
        }

        var seats = File.ReadAllText(Host.SeatsPath);
        foreach (var mount in new[] { "\nLox:", "\nMoose:", "\nAsksvin:" }) Assert.Contains(mount, seats);

        Assert.True(Host.Mounted(Host.Rider()));
    }
}

// Starts the plug-in once per test run as the loader does (the config folder, then Awake) and wakes the start
// screen; before each test the world is emptied and every setting of the plug-in is back at its default.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using OdinMountedCombat;
using UnityEngine;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class Host
{
    public const string SeatsFile = "BranoMex.OdinMountedCombat.MountSeats.yml";

    /// <summary>As an older version wrote it: no version line, a blank Lox and a tame of its own.</summary>
    public const string OldSeats = "Lox:\n  LegsOut: 0\nWolf:\n  SeatHeight: 0.2\n  MeleeReach: 0.5\n";

    public static readonly string ConfigPath =
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "omc-" + Guid.NewGuid().ToString("N"))).FullName;
    public static string SeatsPath => Path.Combine(ConfigPath, SeatsFile);
    public static readonly List<string> Log = new();
    public static OdinMountedCombatPlugin Plugin;

    public static void Reset()
    {
        if (Plugin == null)
        {
            Logger.LogEvent += (_, e) => { lock (Log) Log.Add(e.Data.ToString()); };
            File.WriteAllText(SeatsPath, OldSeats);
            Paths.ConfigPath = ConfigPath;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<OdinMountedCombatPlugin>();
            new GameObject("StartGui").AddComponent<FejdStartup>();
        }
        foreach (var character in Character.s_characters.ToArray()) Object.Destroy(character.gameObject);
        foreach (var item in ItemDrop.s_instances.ToArray()) Object.Destroy(item.gameObject);
        foreach (var projectile in Projectile.s_instances.ToArray()) Object.Destroy(projectile.gameObject);
        foreach (var entry in Plugin.Config.Entries) entry.BoxedValue = entry.DefaultValue;
        Player.m_localPlayer = null;
        lock (Log) Log.Clear();
    }

    public static void Setting(string section, string key, object value) => Plugin.Config[section, key].BoxedValue = value;

    /// <summary>Whether the player's ZDO says it rides with mounted combat.</summary>
    public static bool Mounted(Player player) =>
        player.m_nview.GetZDO().GetBool("OdinMountedCombat_MountedAttacks".GetStableHashCode());

    public static Character MountOf(Player player) => ((Sadle)player.GetDoodadController()).GetCharacter();

    public static Player Rider(string tame = "Lox(Clone)", string attach = "attach_lox", ItemDrop.ItemData weapon = null)
    {
        var player = Prefabs.Player();
        Player.m_localPlayer = player;
        player.EquipItem(weapon ?? Prefabs.Sword());
        Prefabs.Mount(player, Prefabs.Tame(tame, attach));
        Frames(2, player);
        return player;
    }

    public static void Frames(int count, params Player[] players)
    {
        for (var i = 0; i < count; i++) Prefabs.Frame(0.02f, players);
    }

    /// <summary>Runs frames until the condition holds (a saved file reaches the game's thread), ten seconds at most.</summary>
    public static bool FramesUntil(Func<bool> done, params Player[] players)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); !done(); Thread.Sleep(20))
        {
            if (DateTime.UtcNow > end) return false;
            Prefabs.Frame(0.02f, players);
        }
        return true;
    }

    public static int State(Player player) => player.m_animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
    public static int Hash(string state) => Animator.StringToHash("Base Layer." + state);
}

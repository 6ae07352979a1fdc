/*
 * Loads, upgrades, watches and syncs an editable per-mount seat file, and registers the plugin's
 * settings. At startup Awake binds every setting through config<T>, which also hands each one to a
 * single shared ConfigSync. MountSeatsFile.Init then reads or creates the seat file, wraps its
 * text in a synced value, and passes that text to MountedAttacks.SetSeats now and whenever the
 * value changes. A file watcher feeds later edits back through AssignLocalValue, so a server's
 * edit reaches its clients while a connected client's edit is held aside. Parse turns text into
 * MountSeat objects and Block writes one back in the same layout, so an upgraded file reads back
 * the same.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace OdinMountedCombat;

// The editable seat fitting: one file next to the config, with every mount written out.
internal static class MountSeatsFile
{
    /// <summary>
    /// Also the watcher's filter in Init, so only this exact file name in the config folder
    /// triggers a reload.
    /// </summary>
    internal const string FileName = "BranoMex.OdinMountedCombat.MountSeats.yml";

    /// <summary>
    /// Init checks whether the file starts with this line; a file without it at the very start is
    /// treated as the old format and rewritten by UpgradeOld.
    /// </summary>
    private const string VersionLine = "# Odin Mounted Combat mount seats v1";

    /// <summary>
    /// Written at the top of every new or upgraded file. Every line starts with '#', so Parse skips
    /// all of it, including the commented example block.
    /// </summary>
    private const string Header =
        "# Odin Mounted Combat mount seats v1\n" +
        "# Rideable tames with mounted combat. Add a block to add a tame, delete one to remove it.\n" +
        "#\n" +
        "#   LegsOut      degrees, legs spread out\n" +
        "#   ThighsDown   degrees, thighs swing down\n" +
        "#   KneeBend     degrees, knees bend more\n" +
        "#   FeetOut      degrees, lower legs swing out\n" +
        "#   SeatHeight   meters, sit higher\n" +
        "#   SeatForward  meters, sit further forward\n" +
        "#   SeatTilt     degrees, whole rider tips forward\n" +
        "#   LeanForward  degrees, upper body leans forward\n" +
        "#   MeleeReach   meters, extra melee reach\n" +
        "#   PickupReach  meters, extra pickup reach\n" +
        "#   KeepRidingAnimation  true = keep the tame's own riding animation (attacks still work; only the reach values are used)\n" +
        "#\n" +
        "# Example (OdinBear): remove the '#' to use it.\n" +
        "#MidgardBear:\n" +
        "#  LegsOut: 14\n" +
        "#  ThighsDown: 0\n" +
        "#  KneeBend: 0\n" +
        "#  FeetOut: 0\n" +
        "#  SeatHeight: 0\n" +
        "#  SeatForward: 0.16\n" +
        "#  SeatTilt: 0\n" +
        "#  LeanForward: 0\n" +
        "#  MeleeReach: 0.25\n" +
        "#  PickupReach: 0.25\n";

    /// <summary>
    /// Seeds a new file and fills in mounts that an upgraded file lacks. It starts with a blank
    /// line so it can follow Header directly, just as each Block does.
    /// </summary>
    private const string DefaultBlocks =
        "\n" +
        "Lox:\n" +
        "  LegsOut: 11\n" +
        "  ThighsDown: -41.4\n" +
        "  KneeBend: 0\n" +
        "  FeetOut: 0\n" +
        "  SeatHeight: 0\n" +
        "  SeatForward: 0.1\n" +
        "  SeatTilt: 0\n" +
        "  LeanForward: 0\n" +
        "  MeleeReach: 1\n" +
        "  PickupReach: 1\n" +
        "  KeepRidingAnimation: false\n" +
        "\n" +
        "Moose:\n" +
        "  LegsOut: 27\n" +
        "  ThighsDown: -1.8\n" +
        "  KneeBend: 0\n" +
        "  FeetOut: 0\n" +
        "  SeatHeight: 0.06\n" +
        "  SeatForward: 0.47\n" +
        "  SeatTilt: 0\n" +
        "  LeanForward: 11.9\n" +
        "  MeleeReach: 0.75\n" +
        "  PickupReach: 0.75\n" +
        "  KeepRidingAnimation: false\n" +
        "\n" +
        "Asksvin:\n" +
        "  LegsOut: 14\n" +
        "  ThighsDown: 0\n" +
        "  KneeBend: 0\n" +
        "  FeetOut: 0\n" +
        "  SeatHeight: 0.06\n" +
        "  SeatForward: 0.49\n" +
        "  SeatTilt: 0\n" +
        "  LeanForward: 0\n" +
        "  MeleeReach: 0\n" +
        "  PickupReach: 0\n" +
        "  KeepRidingAnimation: false\n";

    private const string DefaultText = Header + DefaultBlocks;

    /// <summary>
    /// Holds the raw file text rather than parsed seats; MountedAttacks.SetSeats receives that text
    /// on every change. Created in Init, so Reload does nothing before then.
    /// </summary>
    private static CustomSyncedValue<string> s_synced;
    /// <summary>
    /// Kept in a static field so the watcher stays referenced for the plugin's life.
    /// </summary>
    private static System.IO.FileSystemWatcher s_watcher;
    private static string FilePath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, FileName);
    private static BepInEx.Logging.ManualLogSource s_logger;

    // Like the other pieces: the config syncs it to the clients, and the file loads again the moment it changes.
    internal static void Init(ConfigSync configSync, BepInEx.Logging.ManualLogSource logger)
    {
        s_logger = logger;
        // Stays the default if the file can't be created or read, so the game still starts with
        // the built-in mounts.
        var text = DefaultText;
        try
        {
            // A missing file is created from the defaults; text already holds them, so nothing is
            // read back.
            if (!System.IO.File.Exists(FilePath))
                System.IO.File.WriteAllText(FilePath, DefaultText);
            else
            {
                text = System.IO.File.ReadAllText(FilePath);
                // The new layout starts with exactly VersionLine, so anything else at the start,
                // even a leading blank line, goes through UpgradeOld.
                if (!text.StartsWith(VersionLine))
                    text = UpgradeOld(text);
            }
        }
        catch (System.Exception e)
        {
            logger.LogError($"Couldn't read or create {FileName}: {e.Message}. Using the default seats.");
        }

        // The identifier pairs this value with the one on the other side of the connection, so it
        // must match between server and clients. On a server or in single player this side owns
        // the value; a connected client receives the server's text instead.
        s_synced = new CustomSyncedValue<string>(configSync, "OdinMountedCombat MountSeats", text);
        // The constructor set the value before this subscription existed, so the next line passes
        // the starting text by hand.
        s_synced.ValueChanged += () => MountedAttacks.SetSeats(s_synced.Value);
        MountedAttacks.SetSeats(s_synced.Value);

        var watcher = s_watcher = new System.IO.FileSystemWatcher(BepInEx.Paths.ConfigPath, FileName);
        watcher.Changed += Reload;
        watcher.Created += Reload;
        watcher.Renamed += Reload;
        // Routes the watcher's events through BepInEx's synchronizing object instead of running
        // Reload straight on the watcher's own thread.
        watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
        // Events start only after the handlers and the synchronizing object are set.
        watcher.EnableRaisingEvents = true;
    }

    // A file from the old format keeps its numbers: everything in it stays, and every mount it's missing (they're
    // newer than the file) is filled in with the defaults. The old file is kept next to it as a .bak.
    private static string UpgradeOld(string old)
    {
        // The old text is parsed with the same rules as the new format; unreadable lines are
        // logged and skipped.
        var seats = Parse(old);
        var defaults = Parse(DefaultBlocks);
        // Example: an old file holding only a Lox block with LegsOut: 11 keeps that Lox and gains
        // Moose and Asksvin from the defaults. A default mount whose block IsBlank reports as
        // blank is replaced as well.
        foreach (var pair in defaults)
            if (!seats.TryGetValue(pair.Key, out var seat) || IsBlank(seat))
                seats[pair.Key] = pair.Value;

        // Every mount is written through Block and the text starts with Header, so the next load
        // passes the VersionLine check.
        var text = Header + string.Concat(seats.Values.Select(Block));
        // The copy overwrites any earlier .bak and happens before the rewrite, so the old text
        // survives if the write fails.
        System.IO.File.Copy(FilePath, FilePath + ".bak", true);
        System.IO.File.WriteAllText(FilePath, text);
        s_logger?.LogInfo($"Updated {FileName} to the new layout (the old file is {FileName}.bak).");
        return text;
    }

    /// <summary>
    /// Decides whether an upgraded file's block gives way to the default: it is false as soon as
    /// Adjusts is set or either reach is non-zero.
    /// </summary>
    private static bool IsBlank(MountedAttacks.MountSeat s) => !s.Adjusts && s.MeleeReach == 0 && s.PickupReach == 0;

    /// <summary>
    /// Writes one mount in the layout Parse reads, with every number going through FormatNumber.
    /// With KeepRidingAnimation false, the eight fitting rows come first, then both reaches, then
    /// the flag. With it true, the flag comes first, then the reaches, then the fitting rows
    /// commented out.
    /// </summary>
    private static string Block(MountedAttacks.MountSeat s)
    {
        string[] rows =
        {
            $"LegsOut: {FormatNumber(s.LegsOut)}", $"ThighsDown: {FormatNumber(s.ThighsDown)}", $"KneeBend: {FormatNumber(s.KneeBend)}",
            $"FeetOut: {FormatNumber(s.FeetOut)}", $"SeatHeight: {FormatNumber(s.SeatHeight)}", $"SeatForward: {FormatNumber(s.SeatForward)}",
            $"SeatTilt: {FormatNumber(s.SeatTilt)}", $"LeanForward: {FormatNumber(s.LeanForward)}",
        };
        // The empty first entry becomes the blank line between blocks once the lines are joined
        // with '\n'.
        var lines = new List<string> { "", $"{s.Name}:" };
        if (s.KeepRidingAnimation)
            lines.Add("  KeepRidingAnimation: true");
        else
            lines.AddRange(rows.Select(l => "  " + l));
        lines.Add($"  MeleeReach: {FormatNumber(s.MeleeReach)}");
        lines.Add($"  PickupReach: {FormatNumber(s.PickupReach)}");
        if (!s.KeepRidingAnimation)
            lines.Add("  KeepRidingAnimation: false");
        // The saddle fitting stays in the file while the riding animation is kept: switch the switch back and it's there.
        if (s.KeepRidingAnimation)
        {
            lines.Add("  # Seat fitting: only used with KeepRidingAnimation: false (then remove the # in front of these).");
            // Parse strips everything from the '#' on, so these rows load nothing while the flag
            // is true.
            lines.AddRange(rows.Select(l => "  #" + l));
        }
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// A deleted file is ignored and the last loaded seats stay. On a server or in single player
    /// the new text takes effect and is sent to clients; on a connected client it is kept aside as
    /// the local value until the client leaves.
    /// </summary>
    private static void Reload(object sender, System.IO.FileSystemEventArgs e)
    {
        if (s_synced == null || !System.IO.File.Exists(FilePath)) return;
        // A read that fails is logged, and the previous text stays in effect.
        try { s_synced.AssignLocalValue(System.IO.File.ReadAllText(FilePath)); }
        catch (System.Exception ex) { s_logger?.LogError($"Couldn't reload {FileName}: {ex.Message}"); }
    }

    // The format: "# ..." is a comment. Then a mount's name with a ":" at the end (any letters, spaces and _ inside
    // the name), nothing else on that line. Underneath it, one "SoAndSo: 2.5" per line, indented.
    internal static Dictionary<string, MountedAttacks.MountSeat> Parse(string text)
    {
        // Maps each mount name to its seat. A name seen twice starts over with a fresh seat, so
        // only the later block counts.
        var result = new Dictionary<string, MountedAttacks.MountSeat>();
        MountedAttacks.MountSeat current = null;
        // Counts lines from 1 for the warnings, with blank and comment lines included.
        var number = 0;
        foreach (var rawLine in text.Split('\n'))
        {
            number++;
            var hash = rawLine.IndexOf('#');
            // Everything from the first '#' on is dropped, even inside a value. TrimEnd also
            // removes the '\r' that a Windows line ending leaves after Split('\n').
            var content = (hash >= 0 ? rawLine.Substring(0, hash) : rawLine).TrimEnd();
            if (content.Trim().Length == 0) continue;
            // Any leading whitespace marks a setting line; how deep it is indented doesn't matter.
            var indented = char.IsWhiteSpace(content[0]);
            var colon = content.IndexOf(':');
            if (!indented)
            {
                // Surrounding quotes are dropped, so "Lox": and 'Lox': both give Lox.
                var name = (colon >= 0 ? content.Substring(0, colon) : content).Trim().Trim('"', '\'');
                // A name line with text after its colon, such as 'Lox: 5', is rejected. current is
                // cleared so that its indented settings aren't given to the previous mount.
                if (colon < 0 || name.Length == 0 || content.Substring(colon + 1).Trim().Length > 0)
                {
                    s_logger?.LogWarning($"{FileName} line {number}: expected a mount name like 'Lox:', got '{content.Trim()}'.");
                    current = null;
                    continue;
                }
                current = result[name] = new MountedAttacks.MountSeat(name);
                continue;
            }
            // Settings before the first valid name, or under a rejected one, are skipped without a
            // warning.
            if (current == null)
                continue;
            // Spaces and underscores are removed and case is ignored, so 'Seat_Height', 'seat
            // height' and 'SEATHEIGHT' all give seatheight. A line without a colon gets an empty
            // key and value and is reported as not being 'Key: number'.
            var key = colon >= 0 ? content.Substring(0, colon).Replace(" ", "").Replace("_", "").Trim().ToLowerInvariant() : "";
            var valueText = colon >= 0 ? content.Substring(colon + 1).Trim() : "";
            if (key == "keepridinganimation")
            {
                var flag = valueText.ToLowerInvariant();
                // Any word other than these three sets the flag to false; the check below only
                // adds a warning for words other than false, no and 0.
                current.KeepRidingAnimation = flag == "true" || flag == "yes" || flag == "1";
                if (!current.KeepRidingAnimation && flag != "false" && flag != "no" && flag != "0")
                    s_logger?.LogWarning($"{FileName} line {number}: KeepRidingAnimation is true or false, not '{valueText}'.");
                continue;
            }
            // Invariant culture, so '0.16' reads the same on every system and '0,16' is rejected.
            if (!float.TryParse(valueText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            {
                s_logger?.LogWarning($"{FileName} line {number}: '{content.Trim()}' isn't 'Key: number'.");
                continue;
            }
            switch (key)
            {
                case "legsout": current.LegsOut = value; break;
                case "thighsdown": current.ThighsDown = value; break;
                case "kneebend": current.KneeBend = value; break;
                case "feetout": current.FeetOut = value; break;
                case "seatheight": current.SeatHeight = value; break;
                case "seatforward": current.SeatForward = value; break;
                case "seattilt": current.SeatTilt = value; break;
                case "leanforward": current.LeanForward = value; break;
                case "meleereach": current.MeleeReach = value; break;
                case "pickupreach": current.PickupReach = value; break;
                // A valid number under an unknown key is still reported, together with the mount's
                // name.
                default: s_logger?.LogWarning($"{FileName} line {number}: unknown setting '{content.Trim()}' for {current.Name}."); break;
            }
        }
        return result;
    }

    /// <summary>
    /// At most three decimals with trailing zeros dropped, in invariant culture: 0.16 gives '0.16',
    /// 11 gives '11' and 0.12345 gives '0.123'.
    /// </summary>
    internal static string FormatNumber(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Soft dependencies only affect load order: when those plugins are installed, this one loads after
/// them.
/// </summary>
[BepInPlugin(ModGUID, ModName, ModVersion)]
[BepInDependency("Ygg.BetterRiding", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("balrond.astafaraios.BalrondAbsoluteOverhaul", BepInDependency.DependencyFlags.SoftDependency)]
public class OdinMountedCombatPlugin : BaseUnityPlugin
{
    internal const string ModName = "OdinMountedCombat";

    /// <summary>
    /// Also the minimum version that peers must run, because configSync below uses it for both
    /// values.
    /// </summary>
    internal const string ModVersion = "1.0.4";

    internal const string ModGUID = "BranoMex.OdinMountedCombat";

    private const string BundleName = "odinmountedcombat";

    /// <summary>
    /// One shared instance for the whole plugin; MountSeatsFile.Init registers its custom value on
    /// it. With MinimumRequiredVersion equal to CurrentVersion, a peer on an older version is
    /// turned away when it joins.
    /// </summary>
    private static readonly ConfigSync configSync = new ConfigSync(ModGUID)
        { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

    /// <summary>
    /// Registered as the locking entry: while it is On, a connected client that isn't an admin
    /// can't change synced settings.
    /// </summary>
    private static ConfigEntry<Toggle> serverConfigLocked = null;

    // Every key syncs from the server unless synchronizedSetting is false.
    private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
    {
        // Binding creates or reads the entry in this plugin's config file. Registering it with
        // configSync adds the read-only tag and hooks the entry's change event.
        var configEntry = Config.Bind(group, name, value, description);
        var syncedConfigEntry = configSync.AddConfigEntry(configEntry);
        // An entry set to false is never sent or accepted, so each player keeps their own value.
        syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

        return configEntry;
    }

    private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true) => config(group, name, value, new ConfigDescription(description), synchronizedSetting);

    public void Awake()
    {
        // Bound first and then made the locking entry, so AddLockingConfigEntry finds it already
        // registered instead of adding it twice.
        serverConfigLocked = config("General", "Lock Configuration", Toggle.On, "If on, the configuration is locked and can be changed by server admins only.");
        configSync.AddLockingConfigEntry(serverConfigLocked);

        MountedAttacks.Enabled = config("Mounted Combat", "Enable", true,
            new ConfigDescription("Lets riders attack from the saddle of the mounts in BranoMex.OdinMountedCombat.MountSeats.yml (and an Odin Horse, with OdinHorse installed) instead of dismounting. Which weapons is set under [Weapons]."));
        MountedAttacks.BowTurnLeft = config("Mounted Combat", "Ranged Turn Left", 90f,
            new ConfigDescription("How far (degrees) a rider can turn their waist to the left to aim a bow, crossbow or staff from the saddle. Shots and spells can't go past this.", new AcceptableValueRange<float>(0f, 150f)));
        MountedAttacks.BowTurnRight = config("Mounted Combat", "Ranged Turn Right", 90f,
            new ConfigDescription("How far (degrees) a rider can turn their waist to the right to aim a bow, crossbow or staff from the saddle (the harder side for a bow, held in the left hand). Shots and spells can't go past this.", new AcceptableValueRange<float>(0f, 150f)));
        MountedAttacks.BowPitch = config("Mounted Combat", "Ranged Aim Up Down", 40f,
            new ConfigDescription("How far (degrees) a rider can lean to aim a bow, crossbow or staff up or down from the saddle.", new AcceptableValueRange<float>(0f, 80f)));
        MountedAttacks.MeleeTurn = config("Mounted Combat", "Melee Turn", 1f,
            new ConfigDescription("How far a rider's upper body turns with the cursor while holding a sword, axe, mace, spear or shield, and during those attacks, as a share of the turn limits (0 = stays facing ahead, 1 = the full Ranged Turn Left/Right). Hits always follow the aim within the turn limits.", new AcceptableValueRange<float>(0f, 1f)));
        MountedAttacks.ThrowTurn = config("Mounted Combat", "Throw Turn", 1f,
            new ConfigDescription("Share of the ranged turn a rider uses to throw a spear: the waist turns this far toward the aim and the spear flies that way (0 = always straight ahead, 1 = as far as a bow or staff).", new AcceptableValueRange<float>(0f, 1f)));
        // This entry, Aim Blend Time and Hide Cape pass false, so each player keeps their own
        // value even on a locked server.
        MountedAttacks.BodyTurnSpeed = config("Mounted Combat", "Body Turn Speed", 0f,
            new ConfigDescription("How fast (degrees per second) your rider's upper body follows the cursor. 0 = instantly. Lower values feel heavier.", new AcceptableValueRange<float>(0f, 1080f)), false);
        MountedAttacks.AimBlendTime = config("Mounted Combat", "Aim Blend Time", 0.17f,
            new ConfigDescription("Seconds the upper body takes to ease into or out of following the cursor, e.g. when drawing a weapon or putting it away. 0 = instantly.", new AcceptableValueRange<float>(0f, 1f)), false);
        MountedAttacks.MeleeReachBonus = config("Mounted Combat", "Melee Reach Bonus", 1f,
            new ConfigDescription("Extra reach (meters) for melee attacks from the saddle, which start about 2m up at the weapon hand.", new AcceptableValueRange<float>(0f, 3f)));
        MountedAttacks.MeleeAimDown = config("Mounted Combat", "Melee Aim Down", 70f,
            new ConfigDescription("How far below the horizon (degrees) melee attacks from the saddle can hit, to reach things at the horse's feet.", new AcceptableValueRange<float>(0f, 89f)));
        MountedAttacks.MeleeAimUp = config("Mounted Combat", "Melee Aim Up", 45f,
            new ConfigDescription("How far above the horizon (degrees) melee attacks from the saddle can hit.", new AcceptableValueRange<float>(0f, 89f)));
        MountedAttacks.PickupReach = config("Mounted Combat", "Mounted Pickup Reach", 1.5f,
            new ConfigDescription("Extra auto-pickup reach (meters) while riding, since the saddle lifts you above the items on the ground.", new AcceptableValueRange<float>(0f, 4f)));
        MountedAttacks.HideCape = config("Mounted Combat", "Hide Cape", true,
            new ConfigDescription("Hides capes on riders while they ride a mount with mounted combat (on your screen only). Shown capes are always calmed while riding."), false);
        MountedAttacks.PlayerDamageTaken = config("Mounted Combat", "Player Damage Taken While Mounted", 1f,
            new ConfigDescription("Multiplier for damage a player takes while riding a mount with mounted combat (1 = normal, 1.25 = 25% more, 0.8 = 20% less). Applied before resistances, blocking and armor.", new AcceptableValueRange<float>(0f, 5f)));
        MountedAttacks.MountDamageTaken = config("Mounted Combat", "Mount Damage Taken While Mounted", 1f,
            new ConfigDescription("Multiplier for damage a mount takes while someone is riding it (1 = normal, 1.25 = 25% more, 0.8 = 20% less).", new AcceptableValueRange<float>(0f, 5f)));

        // Which weapon kinds can attack from the saddle, and how many more meters each can hit.
        foreach (var family in MountedAttacks.Families)
        {
            // Each family gets an on/off entry under its own name in [Weapons]; only melee
            // families also get a ' Reach' entry.
            family.Enabled = config("Weapons", family.Name, true,
                $"Mounted attacks with {family.Description}. Off: attacking with them dismounts, as in vanilla.");
            if (family.Melee)
                family.Reach = config("Weapons", family.Name + " Reach", family.DefaultReach,
                    new ConfigDescription($"Extra reach (meters) for {family.Description} from the saddle, on top of Melee Reach Bonus.", new AcceptableValueRange<float>(0f, 3f)));
        }

        // Runs after every setting is bound and before patching. It already passes the seats to
        // MountedAttacks.SetSeats before MountedAttacks.Init runs.
        MountSeatsFile.Init(configSync, Logger);
        // Receives null when the bundle isn't embedded.
        MountedAttacks.Init(LoadBundle(), Logger);
        var harmony = new Harmony(ModGUID);
        // Applies every Harmony patch class in this assembly; the instance is stored only after
        // that.
        harmony.PatchAll(Assembly.GetExecutingAssembly());
        MountedAttacks.Harmony = harmony;
    }

    private AssetBundle LoadBundle()
    {
        // The resource name is written out here and isn't built from BundleName, so changing
        // BundleName doesn't change the lookup.
        // The bundle reads its assets from the stream, so the stream stays open for the bundle's life.
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("OdinMountedCombat.assets.odinmountedcombat");
        // GetManifestResourceStream returns null when no resource has that name.
        if (stream == null)
        {
            Logger.LogWarning($"The {BundleName} bundle isn't embedded in this build: no mounted clips.");
            return null;
        }
        return AssetBundle.LoadFromStream(stream);
    }

    #region ConfigurationManager

    /// <summary>
    /// Stored as 1 or 0, and ConfigSync.IsLocked reads it through IConvertible: On locks, Off
    /// unlocks.
    /// </summary>
    private enum Toggle
    {
        On = 1,
        Off = 0,
    }

    #endregion
}

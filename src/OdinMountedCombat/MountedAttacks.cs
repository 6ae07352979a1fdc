/*
 * Lets a player fight from the saddle of a mount. Each frame, a Player.Update postfix (Tick) swaps
 * the rider's animator to a cached override controller. Its clips come from an asset bundle and
 * are chosen by weapon posture or lance stage, and Tick keeps the seated state held off while
 * attacks, aims and blocks play. After animation runs, a late-update postfix restores the animated
 * pose, applies the mount's seat offsets and twists the spine toward the clamped look direction.
 * Harmony patches on input, aim, projectile spawn, melee range, pickup range and damage make those
 * attacks work while attached. The owner writes mounted, seat and ride hashes to the ZDO, so
 * remote peers rebuild the same pose from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace OdinMountedCombat
{
    /// <summary>
    /// All state is static. Per-player and per-saddle data sits in ConditionalWeakTables, so an
    /// entry disappears along with the object it describes.
    /// </summary>
    internal static class MountedAttacks
    {
        #region Settings

        // Turn limits for aiming from the saddle, in degrees, and the multipliers melee and
        // throws apply to them.
        internal static ConfigEntry<bool>  Enabled;
        /// <summary>
        /// ClampAim clamps every mounted aim ray with these: yaw in degrees between -BowTurnLeft
        /// and +BowTurnRight, and pitch symmetrically within ±BowPitch. Melee, throw and projectile
        /// directions reuse them, not only bows.
        /// </summary>
        internal static ConfigEntry<float> BowTurnLeft, BowTurnRight, BowPitch;
        /// <summary>
        /// These scale the clamped angles after ClampAim. With a 60° clamped yaw and a multiplier
        /// of 0.5, the body turns 30°.
        /// </summary>
        internal static ConfigEntry<float> MeleeTurn, ThrowTurn;
        /// <summary>
        /// In lance aim mode these clamp the raw look ray directly, instead of going through
        /// ClampAim.
        /// </summary>
        internal static ConfigEntry<float> LanceTurnRight, LanceTurnLeft, LancePitch;
        /// <summary>
        /// When on, a couched-lance hit on another PvP player whose power reaches LanceUnhorsePower
        /// sends that player the unhorse RPC.
        /// </summary>
        internal static ConfigEntry<bool> LanceUnhorse;
        internal static ConfigEntry<float> LanceUnhorsePower;
        /// <summary>
        /// Stamina used per second while the lance is lowering or couched. It is multiplied by the
        /// frame's delta time.
        /// </summary>
        internal static ConfigEntry<float> LanceStaminaDrain;
        /// <summary>
        /// Seconds a couched lance waits before it can strike the same target again.
        /// </summary>
        internal static ConfigEntry<float> LanceHitInterval;
        /// <summary>
        /// Power = (speed - LanceMinSpeed) / (LanceFullSpeed - LanceMinSpeed), capped at
        /// LanceMaxPower. With min 4, full 10 and a horizontal speed of 7, power is 0.5.
        /// </summary>
        internal static ConfigEntry<float> LanceMinSpeed, LanceFullSpeed, LanceMaxPower;
        /// <summary>
        /// On-foot charge strike only. LanceChargeDamage is the damage scale and LanceChargePush
        /// multiplies the weapon's attack force. When both are 0 or less, no extra charge hits are
        /// made.
        /// </summary>
        internal static ConfigEntry<float> LanceChargeDamage, LanceChargePush;
        /// <summary>
        /// BodyTurnSpeed caps the owner's aim turn in degrees per second; at 0 or less the turn
        /// follows at once. AimBlendTime is the number of seconds AimWeight takes to go from 0 to
        /// 1; at 0 or less it snaps.
        /// </summary>
        internal static ConfigEntry<float> BodyTurnSpeed, AimBlendTime;
        /// <summary>
        /// Added to the attack range for the duration of DoMeleeAttack, together with the seat's
        /// and the family's reach.
        /// </summary>
        internal static ConfigEntry<float> MeleeReachBonus;
        /// <summary>
        /// Pitch limits for the melee attack direction. They are separate from the bow pitch used
        /// everywhere else.
        /// </summary>
        internal static ConfigEntry<float> MeleeAimDown, MeleeAimUp;
        /// <summary>
        /// Metres added to the auto-pickup range while riding, on top of the seat's own
        /// PickupReach.
        /// </summary>
        internal static ConfigEntry<float> PickupReach;
        internal static ConfigEntry<bool> HideCape;
        /// <summary>
        /// Incoming-hit multipliers. PlayerDamageTaken applies to a riding player and
        /// MountDamageTaken to a tamed, occupied combat mount.
        /// </summary>
        internal static ConfigEntry<float> PlayerDamageTaken, MountDamageTaken;

        /// <summary>
        /// Used by CompatPatch to add a patch at runtime. While it is null, that step does nothing.
        /// </summary>
        internal static Harmony Harmony;
        static ManualLogSource s_logger;

        // What each mount type holds still, and what it does while ridden, from the seats
        // file and from other plugins. Rebuilt whenever either changes.
        static Dictionary<string, MountSeat> s_seats = new Dictionary<string, MountSeat>();
        /// <summary>
        /// Replaced wholesale by each SetSeats call, never edited in place.
        /// </summary>
        static Dictionary<string, MountSeat> s_ymlSeats = new Dictionary<string, MountSeat>();
        /// <summary>
        /// Keyed by seat name, so registering the same name again replaces the earlier seat.
        /// </summary>
        static readonly Dictionary<string, MountSeat> s_registeredSeats = new Dictionary<string, MountSeat>();

        // Bumped whenever s_seats changes, so each saddle can cache which seat it is.
        static int s_mountsVersion;
        /// <summary>
        /// Caches each saddle's match against the seat list for as long as the saddle object lives.
        /// </summary>
        static readonly ConditionalWeakTable<Sadle, MountOf> s_saddleMounts = new ConditionalWeakTable<Sadle, MountOf>();

        /// <summary>
        /// What each mount type holds still, and what it does while ridden. Anything left at 0
        /// is as the skeleton has it.
        /// </summary>
        internal sealed class MountSeat
        {
            /// <summary>
            /// Matched as a substring of the mount object's name. Hash is what travels over the
            /// ZDO.
            /// </summary>
            public readonly string Name;
            public readonly int Hash;

            // How far the femurs are spread, and how far they drop.
            public float LegsOut;      // deg
            public float ThighsDown;   // deg
            // How far the knee bends further.
            public float KneeBend;     // deg
            // How far the legs are turned about the thigh.
            public float FeetOut;      // deg
            // Where the rider's pelvis goes. Up is the model's own, forward its nose.
            public float SeatHeight;   // m
            public float SeatForward;  // m
            // How far the seat leans forward, in degrees, about the model's right axis.
            public float SeatTilt;
            // How far the upper body leans forward, relative to the seat.
            public float LeanForward;
            // The mount has its own seated clip, which the rider keeps.
            public bool KeepRidingAnimation;
            /// <summary>
            /// Extra melee and pickup reach in metres. They do not count toward Adjusts.
            /// </summary>
            public float MeleeReach, PickupReach;

            /// <summary>
            /// The stable hash is computed once here, so the name has to be non-null.
            /// </summary>
            public MountSeat(string name)
            {
                Name = name;
                Hash = name.GetStableHashCode();
            }

            /// <summary>
            /// True only when a pose offset is set. A seat that sets only reach or
            /// KeepRidingAnimation never goes through ApplySeat.
            /// </summary>
            public bool Adjusts => LegsOut != 0f || ThighsDown != 0f || KneeBend != 0f || FeetOut != 0f
                || SeatHeight != 0f || SeatForward != 0f || SeatTilt != 0f || LeanForward != 0f;
        }

        // Synced on the rider's ZDO, so every peer agrees on the seat.
        static readonly int s_mountSeatKey = "OdinMountedCombat_MountSeat".GetStableHashCode();
        /// <summary>
        /// Hash of the mount's attach-animation boolean, or 0 for the default lox attach.
        /// </summary>
        static readonly int s_mountRideKey = "OdinMountedCombat_MountRide".GetStableHashCode();
        /// <summary>
        /// The full-path hash of the seated state a mount keeps, or 0 when the rider is moved to
        /// the default seat.
        /// </summary>
        static readonly int s_mountKeepKey = "OdinMountedCombat_MountKeepRide".GetStableHashCode();
        /// <summary>
        /// The boolean every peer reads to decide whether this player counts as mounted.
        /// </summary>
        static readonly int s_mountedKey = "OdinMountedCombat_MountedAttacks".GetStableHashCode();

        /// <summary>
        /// Parses the YAML text and rebuilds the merged seat list straight away.
        /// </summary>
        internal static void SetSeats(string yml)
        {
            s_ymlSeats = MountSeatsFile.Parse(yml);
            RebuildSeats();
        }

        /// <summary>
        /// Used by other plugins. Each call rebuilds the merged list, so registering before or
        /// after the seats file loads gives the same result.
        /// </summary>
        internal static void RegisterMount(MountSeat seat)
        {
            s_registeredSeats[seat.Name] = seat;
            RebuildSeats();
        }

        /// <summary>
        /// Builds a new dictionary instead of editing s_seats, so an enumeration in progress keeps
        /// a consistent snapshot. The version bump makes every MountInfo cache recompute on its
        /// next lookup.
        /// </summary>
        static void RebuildSeats()
        {
            // The file's definition wins the name; another plugin's fills in the rest.
            var merged = new Dictionary<string, MountSeat>(s_ymlSeats);
            // Registered seats only fill names the file leaves unset.
            foreach (var kv in s_registeredSeats)
                if (!merged.ContainsKey(kv.Key)) merged[kv.Key] = kv.Value;
            s_seats = merged;
            s_mountsVersion++;
        }

        /// <summary>
        /// Null when the player has no Rider entry yet or sits in no known seat.
        /// </summary>
        static MountSeat RiderSeat(Player player) =>
            s_riders.TryGetValue(player, out var rider) ? rider.Seat : null;

        /// <summary>
        /// A linear scan over the seats. A hash of 0 means "no seat", and an unknown hash also
        /// yields null, for example on a peer whose seats file lacks that name.
        /// </summary>
        static MountSeat SeatByHash(int hash)
        {
            if (hash == 0) return null;
            foreach (var s in s_seats.Values) if (s.Hash == hash) return s;
            return null;
        }

        /// <summary>
        /// The per-saddle cache entry, valid only while Version matches s_mountsVersion.
        /// </summary>
        sealed class MountOf
        {
            /// <summary>
            /// Starts at -1 so the first lookup always computes, since s_mountsVersion starts at 0.
            /// </summary>
            public int Version = -1;
            public bool Combat;          // the mount is one riders can fight from
            public MountSeat Seat;
        }

        /// <summary>
        /// Matches the mount's object name against seat names by substring, recomputing only after
        /// the seat list changes.
        /// </summary>
        static MountOf MountInfo(Sadle sadle)
        {
            var info = s_saddleMounts.GetOrCreateValue(sadle);
            if (info.Version == s_mountsVersion) return info;

            info.Version = s_mountsVersion;
            var ch = sadle.GetCharacter();
            // A saddle without a character gives an empty name, which no non-empty seat name is
            // contained in.
            var name = ch != null ? ch.gameObject.name : "";
            // The longest matching name wins. With seats "Horse" and "WarHorse", an object named
            // "WarHorse(Clone)" contains both and gets "WarHorse".
            var seat = s_seats.Values.Where(s => name.Contains(s.Name))
                .OrderByDescending(s => s.Name.Length).FirstOrDefault();
            // Only a seat entry makes a mount fightable. A saddle with no matching seat is left to
            // the game's own riding.
            info.Combat = seat != null;
            info.Seat = info.Combat ? seat : null;
            return info;
        }

        /// <summary>The seated state each attach animation opens on.</summary>
        static int RideStateFor(string attach)
        {
            // Strips the 7-character "attach_" prefix and capitalises the rest. "attach_lox"
            // becomes "Base Layer.RideLox", the same hash as s_rideLox. An empty remainder falls
            // back to s_rideLox directly.
            var variant = attach.StartsWith("attach_") ? attach.Substring(7) : attach;
            return variant.Length == 0 ? s_rideLox :
                Animator.StringToHash("Base Layer.Ride" + char.ToUpperInvariant(variant[0]) + variant.Substring(1));
        }

        #endregion

        #region Weapon families

        /// <summary>
        /// One weapon's recast attack clips. Each family gets its own name, description,
        /// enabled toggle and reach.
        /// </summary>
        internal sealed class WeaponFamily
        {
            public readonly string Name;
            public readonly string Description;
            public readonly string[] Clips; // as named in the mod's animation source

            /// <summary>
            /// Null until config binds them. HasMountedAttack treats a null Enabled as on, and
            /// DoMeleeAttack treats a null Reach as 0.
            /// </summary>
            public ConfigEntry<bool> Enabled;
            public ConfigEntry<float> Reach;
            public bool Original;
            /// <summary>
            /// Set by UpdateFamilies only when every clip's mounted name was loaded from the
            /// bundle.
            /// </summary>
            public bool Available; // every clip is in the bundle

            /// <summary>
            /// Melee families set DefaultReach to 0 or more; ranged families and bombs keep -1.
            /// </summary>
            public bool Melee => DefaultReach >= 0f;
            public float DefaultReach = -1f;

            public WeaponFamily(string name, string description, params string[] clips)
            {
                Name = name;
                Description = description;
                Clips = clips;
            }
        }

        /// <summary>
        /// The game's clips, by name, and the mounted clip that replaces each. Filled in
        /// further from the families.
        /// </summary>
        static readonly Dictionary<string, string> ClipMap = new Dictionary<string, string>
        {
            // Melee
            { "Attack1", "Mounted_Attack1_2" }, { "Attack2", "Mounted_Attack2" },
            { "Attack3", "Mounted_Attack3" }, { "Sword-Attack-R4", "Mounted_Sword-Attack-R4" },
            { "axe_swing", "Mounted_axe_swing" }, { "Axe combo 2", "Mounted_Axe_combo_2" },
            { "Axe combo 3", "Mounted_Axe_combo_3" }, { "Axe Secondary Attack", "Mounted_Axe_Secondary_Attack" },
            { "MaceAltAttack", "Mounted_MaceAltAttack" },
            { "Javelin Stab", "Mounted_Javelin_Stab" }, { "throw_spear", "Mounted_throw_spear" },
            { "Bow Aim Idle 01", "Mounted_Bow_Aim_Idle_01" }, { "Bow Aim Walk Forward", "Mounted_Bow_Aim_Idle_01" },
            { "Bow Aim Walk Back", "Mounted_Bow_Aim_Idle_01" }, { "Bow Aim Walk Left", "Mounted_Bow_Aim_Idle_01" },
            { "Bow Aim Walk Right", "Mounted_Bow_Aim_Idle_01" }, { "Bow Aim Recoil", "Mounted_Bow_Aim_Recoil" },
            { "Fire Crossbow", "Mounted_Fire_Crossbow" }, { "Reload Crossbow", "Mounted_Reload_Crossbow" },
        };

        /// <summary>The ride pose variant for each weapon posture.</summary>
        static readonly Dictionary<int, string> RideVariants = new Dictionary<int, string>
        {
            { 1, "1H" }, { 4, "Shield" }, { 5, "1H" }, { 6, "Shield" }, { 3, "Bow" }, { 2, "TwoHanded" },
            { 7, "Atgeir" }, { 8, "Battleaxe" }, { 10, "Crossbow" }, { 11, "DualWield" },
            { 12, "Staff" }, { 13, "Greatsword" }, { 14, "MagicItem" }, { 15, "DualWield" },
            { 16, "Feaster" }, { 17, "Scythe" },
        };

        /// <summary>A block clip's state, per posture.</summary>
        static readonly Dictionary<int, int> BlockStates = new Dictionary<int, int>
        {
            { 0, Animator.StringToHash("Base Layer.Unarmed Blocking") },
            { 1, Animator.StringToHash("Base Layer.One handed Blocking") },
            { 2, Animator.StringToHash("Base Layer.Two handed blocking") },
            { 3, Animator.StringToHash("Base Layer.Bow blocking") },
            { 4, Animator.StringToHash("Base Layer.Shield blocking") },
            { 5, Animator.StringToHash("Base Layer.One handed Blocking") },
            { 6, Animator.StringToHash("Base Layer.Shield blocking") },
            { 7, Animator.StringToHash("Base Layer.Atgeir Blocking") },
            { 8, Animator.StringToHash("Base Layer.Battleaxe Blocking") },
            { 10, Animator.StringToHash("Base Layer.Crossbow Blocking") },
            { 11, Animator.StringToHash("Base Layer.Dual Wield Blocking") },
            { 12, Animator.StringToHash("Base Layer.Staff Blocking") },
            { 13, Animator.StringToHash("Base Layer.Two handed blocking") },
            { 14, Animator.StringToHash("Base Layer.One handed Blocking") },
            { 15, Animator.StringToHash("Base Layer.Dual Wield Blocking") },
        };
        /// <summary>
        /// A flat set of the block states' hashes for HoldsRide's lookup. Postures that share a
        /// block state collapse into one entry.
        /// </summary>
        static readonly HashSet<int> BlockStateHashes = new HashSet<int>(BlockStates.Values);

        /// <summary>
        /// Parameter hashes come from ZSyncAnimation.GetHash. State hashes below use
        /// Animator.StringToHash on full paths, so they compare against fullPathHash.
        /// </summary>
        static readonly int s_bowAim = ZSyncAnimation.GetHash("bow_aim");
        static readonly int s_attachLox = ZSyncAnimation.GetHash("attach_lox");
        /// <summary>
        /// The integer parameter holding the weapon posture. It keys RideVariants, BlockStates and
        /// ReadyStates.
        /// </summary>
        static readonly int s_statei = ZSyncAnimation.GetHash("statei");
        static readonly int s_rideLox = Animator.StringToHash("Base Layer.RideLox");
        static readonly int s_movement = Animator.StringToHash("Base Layer.Movement");
        static readonly int s_bowAimState = Animator.StringToHash("Base Layer.bow aim");
        static readonly int s_bowFireState = Animator.StringToHash("Base Layer.bow fire");
        static readonly int s_spearThrowState = Animator.StringToHash("Base Layer.spear_throw");
        static readonly int s_crossbowFireState = Animator.StringToHash("Base Layer.crossbow fire");
        static readonly int s_attackTag = Animator.StringToHash("attack");
        static readonly int s_blocking = ZSyncAnimation.GetHash("blocking");

        /// <summary>The bones the aim's turn is spread over, lowest first, and their share of it.</summary>
        static readonly (HumanBodyBones bone, float weight)[] TwistChain =
        {
            (HumanBodyBones.Spine, 0.3f), (HumanBodyBones.Chest, 0.3f), (HumanBodyBones.UpperChest, 0.4f),
        };

        /// <summary>
        /// Every weapon whose recast clips can replace its scene clips, in the order its
        /// config section is written.
        /// </summary>
        internal static readonly WeaponFamily[] Families =
        {
            // Melee
            new WeaponFamily("Swords", "one-handed swords",
                "Attack1_2", "Attack2", "Attack3", "Sword-Attack-R4") { DefaultReach = 0f, Original = true },
            new WeaponFamily("Axes", "one-handed axes",
                "axe_swing", "Axe combo 2", "Axe combo 3", "Axe Secondary Attack") { DefaultReach = 0f, Original = true },
            new WeaponFamily("Clubs", "clubs and maces",
                "Attack1_2", "Attack2", "Attack3", "MaceAltAttack") { DefaultReach = 0f, Original = true },
            new WeaponFamily("Spears", "spears (stab and throw)",
                "Javelin Stab", "throw_spear") { DefaultReach = 0f, Original = true },
            new WeaponFamily("Knives", "knives",
                "knife_slash0", "knife_slash1", "knife_slash2", "Knife JumpAttack") { DefaultReach = 0.75f },
            new WeaponFamily("Torches", "torches",
                "Attack1_2", "Attack2", "Attack3") { DefaultReach = 0.25f, Original = true },
            new WeaponFamily("Fists", "bare fists",
                "Punchstep 1_0", "Punchstep 2_0", "Kickstep") { DefaultReach = 0.75f },
            new WeaponFamily("Greatswords", "two-handed swords",
                "Greatsword BaseAttack (1)", "Greatsword BaseAttack (2)", "Greatsword BaseAttack (3)",
                "Greatsword Secondary Attack") { DefaultReach = 0f },
            new WeaponFamily("Battleaxes", "battleaxes",
                "BattleAxe1", "BattleAxe2", "BattleAxe_Combo3", "BattleAxeAltAttack") { DefaultReach = 0f },
            new WeaponFamily("Sledges", "sledges and two-handed clubs",
                "Sledge-Attack1") { DefaultReach = 0f },
            new WeaponFamily("Atgeirs", "atgeirs",
                "2Hand-Spear-Attack1", "2Hand-Spear-Attack9", "2Hand-Spear-Attack3",
                "Atgeir360Attack") { DefaultReach = 0f },
            new WeaponFamily("Dual Axes", "dual axes",
                "DualAxes Attack 1", "DualAxes Attack 2 2", "DualAxes Attack 3 2", "DualAxes Attack 4",
                "DualAxes Attack Cleave") { DefaultReach = 0.25f },
            new WeaponFamily("Dual Knives", "dual knives",
                "Knife Attack Combo (1)", "Knife Attack Combo (2)", "Knife Attack Combo (3)",
                "Knife Attack Leap") { DefaultReach = 0.75f },

            // Ranged
            new WeaponFamily("Bows", "bows",
                "Bow Aim Idle 01", "Bow Aim Recoil") { Original = true },
            new WeaponFamily("Crossbows", "crossbows",
                "Fire Crossbow", "Reload Crossbow") { Original = true },
            new WeaponFamily("Elemental Staffs", "elemental magic staffs (fire, frost, lightning, beam)",
                "Fireball Staff Attacks (1)", "Fireball Staff Attacks (2)", "FrostShield", "Thunderstruck",
                "Lightning Staff Attack", "Fire Crossbow", "Beam Staff Attack", "Beam Staff Attack Loop",
                "Beam Staff Attack 2 FW"),
            new WeaponFamily("Blood Magic Staffs", "blood magic staffs (shield and summons)",
                "Ground Staff Attack", "Skeleton Summon", "Troll Summon"),

            // Tools
            new WeaponFamily("Pickaxes", "pickaxes", "swing_pickaxe") { DefaultReach = 0.25f },
            new WeaponFamily("Tools", "scythes and shovels",
                "Scything", "Attack Shovel 1 Upperbody", "Attack Shovel 2 Upperbody", "Attack Shovel 3",
                "Attack Shovel Secondary") { DefaultReach = 0.25f },
            new WeaponFamily("Bombs", "thrown bombs", "BombThrow"),
        };

        /// <summary>
        /// Which family a weapon's attack animation belongs to. The clip decides most of them,
        /// and its skill tells staffs, axes and clubs apart from one another.
        /// </summary>
        static WeaponFamily FamilyOf(ItemDrop.ItemData weapon, Attack attack)
        {
            // A null clip becomes "". Only the skill-based branches can then match it; otherwise
            // the result is null.
            var clip = attack.m_attackAnimation ?? "";
            var skill = weapon.m_shared.m_skillType;

            // Checked top to bottom, so clip-specific matches win over skill. A blood magic weapon
            // whose clip is "throw_bomb" counts as Bombs. The shared swing clips are split last,
            // by torch item type and then by skill: "swing_axe" on a Clubs-skill weapon gives
            // "Clubs", and any other skill gives "Swords".
            string name =
                clip.StartsWith("dual_knives", StringComparison.Ordinal) ? "Dual Knives" :
                clip.StartsWith("knife", StringComparison.Ordinal) ? "Knives" :
                clip.StartsWith("dualaxes", StringComparison.Ordinal) ? "Dual Axes" :
                clip.StartsWith("greatsword", StringComparison.Ordinal) ? "Greatswords" :
                clip.StartsWith("battleaxe", StringComparison.Ordinal) ? "Battleaxes" :
                clip == "swing_sledge" ? "Sledges" :
                clip.StartsWith("atgeir", StringComparison.Ordinal) ? "Atgeirs" :
                clip.StartsWith("unarmed", StringComparison.Ordinal) ? "Fists" :
                clip == "swing_pickaxe" ? "Pickaxes" :
                (clip == "scything" || clip.StartsWith("shovel", StringComparison.Ordinal)) ? "Tools" :
                clip == "throw_bomb" ? "Bombs" :
                skill == Skills.SkillType.BloodMagic ? "Blood Magic Staffs" :
                (skill == Skills.SkillType.ElementalMagic || clip.StartsWith("staff", StringComparison.Ordinal)) ? "Elemental Staffs" :
                clip == "bow_fire" ? "Bows" :
                clip == "crossbow_fire" ? "Crossbows" :
                clip.StartsWith("spear", StringComparison.Ordinal) ? "Spears" :
                (clip == "swing_longsword" || clip == "sword_secondary" || clip == "swing_axe" ||
                    clip == "axe_secondary" || clip == "mace_secondary") ?
                    (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ? "Torches" :
                        skill == Skills.SkillType.Knives ? "Knives" :
                        skill == Skills.SkillType.Axes ? "Axes" :
                        skill == Skills.SkillType.Clubs ? "Clubs" : "Swords") :
                null;

            // An unrecognised clip gives null, which HasMountedAttack treats as having no mounted
            // version.
            return name == null ? null : Family(name);
        }

        static WeaponFamily Family(string name) => Families.FirstOrDefault(f => f.Name == name);

        /// <summary>
        /// The game's own name for a clip: the project's numbered copies drop their _N suffix.
        /// </summary>
        static string GameClipName(string projectName) => Regex.Replace(projectName, "_[0-9]+$", "");

        /// <summary>The bundle's own clip for one scene clip.</summary>
        static string MountedClipName(string projectName) => "Mounted_" + projectName.Replace(" ", "_");

        /// <summary>Re-reads which families have all their clips, and their clip maps.</summary>
        static void UpdateFamilies()
        {
            // Called before loading, so ClipMap asks the bundle for every family clip, and again
            // afterwards, so Available reflects what actually loaded.
            foreach (var family in Families)
            {
                // "Attack1_2" maps key "Attack1" to "Mounted_Attack1_2", and "Axe combo 2" maps to
                // "Mounted_Axe_combo_2". Families sharing clips, such as swords, clubs and
                // torches, write the same entries.
                foreach (var clip in family.Clips)
                    ClipMap[GameClipName(clip)] = MountedClipName(clip);
                family.Available = family.Clips.All(c => s_clips.ContainsKey(MountedClipName(c)));
            }
        }

        #endregion

        #region Animation clips

        /// <summary>
        /// The ride variant used for postures with no entry of their own, and the fallback when a
        /// variant's pose is missing.
        /// </summary>
        const string PlainVariant = "Plain";
        /// <summary>
        /// Only bow-draw attacks whose draw state has this name get a mounted version.
        /// </summary>
        const string BowDrawState = "bow_aim";

        /// <summary>The game's ride clips, each replaced by a mounted pose per variant.</summary>
        static readonly string[] RideClips =
        {
            "Riding_Idle", "Riding_Walk", "Riding_Canter",
        };

        /// <summary>All the pose clips loaded from the bundle, by name.</summary>
        static readonly Dictionary<string, AnimationClip> s_clips = new Dictionary<string, AnimationClip>();

        /// <summary>One override controller per real controller and variant, built lazily.</summary>
        static readonly Dictionary<(RuntimeAnimatorController, string), AnimatorOverrideController> s_overrides =
            new Dictionary<(RuntimeAnimatorController, string), AnimatorOverrideController>();

        /// <summary>
        /// One Rider per Player, created on first use by Tick or the input patch.
        /// </summary>
        static readonly ConditionalWeakTable<Player, Rider> s_riders = new ConditionalWeakTable<Player, Rider>();

        /// <summary>The postures in which a weapon is held ready.</summary>
        static readonly HashSet<int> ReadyStates = new HashSet<int> { 1, 3, 4, 10, 5, 6, 2, 7, 8, 11, 12, 13, 15 };

        /// <summary>
        /// BlockClipFor checks these prefixes in order, with ordinal StartsWith, and the first
        /// match wins.
        /// </summary>
        static readonly (string prefix, string clip)[] BlockFamilies =
        {
            ("Block idle", "Mounted_Block_idle"), ("Block TwoHand ", "Mounted_Block_idle"),
            ("Block Atgeir ", "Mounted_Block_idle"), ("Sword And Shield Idle", "Mounted_Sword_And_Shield_Idle"),
            ("Block Shield ", "Mounted_Sword_And_Shield_Idle"), ("fight idle", "Mounted_fight_idle"),
            ("Block Unarmed ", "Mounted_fight_idle"), ("Block Bow ", "Mounted_Block_Bow_Idle"),
            ("Crossbow Idle Block", "Mounted_Crossbow_Idle_Block"), ("Block Crossbow ", "Mounted_Crossbow_Idle_Block"),
            ("Knife Idle Block", "Mounted_Knife_Idle_Block"), ("Block DualWield ", "Mounted_Knife_Idle_Block"),
            ("Block Idle Staff", "Mounted_Block_Idle_Staff"), ("Block Staff ", "Mounted_Block_Idle_Staff"),
        };

        /// <summary>
        /// Must run before any rider ticks, since the logger and clips are set here.
        /// </summary>
        internal static void Init(AssetBundle bundle, ManualLogSource logger)
        {
            s_logger = logger;
            LoadClips(bundle);
        }

        /// <summary>
        /// Can be called again with another bundle. Clips already loaded under a name are kept, and
        /// a null bundle only refreshes ClipMap and Available.
        /// </summary>
        internal static void LoadClips(AssetBundle bundle)
        {
            UpdateFamilies();
            if (bundle != null) LoadClipsFrom(bundle);
            UpdateFamilies();
            // Lists the families left without every clip. Their attacks are not held back, so the
            // game's attached behaviour stays in place for them.
            var missing = Families.Where(f => !f.Available).Select(f => f.Name).ToArray();
            if (missing.Length != 0)
                s_logger?.LogInfo("No mounted clips yet for: " + string.Join(", ", missing) + ". Attacking with those dismounts, as in vanilla.");
        }

        /// <summary>
        /// Loads, in turn, the mapped and block clips, the ride poses per variant, the lance poses
        /// and transitions, and the charge clips. An asset absent from the bundle is simply left
        /// out of s_clips.
        /// </summary>
        static void LoadClipsFrom(AssetBundle bundle)
        {
            foreach (var name in ClipMap.Values.Concat(BlockFamilies.Select(f => f.clip)).Distinct())
            {
                if (s_clips.ContainsKey(name)) continue;
                var clip = bundle.LoadAsset<AnimationClip>(name);
                if (clip != null) s_clips[name] = clip;
            }

            // One set of ride clips per posture.
            foreach (var variant in RideVariants.Values.Append(PlainVariant))
                foreach (var rideClip in RideClips)
                {
                    // For example "Mounted_Riding_Walk_Bow". The Plain set is requested along with
                    // every posture's.
                    var pose = RidePoseName(rideClip, variant);
                    if (s_clips.ContainsKey(pose)) continue;
                    var clip = bundle.LoadAsset<AnimationClip>(pose);
                    if (clip != null) s_clips[pose] = clip;
                }

            // For shield "" and "Shield" this yields names such as
            // "Mounted_Riding_Canter_LanceCouchedShield" and "Mounted_Lance_Lower_Shield", plus
            // the single block clip.
            var lanceClips = new List<string> { LanceBlockClip };
            foreach (var shield in new[] { "", "Shield" })
            {
                foreach (var rideClip in RideClips)
                {
                    lanceClips.Add(RidePoseName(rideClip, "Lance" + shield));
                    lanceClips.Add(RidePoseName(rideClip, "LanceCouched" + shield));
                }
                lanceClips.Add(LanceTransitionClip(LanceLowerClip, shield));
                lanceClips.Add(LanceTransitionClip(LanceRaiseClip, shield));
            }
            foreach (var name in lanceClips)
            {
                if (s_clips.ContainsKey(name)) continue;
                var clip = bundle.LoadAsset<AnimationClip>(name);
                if (clip != null) s_clips[name] = clip;
            }

            // The on-foot charge clips, with and without a shield.
            foreach (var name in new[] { ChargeClip, "Lance_Charge_Shield" })
            {
                if (s_clips.ContainsKey(name)) continue;
                var clip = bundle.LoadAsset<AnimationClip>(name);
                if (clip != null) s_clips[name] = clip;
            }
        }

        /// <summary>
        /// The bundle name for a ride clip under a variant, e.g. "Mounted_Riding_Idle_Lance".
        /// </summary>
        static string RidePoseName(string rideClip, string variant) => "Mounted_" + rideClip + "_" + variant;

        /// <summary>
        /// Lance moves map every ride clip to the same transition clip, so whichever seated state
        /// plays shows the lowering or raising move. Other variants fall back to the Plain pose
        /// when their own is absent.
        /// </summary>
        static string RideClipFor(string rideClip, string variant)
        {
            switch (variant)
            {
                case "LanceLower":
                    return LanceLowerClip;
                case "LanceLowerShield":
                    return LanceTransitionClip(LanceLowerClip, "Shield");
                case "LanceRaise":
                    return LanceRaiseClip;
                case "LanceRaiseShield":
                    return LanceTransitionClip(LanceRaiseClip, "Shield");
            }
            // The fallback name is returned even when Plain is missing too. GetOverride then finds
            // no clip and leaves that slot unchanged.
            return s_clips.ContainsKey(RidePoseName(rideClip, variant)) ? RidePoseName(rideClip, variant)
                : RidePoseName(rideClip, PlainVariant);
        }

        /// <summary>The mounted block clip for a vanilla block clip, or none.</summary>
        static string BlockClipFor(string vanillaClip)
        {
            // Null when no prefix matches, which leaves the vanilla clip in place.
            foreach (var (prefix, clip) in BlockFamilies)
                if (vanillaClip.StartsWith(prefix, StringComparison.Ordinal)) return clip;
            return null;
        }

        /// <summary>
        /// The block clip for a vanilla block clip, under the posture it stands for, or none
        /// for a vanilla clip this mod does not redirect. A lance blocks with its own pose,
        /// with or without a shield in the off hand.
        /// </summary>
        static string BlockClipFor(string vanillaClip, string variant)
        {
            // Only a clip already recognised as a block is redirected. A null variant, as with a
            // mount keeping its own clip, uses the plain mapping.
            var pose = BlockClipFor(vanillaClip);
            if (pose == null || variant == null || !variant.StartsWith("Lance", StringComparison.Ordinal)) return pose;
            // Any lance variant ending in "Shield" blocks with the lance block clip. Without a
            // shield, the lance idle ride pose "Mounted_Riding_Idle_Lance" stands in.
            return variant.EndsWith("Shield", StringComparison.Ordinal) ? LanceBlockClip :
                RidePoseName(RideClips[0], "Lance");
        }

        #endregion

        #region Lances

        /// <summary>The prefab names registered as lances.</summary>
        static readonly HashSet<string> s_lanceNames = new HashSet<string>();

        /// <summary>Their prefab hashes, for the equipment signal lance poses follow.</summary>
        static readonly HashSet<int> s_lanceItems = new HashSet<int>();

        // Networked, so a remote peer follows the couch the owner picked.
        static readonly int s_lanceCouchKey = "OdinMountedCombat_LanceCouched".GetStableHashCode();

        // The lance's block pose and the two moves between raised and couched.
        const string LanceBlockClip = "Mounted_Lance_Block";
        /// <summary>
        /// Lowering plays this clip's full length, and LanceMoveTime reads its length as the move's
        /// duration.
        /// </summary>
        const string LanceLowerClip = "Mounted_Lance_Lower";
        const string LanceRaiseClip = "Mounted_Lance_Raise";

        // How far back along the lance, from tip to grip, the hit capsule reaches.
        const float LanceHitReach = 0.45f;

        /// <summary>
        /// Radius in metres of the capsule swept along the lance each frame while couched.
        /// </summary>
        const float LanceHitRadius = 0.30f;
        /// <summary>
        /// Keeps full speed at least 0.1 above the minimum, so the power formula never divides by
        /// zero or a negative span.
        /// </summary>
        const float LanceSpeedMargin = 0.1f;
        /// <summary>
        /// Built lazily on first use. 0 means not yet built.
        /// </summary>
        static int s_lanceMask;
        /// <summary>
        /// A shared buffer of 32. OverlapCapsuleNonAlloc fills at most this many colliders per
        /// query, and any further overlaps that frame are not reported.
        /// </summary>
        static readonly Collider[] s_lanceOverlap = new Collider[32];

        /// <summary>
        /// Registered on every player in PlayerAwakePatch and invoked on the struck player's view.
        /// </summary>
        const string UnhorseRpc = "OdinMountedCombat_Unhorse";
        /// <summary>
        /// Base pushback, scaled by power capped at 2.
        /// </summary>
        const float UnhorsePush = 12f;

        /// <summary>The charge clip a lance plays on foot, in place of a knife's leap attack.</summary>
        internal const string ChargeClip = "Lance_Charge";
        /// <summary>
        /// The clip slot whose playback the charge clip takes over in the on-foot override.
        /// </summary>
        const string KnifeLeapClip = "Knife JumpAttack";
        static readonly Dictionary<(RuntimeAnimatorController, string), AnimatorOverrideController> s_footOverrides =
            new Dictionary<(RuntimeAnimatorController, string), AnimatorOverrideController>();

        /// <summary>
        /// Treats the lance settings as bound once this entry exists. Until then, nothing counts as
        /// a lance.
        /// </summary>
        static bool LanceReady => LanceTurnRight != null;

        /// <summary>
        /// Keeps both the name, for local item checks, and its stable hash, which matches the
        /// synced visual-equipment right item on any peer.
        /// </summary>
        internal static void RegisterLance(string prefabName)
        {
            s_lanceNames.Add(prefabName);
            s_lanceItems.Add(prefabName.GetStableHashCode());
        }

        /// <summary>
        /// Checks the local item's drop prefab name, so it is only meaningful where the item data
        /// is present.
        /// </summary>
        static bool HoldsLance(Humanoid humanoid)
        {
            var right = humanoid.GetRightItem();
            return LanceReady && right != null && right.m_dropPrefab != null && s_lanceNames.Contains(right.m_dropPrefab.name);
        }

        /// <summary>
        /// "" returns the clip unchanged; "Shield" appends "_Shield".
        /// </summary>
        static string LanceTransitionClip(string clip, string shield) => shield == "" ? clip : clip + "_" + shield;

        /// <summary>The lance pose that stands for this rider's state, or none without a lance.</summary>
        static string LanceVariant(Player player, Animator animator, Rider rider, ZDO zdo, bool owner, float dt)
        {
            // Reads the synced visual-equipment hash, so remote peers agree on whether a lance is
            // held.
            rider.Lance = LanceReady && player.m_visEquipment != null && s_lanceItems.Contains(player.m_visEquipment.m_rightItem);
            if (!rider.Lance)
            {
                // Without a lance, the stage resets to raised, so picking one up again starts from
                // the top.
                rider.LanceStage = LanceStage.Raised;
                rider.LanceTime = 0f;
                return null;
            }

            bool want;
            if (owner)
            {
                // Only the owner has input. It writes the couch flag only when it changes, and
                // remote peers read it back.
                want = rider.LanceInput;
                if (zdo.GetBool(s_lanceCouchKey, false) != want) zdo.Set(s_lanceCouchKey, want);
            }
            else
            {
                want = zdo.GetBool(s_lanceCouchKey, false);
            }

            // Reversing mid-move mirrors the elapsed time. With a 0.5 s move released 0.2 s into
            // lowering, raising starts at 0.3 s and finishes 0.2 s later, from where the lance
            // stood.
            var moveTime = LanceMoveTime();
            switch (rider.LanceStage)
            {
                case LanceStage.Raised:
                    if (want) { rider.LanceStage = LanceStage.Lowering; rider.LanceTime = 0f; }
                    break;
                case LanceStage.Couched:
                    if (!want) { rider.LanceStage = LanceStage.Raising; rider.LanceTime = 0f; }
                    break;
                case LanceStage.Lowering:
                    if (!want) { rider.LanceStage = LanceStage.Raising; rider.LanceTime = Mathf.Max(0f, moveTime - rider.LanceTime); }
                    break;
                case LanceStage.Raising:
                    if (want) { rider.LanceStage = LanceStage.Lowering; rider.LanceTime = Mathf.Max(0f, moveTime - rider.LanceTime); }
                    break;
            }
            // A move started this frame already advances by dt, and it settles on the frame its
            // time reaches the move length.
            if (rider.LanceStage == LanceStage.Lowering || rider.LanceStage == LanceStage.Raising)
            {
                rider.LanceTime += dt;
                if (rider.LanceTime >= moveTime)
                    rider.LanceStage = rider.LanceStage == LanceStage.Lowering ? LanceStage.Couched : LanceStage.Raised;
            }

            // Postures 4 and 6 are the shield postures, as in RideVariants.
            var shield = animator.GetInteger(s_statei) == 4 || animator.GetInteger(s_statei) == 6 ? "Shield" : "";
            // The returned name is the variant GetOverride builds for, e.g. "LanceCouchedShield"
            // for a couched lance with a shield.
            switch (rider.LanceStage)
            {
                case LanceStage.Lowering:
                    return "LanceLower" + shield;
                case LanceStage.Couched:
                    return "LanceCouched" + shield;
                case LanceStage.Raising:
                    return "LanceRaise" + shield;
                default:
                    return "Lance" + shield;
            }
        }

        /// <summary>Strikes whatever a couched lance meets, harder the faster the mount runs.</summary>
        static void LanceStrike(Player player, Rider rider)
        {
            // Draining starts as soon as lowering begins, not only once the lance is couched.
            if ((rider.LanceStage == LanceStage.Lowering || rider.LanceStage == LanceStage.Couched) &&
                LanceStaminaDrain.Value > 0f)
            {
                player.UseStamina(LanceStaminaDrain.Value * Time.deltaTime);
                // Once stamina runs out, the input drops and the next LanceVariant starts raising.
                // SetControlsPatch keeps the input off until the button is released.
                if (!player.HaveStamina(0f))
                {
                    // Out of stamina: the lance comes up until the button is let go.
                    rider.LanceExhausted = true;
                    rider.LanceInput = false;
                }
            }

            // Clearing the cooldowns whenever the lance is not couched lets each new couch strike
            // the same target again at once.
            if (rider.LanceStage != LanceStage.Couched) { rider.LanceHits.Clear(); return; }

            var mount = player.GetDoodadController() as Sadle;
            if (mount == null || mount.GetCharacter() == null) return;

            // Only horizontal speed counts. Example: min 4, full 10, max 1.5 and speed 13 give 9/6
            // = 1.5, kept at the cap. Speed 3 gives a negative power and no strike.
            var velocity = mount.GetCharacter().GetVelocity();
            var speed = new Vector2(velocity.x, velocity.z).magnitude;
            var min = LanceMinSpeed.Value;
            var full = Mathf.Max(min + LanceSpeedMargin, LanceFullSpeed.Value);
            var power = Mathf.Min((speed - min) / (full - min), LanceMaxPower.Value);
            if (power <= 0f) return;

            var right = player.GetRightItem();
            var instance = player.m_visEquipment != null ? player.m_visEquipment.m_rightItemInstance : null;
            var tip = instance != null ? instance.transform.Find("tip") : null;
            // The equipped model must have a child named "tip". A weapon that uses durability and
            // has none left does not strike.
            if (right == null || tip == null || right.m_shared.m_useDurability && right.m_durability <= 0f) return;

            // Along the weapon, from the tip back toward the grip.
            var grip = instance.transform.position;
            // With LanceHitReach 0.45, the capsule runs from 45% of the way back toward the grip
            // up to the tip.
            var from = Vector3.Lerp(tip.position, grip, LanceHitReach);

            // The layer mask is looked up once and reused by both lance strikes.
            if (s_lanceMask == 0)
                s_lanceMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");

            var hits = Physics.OverlapCapsuleNonAlloc(from, tip.position, LanceHitRadius, s_lanceOverlap, s_lanceMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < hits; i++)
            {
                var target = LanceTarget(player, s_lanceOverlap[i], mount.GetCharacter().gameObject);
                if (target == null) continue;

                // Cooldowns are keyed by instance ID. With an interval of 1, a target hit at t =
                // 10 cannot be struck again until t = 11.
                var id = target.gameObject.GetInstanceID();
                if (rider.LanceHits.TryGetValue(id, out var expires) && Time.time < expires) continue;
                rider.LanceHits[id] = Time.time + LanceHitInterval.Value;

                // Both damage and push scale with power, and the hit points along the lance from
                // grip to tip.
                var dir = (tip.position - grip).normalized;
                var hit = LanceHit(player, right, target, s_lanceOverlap[i], tip.position, dir, power,
                    right.m_shared.m_attackForce * power, right.m_shared.m_attack.m_staggerMultiplier);

                // Unhorsing needs PvP on both sides and a struck player other than the rider. The
                // RPC goes to the struck player's view, where Unhorse runs only on its owner.
                if (LanceUnhorse.Value && power >= LanceUnhorsePower.Value && target is Player other && other != player &&
                    player.IsPVPEnabled() && other.IsPVPEnabled() && other.m_nview != null && other.m_nview.IsValid())
                    other.m_nview.InvokeRPC(UnhorseRpc, hit.m_dir, power);
            }
        }

        /// <summary>The character a collider belongs to, if a lance is allowed to hit it.</summary>
        static Character LanceTarget(Player player, Collider collider, GameObject mount)
        {
            // The collider is mapped to its hit object through the game's projectile helper, which
            // may be a parent of the collider.
            var go = collider != null ? Projectile.FindHitObject(collider) : null;
            // The rider and its own mount are never struck. The foot charge passes a null mount.
            if (go == null || go == player.gameObject || go == mount) return null;

            var character = go.GetComponent<Character>();
            // Tamed creatures are skipped whatever the PvP setting.
            if (character == null || character.IsTamed()) return null;

            // A target is allowed when it is an enemy, when its AI can be aggravated, or whenever
            // the rider has PvP on.
            if (!BaseAI.IsEnemy(player, character) && !(character.GetBaseAI()?.IsAggravatable() ?? false) &&
                !player.IsPVPEnabled()) return null;
            return character;
        }

        static HitData LanceHit(Player player, ItemDrop.ItemData weapon, Character character, Collider collider,
            Vector3 tip, Vector3 dir, float damageScale, float push, float stagger)
        {
            var shared = weapon.m_shared;
            // Built like the weapon's own primary melee hit, with push and stagger passed in by
            // the caller.
            var hit = new HitData { m_pushForce = push, m_backstabBonus = shared.m_backstabBonus,
                m_staggerMultiplier = stagger, m_dodgeable = shared.m_dodgeable, m_blockable = shared.m_blockable,
                m_toolTier = (short)shared.m_toolTier, m_skill = shared.m_skillType,
                m_skillRaiseAmount = shared.m_attack.m_raiseSkillAmount,
                m_point = collider.bounds.ClosestPoint(tip), m_dir = dir, m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage = weapon.GetDamage();
            // Weapon damage scaled by the caller's factor times a random skill factor. Couched
            // strikes pass power; the foot charge passes LanceChargeDamage.
            hit.m_damage.Modify(damageScale * player.GetRandomSkillFactor(shared.m_skillType));
            hit.SetAttacker(player);
            character.Damage(hit);

            // The weapon's hit effect faces back along the strike.
            shared.m_hitEffect.Create(hit.m_point, Quaternion.LookRotation(-hit.m_dir), null);
            player.RaiseSkill(shared.m_skillType, shared.m_attack.m_raiseSkillAmount);
            // Each hit costs one durability drain, floored at 0.
            if (shared.m_useDurability)
                weapon.m_durability = Mathf.Max(0f, weapon.m_durability - shared.m_useDurabilityDrain);
            // Returned so the caller can send the hit direction with an unhorse.
            return hit;
        }

        /// <summary>
        /// On foot, a lance swaps in an override where the knife leap slot plays the charge clip.
        /// Otherwise the foot override is undone.
        /// </summary>
        static void FootLance(Player player, Animator animator, Rider rider)
        {
            var lancing = LanceReady && player.m_visEquipment != null && s_lanceItems.Contains(player.m_visEquipment.m_rightItem);
            var withShield = animator.GetInteger(s_statei) == 4 || animator.GetInteger(s_statei) == 6;
            var key = withShield ? "Lance_Charge_Shield" : ChargeClip;

            if (!lancing || !s_clips.ContainsKey(key))
            {
                RestoreFoot(animator, rider);
                return;
            }

            var original = animator.runtimeAnimatorController;
            if (original == null) return;
            // The original is recorded only when the current controller is not already a foot
            // override, so an override never wraps another.
            if (!IsFootController(original)) rider.FootOriginal = original;
            if (rider.FootOriginal == null) return;

            var controlled = GetFootOverride(rider.FootOriginal, key);
            // SetController itself skips the swap when the controller is already the target. The
            // check here avoids the lookup cost.
            if (original != controlled) SetController(animator, controlled);
        }

        static bool IsFootController(RuntimeAnimatorController controller) =>
            controller is AnimatorOverrideController o && s_footOverrides.ContainsValue(o);

        /// <summary>
        /// Puts the original back only while a foot override is still active. If another controller
        /// has taken over, it is left alone, but the saved original is dropped either way.
        /// </summary>
        static void RestoreFoot(Animator animator, Rider rider)
        {
            if (rider.FootOriginal == null) return;
            if (IsFootController(animator.runtimeAnimatorController)) SetController(animator, rider.FootOriginal);
            rider.FootOriginal = null;
        }

        /// <summary>A copy of a controller playing the lance clip in place of the knife's leap attack.</summary>
        static AnimatorOverrideController GetFootOverride(RuntimeAnimatorController original, string clipName)
        {
            // The cache is keyed by controller and clip. The != null check catches a cached
            // override Unity has destroyed.
            if (s_footOverrides.TryGetValue((original, clipName), out var existing) && existing != null) return existing;

            // Wraps the underlying controller, since an override cannot wrap another override.
            var final = original is AnimatorOverrideController o ? o.runtimeAnimatorController : original;
            var copy = new AnimatorOverrideController(final) { name = original.name + " (OdinHorse " + clipName + ")" };
            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>(copy.overridesCount);
            (original as AnimatorOverrideController ?? copy).GetOverrides(overrides);
            for (var i = 0; i < overrides.Count; i++)
                if (overrides[i].Key != null && overrides[i].Key.name == KnifeLeapClip && s_clips.TryGetValue(clipName, out var clip))
                    overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(overrides[i].Key, clip);
            copy.ApplyOverrides(overrides);
            // Caches and returns in one step.
            return s_footOverrides[(original, clipName)] = copy;
        }

        /// <summary>
        /// Runs on the owner during a lance's secondary attack. It adds hits before the attack's
        /// own stab triggers.
        /// </summary>
        static void FootChargeStrike(Player player, Rider rider)
        {
            var charging = player.InAttack() && player.m_currentAttackIsSecondary && HoldsLance(player);
            if (!charging) { rider.Charging = false; return; }

            // The first frame of a charge resets the stab flag and the set of targets already hit.
            if (!rider.Charging)
            {
                rider.Charging = true;
                rider.ChargeStabbed = false;
                rider.ChargeHits.Clear();
            }
            // Once the stab itself has triggered, the attack resolves its own hits.
            if (rider.ChargeStabbed || LanceChargeDamage.Value <= 0f && LanceChargePush.Value <= 0f) return;

            var right = player.GetRightItem();
            var instance = player.m_visEquipment != null ? player.m_visEquipment.m_rightItemInstance : null;
            var tip = instance != null ? instance.transform.Find("tip") : null;
            if (right == null || tip == null || right.m_shared.m_useDurability && right.m_durability <= 0f) return;

            var grip = instance.transform.position;
            // A longer capsule than when couched: from 70% of the way back toward the grip up to
            // the tip, at 1.5 times the radius.
            var from = Vector3.Lerp(tip.position, grip, 0.7f);

            if (s_lanceMask == 0)
                s_lanceMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");

            var hits = Physics.OverlapCapsuleNonAlloc(from, tip.position, LanceHitRadius * 1.5f, s_lanceOverlap, s_lanceMask, QueryTriggerInteraction.Ignore);
            var forward = player.transform.forward;
            for (var i = 0; i < hits; i++)
            {
                var target = LanceTarget(player, s_lanceOverlap[i], null);
                // HashSet.Add returns false for a target already struck, so each one is hit once
                // per charge.
                if (target == null || !rider.ChargeHits.Add(target.gameObject.GetInstanceID())) continue;

                // The push veers 0.6 to whichever side the target stands on. For a target on the
                // right, that is forward + 0.6 × right, about 31° off straight ahead.
                var side = Vector3.Dot(target.transform.position - player.transform.position, player.transform.right) >= 0f ? 1f : -1f;
                var dir = (forward + player.transform.right * (0.6f * side)).normalized;
                // Damage scales by the fixed LanceChargeDamage, not by speed. Stagger uses the
                // secondary attack's multiplier.
                LanceHit(player, right, target, s_lanceOverlap[i], tip.position, dir,
                    LanceChargeDamage.Value, right.m_shared.m_attackForce * LanceChargePush.Value,
                    right.m_shared.m_secondaryAttack.m_staggerMultiplier);
            }
        }

        /// <summary>
        /// Acts only on the owner, and only while it sits in a saddle.
        /// </summary>
        static void Unhorse(Player player, Vector3 dir, float power)
        {
            if (!player.m_nview.IsOwner() || !player.IsAttached() || !(player.GetDoodadController() is Sadle)) return;
            player.AttachStop();
            // Flattened so the push is horizontal. Power 1.5 gives a push of 12 × 1.5 = 18, and
            // any power above 2 still gives 24.
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f) player.ApplyPushback(dir.normalized, UnhorsePush * Mathf.Min(power, 2f));
        }

        /// <summary>Length of one lowering or raising move: the lowering clip's own running time.</summary>
        static float LanceMoveTime()
        {
            // Falls back to 0.5 s when the lowering clip is missing or has no length.
            if (s_clips.TryGetValue(LanceLowerClip, out var clip) && clip.length > 0f) return clip.length;
            return 0.5f;
        }

        /// <summary>
        /// How far through the ride clip a lance state should stand: a move holds its own
        /// progress, and a settled lance holds where the move ended in the canter clip.
        /// </summary>
        static float LanceRideTime(Rider rider)
        {
            // The return value is a normalised time for Animator.Play.
            var move = LanceMoveTime();
            switch (rider.LanceStage)
            {
                case LanceStage.Lowering:
                case LanceStage.Raising:
                    // Mid-move, the fraction of the move done: 0.2 s into a 0.5 s move gives 0.4.
                    return Mathf.Clamp01(rider.LanceTime / move);
                default:
                    // A settled lance starts where a full move would have left the canter clip. A
                    // 0.5 s move over a 2 s canter gives 0.25.
                    return s_clips.TryGetValue(RidePoseName(RideClips[2], "Lance"), out var ride) && ride.length > 0f ?
                        (move / ride.length) % 1f : 0f;
            }
        }

        #endregion

        #region Riding

        /// <summary>
        /// Seconds for the cross-fades between the seat and an aim, a block or the return from an
        /// attack.
        /// </summary>
        const float ReturnToRideFade = 0.2f;
        /// <summary>
        /// The key for a synced bool is this salt plus the parameter hash. Tick reads it to give
        /// back the value the game last synced.
        /// </summary>
        const int ZSyncSalt = 438569;       // ZSyncAnimation's own salt for boolean syncs
        const float AimSmoothing = 12f;     // per second, exponential
        const float ChestYawSmoothing = 10f;
        /// <summary>
        /// Factors applied to each cloth's world velocity and acceleration scales while mounted, so
        /// a rider's cloth moves less with the mount.
        /// </summary>
        const float MountedClothVelocity = 0.25f;
        const float MountedClothAcceleration = 0.1f;
        /// <summary>
        /// Seconds between scans for cloth added since the last scan.
        /// </summary>
        const float ClothScanInterval = 1f;
        /// <summary>
        /// Metres ahead of the hand, along the aim, where projectiles spawn.
        /// </summary>
        const float MountedProjectileLead = 0.4f;

        /// <summary>
        /// Another plugin's bow-pose driver type, found at startup. It stays null when that plugin
        /// is absent.
        /// </summary>
        static Type s_windstrideDriver;
        /// <summary>
        /// A scratch list reused for each cape's renderers.
        /// </summary>
        static readonly List<Renderer> s_capeRenderers = new List<Renderer>();

        /// <summary>
        /// Ranged stands for crossbow fire and staff attacks; Throw is a spear throw.
        /// </summary>
        enum AimMode
        {
            None,
            Ready,
            Bow,
            Throw,
            Ranged,
            Melee,
            Lance,
        }

        /// <summary>
        /// Cycles Raised, Lowering, Couched, Raising and back. Either move can reverse before it
        /// finishes.
        /// </summary>
        enum LanceStage
        {
            Raised,
            Lowering,
            Couched,
            Raising,
        }

        /// <summary>
        /// Per-player mounted state. It lives in s_riders and is updated each frame by Tick and
        /// AimTwistPatch.
        /// </summary>
        sealed class Rider
        {
            /// <summary>
            /// The controller in place on mounting. It is put back on dismount and wrapped by every
            /// mounted override.
            /// </summary>
            public RuntimeAnimatorController Original;
            public bool Mounted;
            /// <summary>
            /// Set while Tick has forced the ride boolean off for an attack or block, so that
            /// boolean is owed back afterwards.
            /// </summary>
            public bool HoldingAttach;
            public float AimWeight;          // eased in and out over the blend time
            public float AimYaw, AimPitch;   // what we last wrote
            public float AimHeading;         // where that leaves the ray
            public float ChestYaw;           // the shoulders' own swing, eased
            /// <summary>
            /// Parallel to PoseBones: the pose the animator left and the pose written after seat
            /// and aim, used to detect untouched bones.
            /// </summary>
            public readonly Quaternion[] AnimatedLocal = new Quaternion[PoseBones.Length];
            public readonly Quaternion[] WrittenLocal = new Quaternion[PoseBones.Length];
            public Vector3 AnimatedHips, WrittenHips;
            public bool Wrote;
            public readonly Dictionary<Cloth, (float velocity, float acceleration)> CalmedCloth =
                new Dictionary<Cloth, (float, float)>();
            public float ClothScanTimer;
            public readonly List<Renderer> HiddenCape = new List<Renderer>();
            /// <summary>
            /// Per layer, the state and time at the last frame our own controller was in place.
            /// SetController uses them after a foreign controller has taken over.
            /// </summary>
            public int[] GoodStates;
            public float[] GoodTimes;
            /// <summary>
            /// The pose-driver component disabled while mounted, so it can be re-enabled.
            /// </summary>
            public Behaviour PausedPoseDriver;
            public string Variant;          // the ride or block pose playing now
            /// <summary>
            /// True when the mount has its own attach boolean but does not keep its clip, so the
            /// rider is moved onto the default seat.
            /// </summary>
            public bool Redirected => RideParam != 0 && !KeepRide;
            public bool Lance;              // the right hand holds a lance
            public LanceStage LanceStage = LanceStage.Raised;
            public float LanceTime;         // seconds into the move
            public bool LanceInput;         // the local held button
            public bool LanceExhausted;     // the stamina has run out, until the input is let go
            /// <summary>
            /// Lance cooldowns: target instance ID to the time the next hit is allowed.
            /// </summary>
            public readonly Dictionary<int, float> LanceHits = new Dictionary<int, float>();
            /// <summary>
            /// Targets already hit during the current foot charge.
            /// </summary>
            public readonly HashSet<int> ChargeHits = new HashSet<int>();

            // Where this mount holds its rider, or has no opinion.
            public MountSeat Seat;
            public int RideParam;     // the boolean this mount's attach animation sets, 0 for the default
            public bool KeepRide;     // the mount keeps its own seated clip
            public int RideBool;      // the boolean held off while an attack or block plays
            public int RideState;     // the seated state the rider sits in

            /// <summary>
            /// The controller the foot override replaced, used by RestoreFoot.
            /// </summary>
            public RuntimeAnimatorController FootOriginal;
            public bool Charging;
            /// <summary>
            /// Set by ChargeStabPatch once the attack's own trigger fires.
            /// </summary>
            public bool ChargeStabbed;
        }

        /// <summary>
        /// Every bone whose pose is written back to what the animation left before each pass,
        /// so the seat and aim are applied to a fresh pose every frame.
        /// </summary>
        static readonly HumanBodyBones[] PoseBones =
        {
            HumanBodyBones.Hips, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg,
            HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.Spine, HumanBodyBones.Chest,
            HumanBodyBones.UpperChest, HumanBodyBones.Head,
        };

        /// <summary>The mount's own facing and up axis, where the rider is attached.</summary>
        static Transform AimBasis(Player player) => player.m_attachPoint != null ? player.m_attachPoint : player.transform;

        /// <summary>
        /// Uses the Rider flag, which Tick sets from the ZDO, so it also holds for remote players.
        /// </summary>
        static bool IsMounted(Character character) =>
            character is Player player && s_riders.TryGetValue(player, out var rider) && rider.Mounted;

        /// <summary>
        /// Only on the local saddle state; remote peers use IsMounted.
        /// </summary>
        static bool IsRidingMount(Player player) => RiddenMount(player) != null;

        /// <summary>The saddle the player sits in, if it is on a mount riders can fight from.</summary>
        static Sadle RiddenMount(Player player)
        {
            // Only a saddle with a character and a matching seat counts.
            var sadle = player.m_attached ? player.GetDoodadController() as Sadle : null;
            if (sadle == null || sadle.GetCharacter() == null) return null;
            return MountInfo(sadle).Combat ? sadle : null;
        }

        /// <summary>Whether the weapon in hand has a mounted version of this attack.</summary>
        static bool HasMountedAttack(Humanoid humanoid, bool secondary)
        {
            // Unarmed, no current weapon means no mounted attack.
            var weapon = humanoid.GetCurrentWeapon();
            if (weapon == null) return false;

            var attack = secondary ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
            var family = attack != null ? FamilyOf(weapon, attack) : null;
            // The family must be recognised, fully loaded and enabled.
            if (family == null || !family.Available || family.Enabled != null && !family.Enabled.Value) return false;
            // Non-draw attacks pass. A draw attack passes only with the bow draw state, so other
            // draw weapons keep the game's behaviour.
            return !attack.m_bowDraw || attack.m_drawAnimationState == BowDrawState;
        }

        /// <summary>Whether a rider's own attack input should be fought for.</summary>
        static bool RiderFights(Player player) =>
            player != null && Enabled.Value && IsRidingMount(player) &&
            (HoldsLance(player) || HasMountedAttack(player, false) || HasMountedAttack(player, true));

        /// <summary>
        /// During a transition it reads the next state, so the aim mode switches as the blend
        /// begins.
        /// </summary>
        static AimMode AimModeOf(Animator animator)
        {
            var state = animator.IsInTransition(0) ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            if (state.fullPathHash == s_bowAimState || state.fullPathHash == s_bowFireState) return AimMode.Bow;
            if (state.fullPathHash == s_spearThrowState) return AimMode.Throw;
            if (state.fullPathHash == s_crossbowFireState) return AimMode.Ranged;
            // An attack in posture 12, the staff posture, aims like a ranged weapon.
            if (state.tagHash == s_attackTag && animator.GetInteger(s_statei) == 12) return AimMode.Ranged;
            if (state.tagHash == s_attackTag) return AimMode.Melee;
            // Outside attacks and aims, a posture with a weapon held ready still aims the upper
            // body, just without pitch.
            return ReadyStates.Contains(animator.GetInteger(s_statei)) ? AimMode.Ready : AimMode.None;
        }

        /// <summary>A direction clamped to the bow's turn and pitch limits, relative to the mount.</summary>
        static Vector3 ClampAim(Transform body, Vector3 dir, out float yaw, out float pitch)
        {
            // Angles are taken in the mount's space. A look 90° to the right with BowTurnRight at
            // 60 clamps to 60°.
            var local = body.InverseTransformDirection(dir);
            yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -BowTurnLeft.Value, BowTurnRight.Value);
            var flat = new Vector2(local.x, local.z).magnitude;
            pitch = Mathf.Clamp(Mathf.Atan2(local.y, flat) * Mathf.Rad2Deg, -BowPitch.Value, BowPitch.Value);
            // Rebuilds the ray from the clamped angles, back in world space.
            return body.rotation * (Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
        }

        /// <summary>How far the shoulder line has swung about the mount's up axis.</summary>
        static float ChestYaw(Animator animator, Transform basis)
        {
            // Measures the left-to-right shoulder vector in the mount's space.
            var left = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            var right = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            if (left == null || right == null) return 0f;
            var dir = basis.InverseTransformDirection(right.position - left.position);
            // 0 when the shoulders lie along the mount's right axis. A yaw of θ to the right moves
            // the right shoulder back to z = -sin θ, so the result is +θ, matching the aim's sign.
            return Mathf.Atan2(-dir.z, dir.x) * Mathf.Rad2Deg;
        }

        /// <summary>A state during which the rider must not be held in the seated clip.</summary>
        static bool HoldsRide(AnimatorStateInfo state) =>
            state.tagHash == s_attackTag || state.fullPathHash == s_bowAimState || BlockStateHashes.Contains(state.fullPathHash);

        /// <summary>
        /// If a bone still holds exactly what was written last frame, the animator did not pose it
        /// this frame, so its animated pose is put back. Without this, seat and aim offsets would
        /// stack frame after frame. Otherwise the current pose is taken as freshly animated.
        /// </summary>
        static void RestoreAnimatedPose(Animator animator, Rider rider)
        {
            for (var i = 0; i < PoseBones.Length; i++)
            {
                var bone = animator.GetBoneTransform(PoseBones[i]);
                if (bone == null) continue;

                // What Animate left, as long as nothing else has touched the bone since.
                if (rider.Wrote && bone.localRotation == rider.WrittenLocal[i]) bone.localRotation = rider.AnimatedLocal[i];
                else rider.AnimatedLocal[i] = bone.localRotation;
            }

            var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            if (hips != null)
            {
                if (rider.Wrote && hips.localPosition == rider.WrittenHips) hips.localPosition = rider.AnimatedHips;
                else rider.AnimatedHips = hips.localPosition;
            }
            // Cleared until AimTwistPatch records what it writes this frame.
            rider.Wrote = false;
        }

        /// <summary>
        /// One override per original controller and variant, built on first request. The variant
        /// may be null when a mount keeps its own clip.
        /// </summary>
        static AnimatorOverrideController GetOverride(RuntimeAnimatorController original, string variant)
        {
            if (s_overrides.TryGetValue((original, variant), out var existing) && existing != null) return existing;

            // Our own controllers are overrides of the game's one, and an override cannot itself
            // be overridden. So always wrap the game's controller.
            var final = original is AnimatorOverrideController o ? o.runtimeAnimatorController : original;
            var copy = new AnimatorOverrideController(final) { name = original.name + " (OdinHorse mounted " + variant + ")" };
            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>(copy.overridesCount);
            (original as AnimatorOverrideController ?? copy).GetOverrides(overrides);
            for (var i = 0; i < overrides.Count; i++)
            {
                var from = overrides[i].Key;
                if (from == null) continue;
                // ClipMap comes first, then the ride clips under a variant, then block clips. A
                // name with no loaded clip leaves that slot as the original had it.
                var pose = ClipMap.TryGetValue(from.name, out var mapped) ? mapped :
                    variant != null && RideClips.Contains(from.name) ? RideClipFor(from.name, variant) :
                    BlockClipFor(from.name, variant);
                if (pose != null && s_clips.TryGetValue(pose, out var clip))
                    overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(from, clip);
            }
            copy.ApplyOverrides(overrides);
            return s_overrides[(original, variant)] = copy;
        }

        /// <summary>
        /// Swaps the controller, carrying its parameters and states over, or the last good
        /// pose when another controller had taken over.
        /// </summary>
        static void SetController(Animator animator, RuntimeAnimatorController controller, Rider restore = null)
        {
            // Same controller: nothing to carry over.
            if (animator.runtimeAnimatorController == controller) return;

            // Parameters are snapshotted as floats before the swap, because assigning a controller
            // resets them. Triggers fall to the default branch and are not carried over.
            var parameters = animator.parameters;
            var values = new float[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                switch (parameter.type)
                {
                    case AnimatorControllerParameterType.Bool:
                        values[i] = animator.GetBool(parameter.nameHash) ? 1f : 0f;
                        break;
                    case AnimatorControllerParameterType.Float:
                        values[i] = animator.GetFloat(parameter.nameHash);
                        break;
                    case AnimatorControllerParameterType.Int:
                        values[i] = animator.GetInteger(parameter.nameHash);
                        break;
                    default:
                        values[i] = 0f;
                        break;
                }
            }

            // The current state of each layer is kept so playback continues where it was.
            var states = new AnimatorStateInfo[animator.layerCount];
            for (var layer = 0; layer < states.Length; layer++) states[layer] = animator.GetCurrentAnimatorStateInfo(layer);

            animator.runtimeAnimatorController = controller;

            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                switch (parameter.type)
                {
                    case AnimatorControllerParameterType.Bool:
                        animator.SetBool(parameter.nameHash, values[i] > 0f);
                        break;
                    case AnimatorControllerParameterType.Float:
                        animator.SetFloat(parameter.nameHash, values[i]);
                        break;
                    case AnimatorControllerParameterType.Int:
                        animator.SetInteger(parameter.nameHash, (int)values[i]);
                        break;
                }
            }

            // Min guards against a controller with fewer layers than the old one.
            for (var layer = 0; layer < Mathf.Min(states.Length, animator.layerCount); layer++)
            {
                // When a foreign controller had displaced ours, its states mean nothing to ours,
                // so the last good pose recorded under our controller is replayed instead.
                if (restore?.GoodStates != null && layer < restore.GoodStates.Length)
                    animator.Play(restore.GoodStates[layer], layer, restore.GoodTimes[layer]);
                else
                    animator.Play(states[layer].fullPathHash, layer, states[layer].normalizedTime);
            }
            // Evaluates at zero time so this frame already shows the restored pose.
            animator.Update(0f);
        }

        /// <summary>
        /// Only an enabled driver is disabled and remembered, so one disabled by its own plugin is
        /// never turned back on here.
        /// </summary>
        static void PausePoseDriver(Player player, Rider rider)
        {
            if (s_windstrideDriver == null) return;
            var driver = player.GetComponent(s_windstrideDriver) as Behaviour;
            if (driver != null && driver.enabled)
            {
                driver.enabled = false;
                rider.PausedPoseDriver = driver;
            }
        }

        static void ResumePoseDriver(Rider rider)
        {
            if (rider.PausedPoseDriver != null) rider.PausedPoseDriver.enabled = true;
            rider.PausedPoseDriver = null;
        }

        static bool IsOurController(RuntimeAnimatorController controller) =>
            controller is AnimatorOverrideController o && s_overrides.ContainsValue(o);

        /// <summary>
        /// Arrays are reallocated only when the layer count changes. They are refreshed every
        /// mounted frame.
        /// </summary>
        static void RememberGoodPose(Animator animator, Rider rider)
        {
            var layers = animator.layerCount;
            if (rider.GoodStates == null || rider.GoodStates.Length != layers)
            {
                rider.GoodStates = new int[layers];
                rider.GoodTimes = new float[layers];
            }
            for (var layer = 0; layer < layers; layer++)
            {
                var state = animator.GetCurrentAnimatorStateInfo(layer);
                rider.GoodStates[layer] = state.fullPathHash;
                rider.GoodTimes[layer] = state.normalizedTime;
            }
        }

        /// <summary>Puts our controller back when another one has replaced it while mounted.</summary>
        static bool ReclaimController(Player player, Animator animator, Rider rider)
        {
            // Nothing to reclaim before mounting has captured an original, or when ours or the
            // original is already in place.
            if (rider.Original == null) return false;
            var current = animator.runtimeAnimatorController;
            if (IsOurController(current) || current == rider.Original) return false;

            // A kept ride leaves the variant null; otherwise a missing variant becomes Plain.
            var variant = rider.KeepRide ? rider.Variant : rider.Variant ?? PlainVariant;
            // Returns true so the caller can replay a trigger the swap would have dropped.
            SetController(animator, GetOverride(rider.Original, variant), rider);
            return true;
        }

        /// <summary>Damps the cloth's reaction to the mount's movement, rescanning now and then for new cloth.</summary>
        static void CalmCloth(Player player, Rider rider, float dt)
        {
            // Scans at most once per ClothScanInterval. Right after RestoreCloth the timer is 0,
            // so the next frame scans at once.
            rider.ClothScanTimer -= dt;
            if (rider.ClothScanTimer > 0f) return;
            rider.ClothScanTimer = ClothScanInterval;

            foreach (var cloth in player.GetComponentsInChildren<Cloth>())
            {
                if (rider.CalmedCloth.ContainsKey(cloth)) continue;
                // Each cloth's own scales are saved only once, so repeated scans never shrink them
                // twice.
                rider.CalmedCloth[cloth] = (cloth.worldVelocityScale, cloth.worldAccelerationScale);
                cloth.worldVelocityScale *= MountedClothVelocity;
                cloth.worldAccelerationScale *= MountedClothAcceleration;
            }
        }

        /// <summary>
        /// Runs every mounted frame. Only renderers still enabled are hidden and recorded, so a
        /// renderer is never recorded twice.
        /// </summary>
        static void HideCapeOf(Player player, Rider rider)
        {
            var capes = player.m_visEquipment != null ? player.m_visEquipment.m_shoulderItemInstances : null;
            if (capes == null) return;

            foreach (var cape in capes)
            {
                if (cape == null) continue;
                // This overload clears the list and fills it with this cape's renderers.
                cape.GetComponentsInChildren(s_capeRenderers);
                foreach (var renderer in s_capeRenderers)
                {
                    if (!renderer.enabled) continue;
                    renderer.enabled = false;
                    rider.HiddenCape.Add(renderer);
                }
            }
        }

        /// <summary>
        /// Destroyed renderers are skipped, and the list is emptied either way.
        /// </summary>
        static void ShowCape(Rider rider)
        {
            foreach (var renderer in rider.HiddenCape)
                if (renderer != null) renderer.enabled = true;
            rider.HiddenCape.Clear();
        }

        /// <summary>
        /// Restores the saved scales of every cloth still alive, then resets the timer so the next
        /// mount scans at once.
        /// </summary>
        static void RestoreCloth(Rider rider)
        {
            foreach (var kv in rider.CalmedCloth)
            {
                if (kv.Key == null) continue;
                kv.Key.worldVelocityScale = kv.Value.velocity;
                kv.Key.worldAccelerationScale = kv.Value.acceleration;
            }
            rider.CalmedCloth.Clear();
            rider.ClothScanTimer = 0f;
        }

        /// <summary>
        /// Runs after every Player.Update on every peer. The owner decides and publishes the
        /// mounted state; every peer then applies controller, seat, lance and ride-bool handling
        /// from the synced values.
        /// </summary>
        static void Tick(Player player)
        {
            var view = player.m_nview;
            var animator = player.m_animator;
            // Players without a valid network view or animator are skipped entirely.
            if (view == null || !view.IsValid() || animator == null) return;

            var zdo = view.GetZDO();

            bool mounted;
            var rider = s_riders.GetOrCreateValue(player);

            if (view.IsOwner())
            {
                // With the feature disabled, a rider counts as unmounted, which runs the dismount
                // cleanup below.
                var sadle = Enabled.Value ? RiddenMount(player) : null;
                var seat = sadle != null ? MountInfo(sadle).Seat : null;
                mounted = sadle != null;
                var attach = sadle != null ? sadle.m_attachAnimation : "";
                // The default lox attach and an empty attach both publish 0.
                var rideHash = mounted && !string.IsNullOrEmpty(attach) && attach != "attach_lox" ?
                    ZSyncAnimation.GetHash(attach) : 0;
                // Only ever written when it changes.
                if (zdo.GetBool(s_mountedKey, false) != mounted) zdo.Set(s_mountedKey, mounted);
                // ZDO fields are written only on change, so a steady ride sends no updates.
                if (zdo.GetInt(s_mountSeatKey, 0) != (seat != null ? seat.Hash : 0))
                    zdo.Set(s_mountSeatKey, seat != null ? seat.Hash : 0, false);
                if (zdo.GetInt(s_mountRideKey, 0) != rideHash) zdo.Set(s_mountRideKey, rideHash, false);
                // The state the attach clip runs on, so every peer seats its character that way.
                var keepHash = mounted && seat != null && seat.KeepRidingAnimation ? RideStateFor(attach) : 0;
                if (zdo.GetInt(s_mountKeepKey, 0) != keepHash) zdo.Set(s_mountKeepKey, keepHash, false);
            }
            else mounted = zdo.GetBool(s_mountedKey, false);

            // Resolved from the hash on every peer. An unknown hash leaves the seat null, and
            // ApplySeat is then skipped.
            rider.Seat = mounted ? SeatByHash(zdo.GetInt(s_mountSeatKey, 0)) : null;

            if (mounted != rider.Mounted)
            {
                if (mounted)
                {
                    // The foot override is undone first, so Original is the game's controller and
                    // not the foot copy.
                    RestoreFoot(animator, rider);
                    rider.Original = animator.runtimeAnimatorController;

                    // Either what this mount holds its rider by, or what it does instead.
                    rider.RideParam = zdo.GetInt(s_mountRideKey, 0);
                    var keep = zdo.GetInt(s_mountKeepKey, 0);
                    rider.KeepRide = keep != 0;
                    // The boolean held off during attacks is the mount's own when it keeps its
                    // clip and has one; otherwise it is attach_lox.
                    rider.RideBool = rider.KeepRide && rider.RideParam != 0 ? rider.RideParam : s_attachLox;
                    rider.RideState = rider.KeepRide ? keep : s_rideLox;
                }
                else if (rider.Original != null)
                {
                    // A redirected rider had attach_lox forced on, so it is released here.
                    if (rider.Redirected) animator.SetBool(s_attachLox, false);
                    rider.RideParam = 0;
                    rider.KeepRide = false;
                    // Undoes, in turn, the controller, cloth, pose driver and cape.
                    SetController(animator, rider.Original);
                    RestoreCloth(rider);
                    ResumePoseDriver(rider);
                    ShowCape(rider);
                    rider.Original = null;
                }

                rider.Mounted = mounted;
                // The lance resets on both mounting and dismounting, with the couch input cleared
                // too.
                rider.HoldingAttach = false;
                rider.LanceStage = LanceStage.Raised;
                rider.LanceTime = 0f;
                rider.LanceInput = false;
            }

            // On foot, the lance charge setup runs instead. Only the owner deals charge hits.
            if (!mounted) { FootLance(player, animator, rider); if (view.IsOwner()) FootChargeStrike(player, rider); return; }
            // No controller was captured on mounting, so there is nothing to override.
            if (rider.Original == null) return;

            CalmCloth(player, rider, Time.deltaTime);
            PausePoseDriver(player, rider);
            // Turning HideCape off mid-ride shows the cape again on the next frame.
            if (HideCape.Value) HideCapeOf(player, rider);
            else if (rider.HiddenCape.Count > 0) ShowCape(rider);

            // The stage before LanceVariant advances it, to detect a move starting or ending this
            // frame.
            var before = rider.LanceStage;
            // A lance's variant comes first. A kept ride uses null; otherwise the posture's
            // variant, or Plain for unarmed and unlisted postures.
            var variant = LanceVariant(player, animator, rider, zdo, view.IsOwner(), Time.deltaTime) ??
                (rider.KeepRide ? null :
                RideVariants.TryGetValue(animator.GetInteger(s_statei), out var v) ? v : PlainVariant);
            rider.Variant = variant;

            var target = GetOverride(rider.Original, variant);
            if (animator.runtimeAnimatorController != target)
            {
                var displaced = animator.runtimeAnimatorController;
                // The last good pose is replayed only when a foreign controller displaced ours. A
                // swap between our own variants carries the live states over.
                var restore = !IsOurController(displaced) && displaced != rider.Original ? rider : null;
                SetController(animator, target, restore);

                // The swap restarts the seated state: put a lance move back where it was.
                if (rider.Lance && rider.LanceStage != before && animator.GetCurrentAnimatorStateInfo(0).fullPathHash == rider.RideState)
                {
                    // The swap restarts the seated state, so it is replayed at the lance's
                    // progress from LanceRideTime.
                    animator.Play(rider.RideState, 0, LanceRideTime(rider));
                    animator.Update(0f);
                }
            }

            // Recorded after any swap, so it always describes our own controller.
            RememberGoodPose(animator, rider);

            // Only the owner strikes. Remote peers just show the pose.
            if (rider.Lance && view.IsOwner()) LanceStrike(player, rider);

            var state = animator.GetCurrentAnimatorStateInfo(0);
            var transition = animator.IsInTransition(0);
            var upcoming = transition ? animator.GetNextAnimatorStateInfo(0) : default;

            // A bow drawn while sitting in the ride state goes straight to the aim.
            if (!transition && state.fullPathHash == rider.RideState && animator.GetBool(s_bowAim))
                animator.CrossFadeInFixedTime(s_bowAimState, ReturnToRideFade, 0);

            // A block raised while sitting in the ride state goes straight to the posture's block.
            else if (!transition && state.fullPathHash == rider.RideState && animator.GetBool(s_blocking))
                animator.CrossFadeInFixedTime(BlockStates.TryGetValue(animator.GetInteger(s_statei), out var guard) ? guard : BlockStates[0],
                    ReturnToRideFade, 0);

            // Leaving an attack or block for the standing movement goes back to the seat instead.
            else if (transition && HoldsRide(state) && upcoming.fullPathHash == s_movement)
                animator.CrossFadeInFixedTime(rider.RideState, ReturnToRideFade, 0);

            // Whether the animator is in, or heading into, a state that must not be pulled back
            // into the seat.
            var sitting = transition ? HoldsRide(upcoming) : HoldsRide(state);

            // A redirected rider never uses the mount's own boolean, so it is held off every
            // frame.
            if (rider.Redirected) animator.SetBool(rider.RideParam, false);

            if (sitting)
            {
                // With the ride boolean off, the animator does not cut an attack, aim or block
                // short to return to the seat.
                animator.SetBool(rider.RideBool, false);
                rider.HoldingAttach = true;
            }
            else if (rider.Redirected)
            {
                // A redirected rider sits in the default seat through attach_lox.
                animator.SetBool(s_attachLox, true);
                rider.HoldingAttach = false;
            }
            else if (rider.HoldingAttach)
            {
                // Hands back the value the game last synced for that boolean, instead of assuming
                // true.
                animator.SetBool(rider.RideBool, zdo.GetInt(ZSyncSalt + rider.RideBool, 0) != 0);
                rider.HoldingAttach = false;
            }
        }

        /// <summary>
        /// Returns the first loaded assembly's match, or null when no assembly has the type.
        /// </summary>
        static Type FindLoadedType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(fullName, false);
                if (type != null) return type;
            }
            return null;
        }

        #endregion

        #region Patches

        /// <summary>
        /// Marks the moment the charge's own stab triggers, which ends FootChargeStrike's extra
        /// hits for that charge.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        static class ChargeStabPatch
        {
            static void Prefix(Attack __instance)
            {
                if (__instance.m_character is Player player && s_riders.TryGetValue(player, out var rider) && rider.Charging)
                    rider.ChargeStabbed = true;
            }
        }

        /// <summary>
        /// Registers the unhorse RPC on every player with a ZDO, so any peer can send it.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        static class PlayerAwakePatch
        {
            static void Postfix(Player __instance)
            {
                if (__instance.m_nview == null || __instance.m_nview.GetZDO() == null) return;
                __instance.m_nview.Register<Vector3, float>(UnhorseRpc, (_, dir, power) => Unhorse(__instance, dir, power));
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class PlayerUpdatePatch
        {
            /// <summary>
            /// Runs Tick after each Player.Update, on every peer.
            /// </summary>
            static void Postfix(Player __instance) => Tick(__instance);
        }

        /// <summary>
        /// The game drops attack input while attached. A rider's attacks are kept back here
        /// and handed back afterwards; a lance's button couches the lance instead.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        static class SetControlsPatch
        {
            static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
                ref bool secondaryAttackHold, out (bool, bool, bool, bool)? __state)
            {
                __state = null;
                // Only a rider on a combat mount is affected.
                if (!Enabled.Value || !IsRidingMount(__instance)) return;

                if (HoldsLance(__instance))
                {
                    var rider = s_riders.GetOrCreateValue(__instance);
                    var pressed = attack || attackHold;
                    // Releasing the button clears exhaustion, so the next press can couch again.
                    if (!pressed) rider.LanceExhausted = false;
                    rider.LanceInput = pressed && !rider.LanceExhausted;
                    // Every attack input is swallowed, so holding the button only couches the
                    // lance.
                    attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                    return;
                }

                // Only inputs whose weapon has a mounted version are held back. The rest pass to
                // the game unchanged.
                var primary = (attack || attackHold) && HasMountedAttack(__instance, false);
                var secondary = (secondaryAttack || secondaryAttackHold) && HasMountedAttack(__instance, true);
                if (!primary && !secondary) return;

                // Records which inputs were held back, for the postfix to re-apply.
                __state = (primary && attack, primary && attackHold, secondary && secondaryAttack, secondary && secondaryAttackHold);
                if (primary) attack = attackHold = false;
                if (secondary) secondaryAttack = secondaryAttackHold = false;
            }

            static void Postfix(Player __instance, (bool, bool, bool, bool)? __state)
            {
                // Nothing is re-applied if the game has detached the player meanwhile.
                if (!__state.HasValue || !__instance.IsAttached()) return;
                var held = __state.Value;
                // OR'd in, so flags the game set itself stay set.
                __instance.m_attack |= held.Item1;
                __instance.m_attackHold |= held.Item2;
                __instance.m_secondaryAttack |= held.Item3;
                __instance.m_secondaryAttackHold |= held.Item4;
            }
        }

        /// <summary>Another riding mod's mounted attacks stand down while this one fights.</summary>
        [HarmonyPatch]
        static class BetterRidingMountAttackPatch
        {
            static MethodBase Target
            {
                get
                {
                    // Looked up by name, since this other riding plugin's type is not referenced
                    // directly.
                    var type = FindLoadedType("BetterRiding.Behaviour.MountAttackController");
                    return type != null ? AccessTools.Method(type, "Update") : null;
                }
            }

            /// <summary>
            /// Without the type, Prepare returns false and Harmony skips this patch.
            /// </summary>
            static bool Prepare() => Target != null;
            static MethodBase TargetMethod() => Target;
            /// <summary>
            /// Returning false skips the other plugin's update while the local player fights here.
            /// </summary>
            static bool Prefix() => !RiderFights(Player.m_localPlayer);
        }

        [HarmonyPatch]
        static class BetterRidingRestrictAttackPatch
        {
            static MethodBase Target
            {
                get
                {
                    // A nested patch class of the same plugin. Its prefix, not the game method, is
                    // the target.
                    var type = FindLoadedType("BetterRiding.Behaviour.MountAttackController+Ygg_RestrictPlayerAttack");
                    return type != null ? AccessTools.Method(type, "Prefix") : null;
                }
            }

            static bool Prepare() => Target != null;
            static MethodBase TargetMethod() => Target;
            /// <summary>
            /// Skips the other plugin's attack restriction for the player passed as its first
            /// argument.
            /// </summary>
            static bool Prefix(Player __0) => !RiderFights(__0);
        }

        /// <summary>
        /// The player Balrond's equipment transitions are checking an attack for; while it
        /// does, a fighting rider is reported as not attached.
        /// </summary>
        static Player s_balrondRider;

        [HarmonyPatch]
        static class BalrondAttachedCheckPatch
        {
            /// <summary>
            /// Looked up on each access; Prepare and TargetMethods both use it.
            /// </summary>
            static Type Coordinator => FindLoadedType("Balrond.Features.Combat.EquipmentTransitionCoordinator");

            static bool Prepare() => Coordinator != null;
            /// <summary>
            /// Patches whichever of the two named methods exist.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods() =>
                new[] { "CanStartAttack", "AllowNativeHitTrigger" }
                    .Select(name => AccessTools.Method(Coordinator, name))
                    .Where(method => method != null);

            /// <summary>
            /// The first argument may be a Player or an Attack, depending on the method.
            /// </summary>
            static void Prefix(object __0)
            {
                Player player;
                switch (__0)
                {
                    case Player p:
                        player = p;
                        break;
                    case Attack attack:
                        player = attack.m_character as Player;
                        break;
                    default:
                        player = null;
                        break;
                }
                // Only a rider whose attacks this class handles is reported as not attached.
                s_balrondRider = player != null && RiderFights(player) ? player : null;
            }

            /// <summary>
            /// A finalizer clears the field even when the method throws.
            /// </summary>
            static void Finalizer() => s_balrondRider = null;
        }

        /// <summary>The rider the game is starting a mounted attack for, while it does.</summary>
        static Player s_seatedAttacker;

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static class StartAttackPatch
        {
            /// <summary>
            /// Recorded only when the attack about to start has a mounted version.
            /// </summary>
            static void Prefix(Humanoid __instance, bool secondaryAttack)
            {
                if (Enabled.Value && __instance is Player player && IsRidingMount(player) &&
                    HasMountedAttack(player, secondaryAttack))
                    s_seatedAttacker = player;
            }

            /// <summary>
            /// Cleared even if StartAttack throws, so CanMovePatch applies only during the call.
            /// </summary>
            static void Finalizer() => s_seatedAttacker = null;
        }

        /// <summary>The rider whose bow draw is being updated, while it is.</summary>
        static Player s_drawingRider;

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateAttackBowDraw))]
        static class UpdateAttackBowDrawPatch
        {
            static void Prefix(Player __instance, ItemDrop.ItemData weapon)
            {
                // Only bows with the "bow_aim" draw state are let through.
                if (Enabled.Value && IsRidingMount(__instance) && weapon.m_shared.m_attack.m_drawAnimationState == BowDrawState)
                    s_drawingRider = __instance;
            }

            /// <summary>
            /// Cleared even on exception, so IsAttached is false only during the draw update.
            /// </summary>
            static void Finalizer() => s_drawingRider = null;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.IsAttached))]
        static class IsAttachedPatch
        {
            static void Postfix(Player __instance, ref bool __result)
            {
                // Makes IsAttached report false during the bow draw update or the coordinator's
                // checks, so those let the action proceed.
                if (ReferenceEquals(__instance, s_drawingRider) || ReferenceEquals(__instance, s_balrondRider)) __result = false;
            }
        }

        /// <summary>
        /// Foot IK plants the feet on whatever is below them; on a mount that only pulls the
        /// legs about, so it is turned off while mounted.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.UpdateFootIK))]
        static class UpdateFootIKPatch
        {
            /// <summary>
            /// Zeroes each foot's IK weights and skips the game's foot IK for mounted characters.
            /// </summary>
            static bool Prefix(CharacterAnimEvent __instance)
            {
                if (!IsMounted(__instance.m_character)) return true;

                foreach (var foot in __instance.m_feets)
                {
                    __instance.m_animator.SetIKPositionWeight(foot.m_ikHandle, 0f);
                    __instance.m_animator.SetIKRotationWeight(foot.m_ikHandle, 0f);
                    foot.m_ikWeight = 0f;
                }
                return false;
            }
        }

        /// <summary>
        /// After the animation has posed the rider: applies the mount's seat and turns the
        /// upper body toward the aim.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomLateUpdate))]
        static class AimTwistPatch
        {
            /// <summary>
            /// The order matters: the animated pose is restored first, then the seat, then the aim,
            /// and the written pose is recorded last for RestoreAnimatedPose next frame.
            /// </summary>
            static void Postfix(CharacterAnimEvent __instance, float deltaTime)
            {
                if (!(__instance.m_character is Player player) || !s_riders.TryGetValue(player, out var rider) || !rider.Mounted) return;

                var animator = __instance.m_animator;

                RestoreAnimatedPose(animator, rider);
                // A mount that keeps its own clip is not adjusted.
                if (!rider.KeepRide && rider.Seat is MountSeat withSeat && withSeat.Adjusts)
                    ApplySeat(animator, AimBasis(player), withSeat);

                Aim(__instance, player, rider, animator, deltaTime);

                // Recorded after every write, so next frame's comparison sees exactly this pose.
                for (var i = 0; i < PoseBones.Length; i++)
                {
                    var bone = animator.GetBoneTransform(PoseBones[i]);
                    if (bone != null) rider.WrittenLocal[i] = bone.localRotation;
                }
                var written = animator.GetBoneTransform(HumanBodyBones.Hips);
                if (written != null) rider.WrittenHips = written.localPosition;
                rider.Wrote = true;
            }

            /// <summary>Writes the mount's seat offsets on top of what its animation poses this frame.</summary>
            static void ApplySeat(Animator animator, Transform body, MountSeat seat)
            {
                var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
                // Moves the hips in world space along the mount's up and forward axes, carrying
                // the whole body.
                if (hips != null) hips.position += body.up * seat.SeatHeight + body.forward * seat.SeatForward;

                // About the hips, so the whole body leans with it.
                if (hips != null && seat.SeatTilt != 0f)
                    hips.rotation = Quaternion.AngleAxis(seat.SeatTilt, body.right) * hips.rotation;

                // With LeanForward 10 and a chest present, spine and chest each turn 5°. Since the
                // chest is the spine's child, the upper body leans 10° in total.
                if (seat.LeanForward != 0f)
                {
                    var spine = animator.GetBoneTransform(HumanBodyBones.Spine);
                    var chest = animator.GetBoneTransform(HumanBodyBones.Chest);
                    // Split between the spine and the chest when both are there.
                    var share = chest != null ? 0.5f : 1f;
                    if (spine != null) spine.rotation = Quaternion.AngleAxis(seat.LeanForward * share, body.right) * spine.rotation;
                    if (chest != null) chest.rotation = Quaternion.AngleAxis(seat.LeanForward * share, body.right) * chest.rotation;
                }

                // The outward direction is left for the left leg and right for the right leg, so
                // both legs spread away from the mount.
                Leg(animator, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, -body.right, body, seat);
                Leg(animator, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, body.right, body, seat);
            }

            /// <summary>
            /// Drops, spreads and turns one leg at the femur, then bends the knee. The shin and
            /// foot follow, since they are the femur's children in the hierarchy.
            /// </summary>
            static void Leg(Animator animator, HumanBodyBones upperBone, HumanBodyBones lowerBone, HumanBodyBones footBone,
                Vector3 outward, Transform body, MountSeat seat)
            {
                // A leg missing any of its three bones is left as animated.
                var upper = animator.GetBoneTransform(upperBone);
                var lower = animator.GetBoneTransform(lowerBone);
                var foot = animator.GetBoneTransform(footBone);
                if (upper == null || lower == null || foot == null) return;

                // First let the femurs drop, about the mount's right axis so they stay parallel.
                if (seat.ThighsDown != 0f) upper.rotation = Quaternion.AngleAxis(seat.ThighsDown, body.right) * upper.rotation;

                // Then widen them, about an axis taken from where they hang after that drop.
                var thighDir = (lower.position - upper.position).normalized;
                // Turning the thigh about thigh × outward swings it toward outward, so a positive
                // LegsOut spreads the leg. When the thigh already points along outward, the axis
                // vanishes and the spread is skipped.
                var crossAxis = Vector3.Cross(thighDir, outward);
                if (seat.LegsOut != 0f && crossAxis.sqrMagnitude > 1e-6f)
                    upper.rotation = Quaternion.AngleAxis(seat.LegsOut, crossAxis.normalized) * upper.rotation;

                // Re-measured, since the spread moved the knee.
                thighDir = (lower.position - upper.position).normalized;
                var shinDir = (foot.position - lower.position).normalized;

                if (seat.FeetOut != 0f)
                {
                    // The sign follows which side the knee bends relative to outward, so the same
                    // FeetOut turns both legs mirror-wise.
                    var inward = Vector3.Dot(Vector3.Cross(thighDir, shinDir), outward) >= 0f ? 1f : -1f;
                    upper.rotation = Quaternion.AngleAxis(seat.FeetOut * inward, thighDir) * upper.rotation;
                }

                if (seat.KneeBend != 0f)
                {
                    thighDir = (lower.position - upper.position).normalized;
                    shinDir = (foot.position - lower.position).normalized;

                    // The knee hinges about the plane of thigh and shin. A straight leg gives no
                    // plane, so the mount's right axis is used.
                    var hinge = Vector3.Cross(thighDir, shinDir);
                    if (hinge.sqrMagnitude < 1e-6f) hinge = body.right;
                    lower.rotation = Quaternion.AngleAxis(seat.KneeBend, hinge.normalized) * lower.rotation;
                }
            }

            static void Aim(CharacterAnimEvent animEvent, Player player, Rider rider, Animator animator, float deltaTime)
            {
                // A held lance always aims in lance mode, whatever state plays.
                var mode = rider.Lance ? AimMode.Lance : AimModeOf(animator);
                // With AimBlendTime 0.25 and a 0.02 s frame, the weight moves 0.08 per frame and
                // reaches 1 in 0.25 s.
                var step = AimBlendTime.Value > 0f ? deltaTime / AimBlendTime.Value : 1f;
                rider.AimWeight = Mathf.MoveTowards(rider.AimWeight, mode != AimMode.None ? 1f : 0f, step);

                // The owner reads its own look direction, a remote peer the head look it was sent.
                var local = player.m_nview.IsOwner();
                // The owner reads its own look direction; a remote peer uses the head look it was
                // sent.
                var aim = local ? player.GetLookDir() : animEvent.m_headLookDir;

                // Without weight or a direction, the pose is left as animated and the stored
                // angles are kept.
                if (rider.AimWeight <= 0f || aim == Vector3.zero) return;

                // The mount's facing and own up axis, so the clamp and the twist both follow it.
                var body = AimBasis(player);
                var bowHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                var drawHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
                var state = animator.GetCurrentAnimatorStateInfo(0);

                // The owner follows at once; a remote peer is eased, by the frame's own time.
                var blend = local ? 1f : 1f - Mathf.Exp(-AimSmoothing * deltaTime);

                // For the owner, capped at the configured turn speed when there is one.
                float Approach(float current, float target) => local && BodyTurnSpeed.Value > 0f ?
                    Mathf.MoveTowards(current, target, BodyTurnSpeed.Value * deltaTime) : Mathf.Lerp(current, target, blend);

                // The lance aims from the mount's facing, with its own limits.
                if (mode == AimMode.Lance)
                {
                    var ray = body.InverseTransformDirection(aim);
                    var yaw = Mathf.Atan2(ray.x, ray.z) * Mathf.Rad2Deg;
                    var pitch = Mathf.Atan2(ray.y, new Vector2(ray.x, ray.z).magnitude) * Mathf.Rad2Deg;
                    rider.AimYaw = Approach(rider.AimYaw, Mathf.Clamp(yaw, -LanceTurnLeft.Value, LanceTurnRight.Value));
                    rider.AimPitch = Approach(rider.AimPitch, Mathf.Clamp(pitch, -LancePitch.Value, LancePitch.Value));
                    rider.AimHeading = rider.AimYaw;
                }
                else if (mode == AimMode.Ready || mode == AimMode.Melee || mode == AimMode.Throw || mode == AimMode.Ranged)
                {
                    // The shoulders' own swing in the ready pose, so the turn starts from it.
                    if (mode == AimMode.Ready && !animator.IsInTransition(0))
                        rider.ChestYaw = Mathf.LerpAngle(rider.ChestYaw, ChestYaw(animator, body), 1f - Mathf.Exp(-ChestYawSmoothing * deltaTime));

                    // ClampAim also covers melee and throws here, before the mode's multiplier.
                    ClampAim(body, aim, out var clampedYaw, out var clampedPitch);
                    var scale = mode == AimMode.Throw ? ThrowTurn.Value :
                                mode == AimMode.Ranged ? 1f : MeleeTurn.Value;
                    // The ready pose turns but does not tilt.
                    if (mode == AimMode.Ready) clampedPitch = 0f;
                    // Every mode but Throw starts from the shoulders' existing swing, so only the
                    // difference is added. With the chest at 20° and a clamped 50° at scale 1,
                    // AimYaw moves toward 30°.
                    var restYaw = mode == AimMode.Throw ? 0f : rider.ChestYaw;
                    rider.AimYaw = Approach(rider.AimYaw, Mathf.DeltaAngle(restYaw, clampedYaw * scale));
                    rider.AimPitch = Approach(rider.AimPitch, clampedPitch * scale);
                    // The heading is the full scaled yaw, not the difference, so the pitch axis
                    // faces the real aim.
                    rider.AimHeading = clampedYaw * scale;
                }
                else if (bowHand != null && drawHand != null && state.fullPathHash == s_bowAimState && !animator.IsInTransition(0))
                {
                    // Where the drawn bow already points, so only the difference is turned.
                    var rest = body.InverseTransformDirection(bowHand.position - drawHand.position);
                    var restYaw = Mathf.Atan2(rest.x, rest.z) * Mathf.Rad2Deg;
                    var restPitch = Mathf.Atan2(rest.y, new Vector2(rest.x, rest.z).magnitude) * Mathf.Rad2Deg;

                    ClampAim(body, aim, out var bowYaw, out var bowPitch);
                    // Only the angles between the current bow line and the clamped aim are added.
                    rider.AimYaw = Approach(rider.AimYaw, Mathf.DeltaAngle(restYaw, bowYaw));
                    rider.AimPitch = Approach(rider.AimPitch, bowPitch - restPitch);
                    rider.AimHeading = bowYaw;
                }

                // The weight fades the whole turn in and out, so entering or leaving aim never
                // jumps.
                var weightedYaw = rider.AimYaw * rider.AimWeight;
                var weightedPitch = rider.AimPitch * rider.AimWeight;

                // Only the bones the skeleton actually has share the turn.
                float totalWeight = 0f;
                // A skeleton without UpperChest gives a total of 0.6, so spine and chest each take
                // half the turn.
                foreach (var part in TwistChain)
                    if (animator.GetBoneTransform(part.bone) != null) totalWeight += part.weight;
                if (totalWeight <= 0f) return;

                // The pitch axis, turned with the heading.
                var heading = Quaternion.AngleAxis(rider.AimHeading, body.up) * body.right;

                foreach (var part in TwistChain)
                {
                    var bone = animator.GetBoneTransform(part.bone);
                    if (bone == null) continue;

                    // Each bone turns in world space and its children inherit the turn, so the
                    // shares add up to the full angle at the top of the chain.
                    var share = part.weight / totalWeight;
                    bone.rotation = Quaternion.AngleAxis(-weightedPitch * share, heading) *
                        Quaternion.AngleAxis(weightedYaw * share, body.up) * bone.rotation;
                }
            }
        }

        /// <summary>The head look gives way to the aim while it is on.</summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.UpdateLookat))]
        static class UpdateLookatPatch
        {
            /// <summary>
            /// Head look fades as aim weight rises, and is off entirely at full aim.
            /// </summary>
            static void Postfix(CharacterAnimEvent __instance)
            {
                if (!(__instance.m_character is Player player) || !s_riders.TryGetValue(player, out var rider) ||
                    !rider.Mounted || rider.AimWeight <= 0f) return;

                __instance.m_animator.SetLookAtWeight(__instance.m_lookAtWeight * (1f - rider.AimWeight), 0f,
                    __instance.m_headLookWeight, __instance.m_eyeLookWeight, __instance.m_lookClamp);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
        static class AutoPickupPatch
        {
            /// <summary>
            /// Runs first, so later patches see the enlarged range.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(Player __instance, out float __state)
            {
                // The game's own range is saved to put back afterwards.
                __state = __instance.m_autoPickupRange;
                if (Enabled.Value && IsRidingMount(__instance))
                    __instance.m_autoPickupRange += PickupReach.Value + (RiderSeat(__instance)?.PickupReach ?? 0f);
            }

            /// <summary>
            /// The finalizer puts the range back even if AutoPickup throws, so the bonus never
            /// accumulates.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Finalizer(Player __instance, float __state) => __instance.m_autoPickupRange = __state;
        }

        /// <summary>Projectiles leave from the rider's hand, along the clamped aim.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint))]
        static class GetProjectileSpawnPointPatch
        {
            /// <summary>
            /// Thrown spears use the look direction with only the yaw scaled by ThrowTurn. Other
            /// projectiles use the clamped direction the game computed.
            /// </summary>
            static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
            {
                if (!(__instance.m_character is Player player) || !Enabled.Value || !IsRidingMount(player)) return;

                var body = AimBasis(player);
                if (__instance.m_attackAnimation == "spear_throw")
                {
                    ClampAim(body, player.GetLookDir(), out var yaw, out var pitch);
                    aimDir = body.rotation * (Quaternion.Euler(-pitch, yaw * ThrowTurn.Value, 0f) * Vector3.forward);
                }
                else
                {
                    // Attacks that use character facing take the player's aim from the spawn point
                    // first.
                    aimDir = ClampAim(body, __instance.m_useCharacterFacing ? player.GetAimDir(spawnPoint) : aimDir, out _, out _);
                }

                // Bows release from the left hand and every other weapon from the right.
                var hand = player.m_animator.GetBoneTransform(__instance.m_bowDraw ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                if (hand == null) return;
                // Spawns 0.4 m ahead of the hand along the aim, regardless of where the game first
                // placed it.
                spawnPoint = hand.position + aimDir.normalized * MountedProjectileLead;
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.GetMeleeAttackDir))]
        static class GetMeleeAttackDirPatch
        {
            /// <summary>
            /// Yaw comes from the bow clamp without MeleeTurn scaling; pitch uses the melee limits.
            /// </summary>
            static void Postfix(Attack __instance, ref Vector3 attackDir)
            {
                if (!(__instance.m_character is Player player) || !Enabled.Value || !IsRidingMount(player)) return;

                var body = AimBasis(player);
                ClampAim(body, player.GetLookDir(), out var yaw, out _);
                var look = body.InverseTransformDirection(player.GetLookDir());
                var pitch = Mathf.Clamp(Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg,
                    -MeleeAimDown.Value, MeleeAimUp.Value);
                attackDir = body.rotation * (Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
            }
        }

        /// <summary>An attack started from the saddle faces the way the mount does.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        static class AttackStartPatch
        {
            /// <summary>
            /// Snaps the player and its rigidbody to the attach point's rotation, so the attack
            /// faces along the mount.
            /// </summary>
            static void Postfix(Humanoid character, Rigidbody body)
            {
                if (!(character is Player player) || !Enabled.Value || !IsRidingMount(player) || player.m_attachPoint == null) return;

                player.transform.rotation = player.m_attachPoint.rotation;
                if (body != null) body.rotation = player.m_attachPoint.rotation;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class RPC_DamagePatch
        {
            /// <summary>
            /// Runs on the receiving peer, before the game applies the hit.
            /// </summary>
            static void Prefix(Character __instance, HitData hit)
            {
                if (!Enabled.Value) return;

                var scale = 1f;
                if (__instance is Player player)
                {
                    if (IsRidingMount(player)) scale = PlayerDamageTaken.Value;
                }
                else if (__instance.IsTamed())
                {
                    // A tamed creature counts as a ridden mount when a child saddle has a user and
                    // matches a seat.
                    var sadle = __instance.GetComponentInChildren<Sadle>();
                    if (sadle != null && sadle.HaveValidUser() && MountInfo(sadle).Combat) scale = MountDamageTaken.Value;
                }

                // Approximately 1 is treated as unchanged, so the hit is left untouched.
                if (!Mathf.Approximately(scale, 1f)) hit.ApplyModifier(scale);
            }
        }

        /// <summary>
        /// A trigger that arrives while another controller has displaced ours is played again
        /// once ours is back.
        /// </summary>
        [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.RPC_SetTrigger))]
        static class RPC_SetTriggerPatch
        {
            /// <summary>
            /// Runs last, after the game has set the trigger on whichever controller was active.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(ZSyncAnimation __instance, string name)
            {
                var player = __instance.GetComponent<Player>();
                if (player == null || !s_riders.TryGetValue(player, out var rider) || !rider.Mounted) return;

                var animator = player.m_animator;
                // If the animator had been displaced, reclaiming it swaps controllers, which drops
                // triggers, so the trigger is set again.
                if (animator != null && ReclaimController(player, animator, rider)) animator.SetTrigger(name);
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        static class CompatPatch
        {
            /// <summary>
            /// Guards against running again when the startup screen wakes a second time.
            /// </summary>
            static bool s_done;

            static void Postfix()
            {
                // Harmony must already be set, since the patch below needs it.
                if (s_done || Harmony == null) return;
                s_done = true;

                // The pose-driver type is stored for PausePoseDriver; when absent, pausing does
                // nothing.
                s_windstrideDriver = FindType("QuickMod.BowString.BowDrawDriver");
                if (s_windstrideDriver != null)
                    s_logger?.LogInfo("Windstride's Bow Animations found: its bow poses are paused while riding an Odin Horse.");

                var dualWield = FindType("DualWield.DualWield");
                // Finds the other plugin's controller-swap method, public or not. Without the
                // plugin or the method, nothing is patched.
                var fastReplace = dualWield?.GetMethod("FastReplaceRAC",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (fastReplace == null) return;

                Harmony.Patch(fastReplace, prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(CompatPatch), nameof(SkipWhileMounted))));
                s_logger?.LogInfo("DualWield found: its animation swaps are paused while riding an Odin Horse.");
            }

            /// <summary>
            /// Returning false skips that plugin's controller swap while the player is mounted.
            /// </summary>
            static bool SkipWhileMounted(Player player) => !IsMounted(player);

            static Type FindType(string fullName) => FindLoadedType(fullName);
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        static class DoMeleeAttackPatch
        {
            /// <summary>
            /// The original range is kept in the state and restored by the finalizer.
            /// </summary>
            static void Prefix(Attack __instance, out float __state)
            {
                __state = __instance.m_attackRange;
                if (__instance.m_character is Player player && Enabled.Value && IsRidingMount(player))
                {
                    var family = __instance.m_weapon != null ? FamilyOf(__instance.m_weapon, __instance) : null;
                    // Three additive terms: a bonus of 0.5, a seat reach of 0.25 and a family
                    // reach of 0.75 add 1.5 m.
                    __instance.m_attackRange += MeleeReachBonus.Value + (RiderSeat(player)?.MeleeReach ?? 0f) +
                        (family?.Reach?.Value ?? 0f);
                }
            }

            /// <summary>
            /// Restored even on exception, so the range never grows between attacks.
            /// </summary>
            static void Finalizer(Attack __instance, float __state) => __instance.m_attackRange = __state;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAimDir))]
        static class GetAimDirPatch
        {
            /// <summary>
            /// Every aim direction the game asks for while riding stays within the bow clamp.
            /// </summary>
            static void Postfix(Humanoid __instance, ref Vector3 __result)
            {
                if (__instance is Player player && Enabled.Value && IsRidingMount(player))
                    __result = ClampAim(AimBasis(player), __result, out _, out _);
            }
        }

        /// <summary>A seated rider counts as able to move while starting a mounted attack.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.CanMove))]
        static class CanMovePatch
        {
            /// <summary>
            /// Only turns false into true, and only for the player StartAttackPatch recorded.
            /// </summary>
            static void Postfix(Character __instance, ref bool __result)
            {
                if (__result || __instance != s_seatedAttacker) return;
                // Requires the animator to be in or entering the sitting tag, and not staggering.
                __result = !__instance.IsStaggering() && __instance.GetNextOrCurrentAnimHash() == Character.s_animatorTagSitting;
            }
        }

        /// <summary>Getting off hands the attach animation's boolean back, so the dismount plays.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
        static class AttachStopPatch
        {
            /// <summary>
            /// Only when this class held the attach boolean off or redirected the rider.
            /// </summary>
            static void Prefix(Player __instance)
            {
                if (!__instance.m_attached || !s_riders.TryGetValue(__instance, out var rider) ||
                    !rider.HoldingAttach && !rider.Redirected) return;

                // Setting the attach boolean back on lets the game's dismount transition fire from
                // a seated state.
                if (!string.IsNullOrEmpty(__instance.m_attachAnimation))
                    __instance.m_animator.SetBool(__instance.m_attachAnimation, true);
                rider.HoldingAttach = false;
            }
        }

        #endregion
    }
}

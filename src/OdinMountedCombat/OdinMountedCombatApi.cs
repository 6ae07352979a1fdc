using BepInEx.Configuration;
using UnityEngine;

namespace OdinMountedCombat;

// The point other plugins hook into: register which mounts ride with mounted combat, when this plugin can't know them.
// Load after this plugin (depend on BranoMex.OdinMountedCombat).
public static class OdinMountedCombatApi
{
    // A mount that rides with mounted combat, with its seat fitting.
    public static void RegisterMount(string prefabName, float legsOut, float thighsDown, float kneeBend,
        float feetOut, float seatHeight, float seatForward, float seatTilt, float leanForward,
        float meleeReach, float pickupReach) =>
        MountedAttacks.RegisterMount(new MountedAttacks.MountSeat(prefabName)
        {
            LegsOut = legsOut,
            ThighsDown = thighsDown,
            KneeBend = kneeBend,
            FeetOut = feetOut,
            SeatHeight = seatHeight,
            SeatForward = seatForward,
            SeatTilt = seatTilt,
            LeanForward = leanForward,
            MeleeReach = meleeReach,
            PickupReach = pickupReach,
        });

    // Registers a prefab as a lance.
    public static void RegisterLance(string prefabName) => MountedAttacks.RegisterLance(prefabName);

    // Point the lance values at entries another plugin syncs from its own config; registered mounts keep reading these.
    public static void UseLanceSettings(ConfigEntry<float> turnRight, ConfigEntry<float> turnLeft,
        ConfigEntry<float> pitch, ConfigEntry<bool> unhorse, ConfigEntry<float> unhorsePower,
        ConfigEntry<float> staminaDrain, ConfigEntry<float> hitInterval, ConfigEntry<float> minSpeed,
        ConfigEntry<float> fullSpeed, ConfigEntry<float> maxPower,
        ConfigEntry<float> chargeDamage, ConfigEntry<float> chargePush)
    {
        // The entries themselves are stored, not their current values, so later changes in the
        // other plugin's config take effect. Nothing here checks for null.
        MountedAttacks.LanceTurnLeft = turnLeft;
        MountedAttacks.LancePitch = pitch;
        MountedAttacks.LanceUnhorse = unhorse;
        MountedAttacks.LanceUnhorsePower = unhorsePower;
        MountedAttacks.LanceStaminaDrain = staminaDrain;
        MountedAttacks.LanceHitInterval = hitInterval;
        MountedAttacks.LanceMinSpeed = minSpeed;
        MountedAttacks.LanceFullSpeed = fullSpeed;
        MountedAttacks.LanceMaxPower = maxPower;
        MountedAttacks.LanceChargeDamage = chargeDamage;
        MountedAttacks.LanceChargePush = chargePush;
        MountedAttacks.LanceTurnRight = turnRight;
    }

    // Loads riding attack clips from another plugin's bundle.
    public static void RegisterClips(AssetBundle bundle) => MountedAttacks.LoadClips(bundle);
}

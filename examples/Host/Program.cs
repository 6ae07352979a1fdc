// The host's part and no more, as the loader and the game (their stand-ins) do it: the loader starts the
// plug-in, the start screen wakes, a player mounts a Lox, a few frames run with a sword attack, and it prints
// what happened.
using System;
using System.IO;
using BepInEx;
using OdinMountedCombat;
using UnityEngine;

var configPath = args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config");
Directory.CreateDirectory(configPath);
Paths.ConfigPath = configPath;
new GameObject("BepInEx_Manager").AddComponent<OdinMountedCombatPlugin>();
new GameObject("StartGui").AddComponent<FejdStartup>();

var player = Prefabs.Player();
Player.m_localPlayer = player;
player.EquipItem(Prefabs.Sword());
Prefabs.Mount(player, Prefabs.Tame("Lox(Clone)", "attach_lox"));
for (var frame = 0; frame < 3; frame++) Prefabs.Frame(0.02f, player);
player.SetControls(Vector3.zero, true, false, false, false, false, false);
Prefabs.Frame(0.02f, player);

var controller = player.m_animator.runtimeAnimatorController;
Console.WriteLine($"Seats file: {Path.GetFullPath(Path.Combine(configPath, "BranoMex.OdinMountedCombat.MountSeats.yml"))}");
Console.WriteLine($"Mounted on a combat mount: {player.m_nview.GetZDO().GetBool("OdinMountedCombat_MountedAttacks".GetStableHashCode())}");
Console.WriteLine($"Controller playing: {controller.name}");
Console.WriteLine($"Clip replacing Attack1: {(controller as AnimatorOverrideController)?["Attack1"].name ?? "none"}");
Console.WriteLine($"Attack started: {player.InAttack()}");

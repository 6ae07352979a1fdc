/*
 * Syncs BepInEx config entries and custom values from a server to its clients over one routed RPC
 * per ConfigSync instance, named after that instance. When a peer joins, the server sends every
 * synced entry and custom value plus whether that peer is an admin, while a client sends its own
 * version so the server can check it. A client saves its own value in LocalBaseValue the first
 * time the server overrides it, and applies server values inside Apply so the resulting change
 * events aren't sent back. Its own values return through Restore when the connection shuts down.
 * While the lock is on, a non-admin client's edits to synced entries are reverted to the server's
 * value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ServerSync;

[PublicAPI]
public abstract class OwnConfigEntryBase
{
    public abstract BepInEx.Configuration.ConfigEntryBase BaseConfig { get; }
    /// <summary>
    /// Null until a server value first replaces this entry; after that it holds the client's own
    /// value until Restore puts it back.
    /// </summary>
    public object LocalBaseValue;
    /// <summary>
    /// False keeps the entry out of every package in both directions and out of the read-only
    /// marking.
    /// </summary>
    public bool SynchronizedConfig = true;
}

[PublicAPI]
public class SyncedConfigEntry<T> : OwnConfigEntryBase
{
    public readonly ConfigEntry<T> SourceConfig;
    public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

    public override BepInEx.Configuration.ConfigEntryBase BaseConfig => SourceConfig;

    public T Value
    {
        get => SourceConfig.Value;
        set => SourceConfig.Value = value;
    }

    /// <summary>
    /// With no server value in place, a local change lands directly. Otherwise it replaces the held
    /// local value, which Restore brings back later, and the server's value stays in effect.
    /// </summary>
    public void AssignLocalValue(T value)
    {
        if (LocalBaseValue == null)
            Value = value;
        else
            LocalBaseValue = value;
    }
}

[PublicAPI]
public sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
    public T Value
    {
        get => (T)BoxedValue;
        set => BoxedValue = value;
    }

    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(
        configSync, identifier, typeof(T), priority)
    {
        // Goes through BoxedValue, so the handler that AddCustomValue attached in the base
        // constructor already runs here; it only sends when a server is running.
        Value = value;
    }

    public void AssignLocalValue(T value)
    {
        // localIsOwner follows SourceOfTruthChanged, so it is true on a server, in single player,
        // and on a client that hasn't received anything yet.
        if (localIsOwner)
            Value = value;
        else
            LocalBaseValue = value;
    }
}

internal class ConfigurationManagerAttributes
{
    /// <summary>
    /// SetSourceOfTruth sets this on every registered entry to mark it read-only for a
    /// configuration manager.
    /// </summary>
    [UsedImplicitly] public bool? ReadOnly = false;
}

/// <summary>
/// A value that travels like a synced entry but isn't one, paired with its counterpart on the other side by
/// Identifier.
/// </summary>
[PublicAPI]
public abstract class CustomSyncedValueBase
{
    public object LocalBaseValue;
    public readonly string Identifier;
    public readonly Type Type;
    private object boxedValue;
    protected bool localIsOwner;

    public event Action ValueChanged;

    /// <summary>
    /// Every set raises ValueChanged, even when the value is the same; Restore and the RPC handler
    /// set values this way too.
    /// </summary>
    public object BoxedValue
    {
        get => boxedValue;
        set
        {
            boxedValue = value;
            ValueChanged?.Invoke();
        }
    }

    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
    {
        Identifier = identifier;
        Type = type;
        configSync.AddCustomValue(this);
        // Read once here, then kept current by the SourceOfTruthChanged handler.
        localIsOwner = configSync.IsSourceOfTruth;
        configSync.SourceOfTruthChanged += truth => localIsOwner = truth;
    }
}

/// <summary>
/// Shares a plugin's synced entries and custom values from the server to its clients. A client keeps its own
/// values aside in LocalBaseValue while it is connected and gets them back when it leaves.
/// </summary>
[PublicAPI]
public class ConfigSync
{
    /// <summary>
    /// Holds every instance, because the ZNet patches below serve all of them.
    /// </summary>
    private static readonly HashSet<ConfigSync> configSyncs = new();
    /// <summary>
    /// Static, so while any instance applies server values or restores, the change handlers of
    /// every instance stay quiet.
    /// </summary>
    private static bool processingServerUpdate;

    public readonly string Name;
    public string DisplayName;
    public string CurrentVersion;
    public string MinimumRequiredVersion;

    /// <summary>True while no server rules this side's values.</summary>
    public bool IsSourceOfTruth { get; private set; } = true;

    /// <summary>What the server told this client of itself.</summary>
    public bool IsAdmin { get; private set; }

    /// <summary>
    /// False when there is no locking entry. Otherwise its value is converted to an integer, so any
    /// non-zero value locks, such as Toggle.On as 1.
    /// </summary>
    public bool IsLocked => lockedConfig != null &&
        ((IConvertible)lockedConfig.BaseConfig.BoxedValue).ToInt32(CultureInfo.InvariantCulture) != 0;

    public event Action<bool> SourceOfTruthChanged;

    private readonly List<OwnConfigEntryBase> allConfigs = new();
    private readonly List<CustomSyncedValueBase> allCustomValues = new();
    /// <summary>
    /// The server's last value for each entry, used to undo a locked client's edit; Restore clears
    /// it.
    /// </summary>
    private readonly Dictionary<OwnConfigEntryBase, object> serverValues = new();
    private OwnConfigEntryBase lockedConfig;

    private string RpcName => Name + " ConfigSync";

    public ConfigSync(string name)
    {
        Name = name;
        configSyncs.Add(this);
    }

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        var syncedEntry = new SyncedConfigEntry<T>(configEntry);
        var description = configEntry.Description;
        // Tags has no public setter, so the attribute is appended by setting its backing field
        // through reflection. SetSourceOfTruth relies on every entry carrying one.
        if (!description.Tags.OfType<ConfigurationManagerAttributes>().Any())
            AccessTools.Field(typeof(ConfigDescription), "<Tags>k__BackingField")
                .SetValue(description, description.Tags.Append(new ConfigurationManagerAttributes()).ToArray());
        // Every later change to the entry, from any source, goes through OnLocalChange; Apply's
        // flag separates the changes the server applied.
        configEntry.SettingChanged += (_, _) => OnLocalChange(syncedEntry);
        allConfigs.Add(syncedEntry);
        return syncedEntry;
    }

    public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
    {
        // An entry already added through AddConfigEntry is reused, so it isn't hooked twice.
        var syncedEntry = allConfigs.OfType<SyncedConfigEntry<T>>().FirstOrDefault(c => c.SourceConfig == lockingConfig) ??
            AddConfigEntry(lockingConfig);
        lockedConfig = syncedEntry;
        return syncedEntry;
    }

    internal void AddCustomValue(CustomSyncedValueBase customValue)
    {
        allCustomValues.Add(customValue);
        customValue.ValueChanged += () =>
        {
            // Only a running server sends custom values when they change, and it sends them to
            // every peer; the server never applies custom values it receives.
            if (!processingServerUpdate && ZNet.instance != null && ZNet.instance.IsServer())
                Send(ZRoutedRpc.Everybody, values: new[] { customValue });
        };
    }

    /// <summary>
    /// The server passes a change on to every client. A connected client sends it to the server, unless the
    /// lock keeps it aside: then it becomes the client's own value and the server's stays.
    /// </summary>
    private void OnLocalChange(OwnConfigEntryBase entry)
    {
        // Nothing is sent while server values are being applied, for unsynced entries, or when
        // ZNet isn't running.
        if (processingServerUpdate || !entry.SynchronizedConfig || ZNet.instance == null) return;
        if (ZNet.instance.IsServer())
            Send(ZRoutedRpc.Everybody, new[] { entry });
        else if (IsSourceOfTruth)
            return;
        else if (IsLocked && !IsAdmin)
        {
            // The user's edit becomes the local value kept for after disconnecting. The entry is
            // then set back to the last server value inside Apply, so the reset isn't handled a
            // second time.
            entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
            Apply(() => entry.BaseConfig.BoxedValue = serverValues[entry]);
        }
        else
            Send(ZNet.instance.GetServerPeer().m_uid, new[] { entry });
    }

    /// <summary>
    /// The finally clears the flag even when apply throws, so later changes aren't silently
    /// dropped.
    /// </summary>
    private static void Apply(Action apply)
    {
        processingServerUpdate = true;
        try { apply(); }
        finally { processingServerUpdate = false; }
    }

    /// <summary>This side's version, then the given entries (only those that sync) and custom values.</summary>
    private void Send(long target, IEnumerable<OwnConfigEntryBase> entries = null,
        IEnumerable<CustomSyncedValueBase> values = null, bool isAdmin = false)
    {
        // Layout, read back in the same order by RPC_ConfigSync: version, admin flag, entry count,
        // then section, key and serialized value for each entry, then custom count, then
        // identifier and text for each value.
        var package = new ZPackage();
        package.Write(CurrentVersion ?? "");
        package.Write(isAdmin);
        var sent = (entries ?? Enumerable.Empty<OwnConfigEntryBase>()).Where(e => e.SynchronizedConfig).ToList();
        package.Write(sent.Count);
        foreach (var entry in sent)
        {
            package.Write(entry.BaseConfig.Definition.Section);
            package.Write(entry.BaseConfig.Definition.Key);
            package.Write(entry.BaseConfig.GetSerializedValue());
        }
        var customs = (values ?? Enumerable.Empty<CustomSyncedValueBase>()).ToList();
        package.Write(customs.Count);
        foreach (var value in customs)
        {
            package.Write(value.Identifier);
            package.Write(Convert.ToString(value.BoxedValue, CultureInfo.InvariantCulture) ?? "");
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcName, package);
    }

    /// <summary>The other side's version must reach this side's minimum.</summary>
    private bool Accepts(string version) =>
        System.Version.TryParse(version, out var theirs) && theirs >= System.Version.Parse(MinimumRequiredVersion);

    /// <summary>
    /// The whole package is read before anything is decided, and entries or values this side
    /// doesn't know or doesn't sync are skipped.
    /// </summary>
    private void RPC_ConfigSync(long sender, ZPackage package)
    {
        var version = package.ReadString();
        var isAdmin = package.ReadBool();
        var entries = new List<(OwnConfigEntryBase entry, string value)>();
        for (var i = package.ReadInt(); i > 0; i--)
        {
            string section = package.ReadString(), key = package.ReadString(), value = package.ReadString();
            var entry = allConfigs.FirstOrDefault(c => c.SynchronizedConfig && c.BaseConfig.Definition.Section == section &&
                c.BaseConfig.Definition.Key == key);
            if (entry != null) entries.Add((entry, value));
        }
        var customs = new List<(CustomSyncedValueBase value, string text)>();
        for (var i = package.ReadInt(); i > 0; i--)
        {
            string identifier = package.ReadString(), text = package.ReadString();
            var value = allCustomValues.FirstOrDefault(c => c.Identifier == identifier);
            if (value != null) customs.Add((value, text));
        }

        // On the server the version check guards each incoming package; custom values sent by a
        // client are read but not used.
        if (ZNet.instance.IsServer())
        {
            var peer = ZNet.instance.m_peers.FirstOrDefault(p => p.m_uid == sender);
            if (peer == null) return;
            if (!Accepts(version))
            {
                Debug.LogWarning($"{DisplayName}: {peer.m_socket.GetHostName()} has version {version}, but {MinimumRequiredVersion} is required. Disconnecting it.");
                ZNet.instance.Disconnect(peer);
                return;
            }
            // Taken as this side's own change, so it is passed on to every client.
            if (!IsLocked || ZNet.instance.m_adminList.Contains(peer.m_socket.GetHostName()))
                foreach (var (entry, value) in entries) entry.BaseConfig.SetSerializedValue(value);
            return;
        }

        // A client that finds the server too old shuts down its own connection, which also runs
        // Restore through the Shutdown patch.
        if (!Accepts(version))
        {
            Debug.LogWarning($"{DisplayName}: the server has version {version}, but {MinimumRequiredVersion} is required. Leaving.");
            ZNet.instance.Shutdown();
            return;
        }

        // Only the join tells this client whether it is an admin; what the server passes on to all says nothing of it.
        if (IsSourceOfTruth) IsAdmin = isAdmin;
        Apply(() =>
        {
            foreach (var (entry, value) in entries)
            {
                // The ??= keeps the value from before the first server package, so later packages
                // don't overwrite it with server values.
                entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
                entry.BaseConfig.SetSerializedValue(value);
                // Stored after parsing, so the lock path restores the typed value.
                serverValues[entry] = entry.BaseConfig.BoxedValue;
            }
            foreach (var (value, text) in customs)
            {
                value.LocalBaseValue ??= value.BoxedValue;
                // For a string value, such as the seat file text, the text comes through
                // unchanged.
                value.BoxedValue = Convert.ChangeType(text, value.Type, CultureInfo.InvariantCulture);
            }
        });
        // Runs after every server package, not only the first, and refreshes the read-only tags
        // now that the admin flag is known.
        SetSourceOfTruth(false);
    }

    private void SetSourceOfTruth(bool truth)
    {
        IsSourceOfTruth = truth;
        // An entry is read-only only on a connected client, under the lock, for a non-admin, and
        // only if it syncs. First() expects the tag that AddConfigEntry added.
        foreach (var entry in allConfigs)
            entry.BaseConfig.Description.Tags.OfType<ConfigurationManagerAttributes>().First().ReadOnly =
                !truth && IsLocked && !IsAdmin && entry.SynchronizedConfig;
        SourceOfTruthChanged?.Invoke(truth);
    }

    /// <summary>Back to this side's own values.</summary>
    private void Restore()
    {
        // Nothing to undo when no server values have arrived.
        if (IsSourceOfTruth) return;
        Apply(() =>
        {
            foreach (var entry in allConfigs.Where(c => c.LocalBaseValue != null))
            {
                entry.BaseConfig.BoxedValue = entry.LocalBaseValue;
                entry.LocalBaseValue = null;
            }
            foreach (var value in allCustomValues.Where(c => c.LocalBaseValue != null))
            {
                value.BoxedValue = value.LocalBaseValue;
                value.LocalBaseValue = null;
            }
        });
        // The server values and the admin flag belong to the connection just left.
        serverValues.Clear();
        IsAdmin = false;
        SetSourceOfTruth(true);
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class RegisterRpcPatch
    {
        /// <summary>
        /// Registers the handler on each ZNet start, for every instance created so far.
        /// </summary>
        private static void Postfix()
        {
            foreach (var configSync in configSyncs)
                ZRoutedRpc.instance.Register<ZPackage>(configSync.RpcName, configSync.RPC_ConfigSync);
        }
    }

    /// <summary>
    /// A peer has joined: the server sends it everything that travels, a client sends the server its version.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    private static class PeerInfoPatch
    {
        /// <summary>
        /// A server sends all synced entries and custom values, plus the peer's admin status from
        /// the admin list by host name. A client sends only its version, so the server can turn
        /// away an old client.
        /// </summary>
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            var peer = __instance.GetPeer(rpc);
            foreach (var configSync in configSyncs)
            {
                if (__instance.IsServer())
                    configSync.Send(peer.m_uid, configSync.allConfigs, configSync.allCustomValues,
                        __instance.m_adminList.Contains(peer.m_socket.GetHostName()));
                else
                    configSync.Send(peer.m_uid);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class ShutdownPatch
    {
        private static void Postfix()
        {
            // Every shutdown, on server or client, calls Restore, which returns early when this
            // side never took server values.
            foreach (var configSync in configSyncs) configSync.Restore();
        }
    }
}

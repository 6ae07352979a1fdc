using System.ComponentModel;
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
    public object LocalBaseValue;
    /// <summary>
    /// Entries sync by default. The plugin's config helper turns this off per entry.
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
    /// While LocalBaseValue is null the entry is written directly. Once it holds a value, only that
    /// stored local value is replaced and the entry keeps its synced value.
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
        Value = value;
    }

    /// <summary>
    /// When this side owns the value the text becomes Value. Otherwise it is kept in LocalBaseValue
    /// and Value stays as synced.
    /// </summary>
    public void AssignLocalValue(T value)
    {
        if (localIsOwner)
            Value = value;
        else
            LocalBaseValue = value;
    }
}

internal class ConfigurationManagerAttributes
{
    [UsedImplicitly] public bool? ReadOnly = false;
}

// Stand-in for the BepInEx loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), which no registry serves:
// only the members the plug-in and its hosts call. The config is kept in memory; logs go to the console and
// to Logger.LogEvent.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored in this stub, while BepInEx parses it and keeps it as the plug-in's
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped in this stub, unlike BepInEx, which keeps them and lets its
        /// loader order and check plug-ins by them.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// <summary>Set by the loader (here the host) before any plug-in starts.</summary>
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>Runs a call on the game's thread: at once there, else in the host's next frame (Update).</summary>
    public sealed class ThreadingHelper : ISynchronizeInvoke
    {
        readonly Thread m_mainThread = Thread.CurrentThread;
        readonly Queue<Action> m_queue = new Queue<Action>();

        public static ThreadingHelper Instance { get; } = new ThreadingHelper();
        public static ISynchronizeInvoke SynchronizingObject => Instance;

        public bool InvokeRequired => Thread.CurrentThread != m_mainThread;

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            lock (m_queue) m_queue.Enqueue(() => method.DynamicInvoke(args));
            return null;
        }

        public object EndInvoke(IAsyncResult result) => null;
        public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);

        public void Update()
        {
            while (true)
            {
                Action next;
                lock (m_queue)
                {
                    if (m_queue.Count == 0) return;
                    next = m_queue.Dequeue();
                }
                next();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level) { Data = data; Level = level; }
        public object Data { get; }
        public LogLevel Level { get; }
    }

    /// <summary>Every source's messages, for whoever listens.</summary>
    public static class Logger
    {
        public static event EventHandler<LogEventArgs> LogEvent;
        internal static void Raise(ManualLogSource source, LogEventArgs args) => LogEvent?.Invoke(source, args);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
            Logger.Raise(this, new LogEventArgs(data, level));
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check in this stub, while BepInEx throws when MinValue is not below
        /// MaxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            DefaultValue = defaultValue;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// The value goes through Convert with the invariant culture, not through BepInEx's TOML
        /// converter, so the text can differ: a bool comes out as True where BepInEx writes true.
        /// </summary>
        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value) => BoxedValue = SettingType.IsEnum
            ? Enum.Parse(SettingType, value)
            : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), defaultValue, description) => m_value = defaultValue;

        public event EventHandler SettingChanged;

        /// <summary>Clamped to the acceptable values; a change raises SettingChanged.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                // Only the entry's event fires in this stub, while BepInEx also raises the
                // ConfigFile's SettingChanged and writes the file when SaveOnConfigSet is on.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> m_entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string configPath) => ConfigFilePath = configPath;

        public string ConfigFilePath { get; }
        public IEnumerable<ConfigEntryBase> Entries => m_entries.Values;
        public ConfigEntryBase this[string section, string key] => m_entries[(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A new entry always starts at its default in this stub, since nothing is read from
            // disk, while BepInEx first takes a value already in the file for that section and
            // key.
            if (m_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription);
            m_entries[(section, key)] = entry;
            return entry;
        }
    }
}

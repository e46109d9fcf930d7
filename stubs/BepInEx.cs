// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap, BepInEx.Logging), written from the plug-in's calls; not BepInEx's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version();
        }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) {
            MinimumVersion = System.Version.TryParse(MinimumDependencyVersion, out var v) ? v : new Version();
        }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInIncompatibility : Attribute {
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
        public string IncompatibilityGUID { get; protected set; }
    }

    // Kept for completeness; the stand-in has no game executable, so process filters are recorded but not enforced.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInProcess : Attribute {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
        public string ProcessName { get; protected set; }
    }

    // Stand-in marker: a stand-in for another mod the plug-in links to (CustomBoomboxMusic, DeviousTraps …). Loading the
    // stand-in assembly passes it over, so it is installed only when a test loads it (Chainloader.LoadPlugin(Type)).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed partial class StandInOnRequestAttribute : Attribute { }

    public partial class PluginInfo {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInProcess> Processes { get; internal set; } = Array.Empty<BepInProcess>();
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; } = Array.Empty<BepInIncompatibility>();
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static partial class MetadataHelper {
        public static BepInPlugin GetMetadata(Type pluginType) => pluginType.GetCustomAttribute<BepInPlugin>(false);
        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());
        public static T[] GetAttributes<T>(Type pluginType) where T : Attribute => pluginType.GetCustomAttributes<T>(true).ToArray();
        public static IEnumerable<BepInDependency> GetDependencies(Type plugin) => plugin.GetCustomAttributes<BepInDependency>(true);
    }

    // Folders the loader uses. The game root defaults to the working directory; tests move it with SetGameRoot.
    public static partial class Paths {
        static string gameRoot;
        public static string GameRootPath => gameRoot ??= Environment.CurrentDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static void SetGameRoot(string path) => gameRoot = Path.GetFullPath(path);
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            var metadata = MetadataHelper.GetMetadata(this)
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var known) && known.Instance == null && known.TypeName == GetType().FullName)
                Info = known;
            else
                Info = Chainloader.DescribePlugin(GetType(), GetType().Assembly.Location);
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap {
    public static partial class Chainloader {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<string> DependencyErrors { get; } = new List<string>();
        public static GameObject ManagerObject { get; private set; }
        static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        internal static PluginInfo DescribePlugin(Type type, string location) => new PluginInfo {
            Metadata = MetadataHelper.GetMetadata(type),
            Processes = MetadataHelper.GetAttributes<BepInProcess>(type),
            Dependencies = MetadataHelper.GetDependencies(type).ToArray(),
            Incompatibilities = MetadataHelper.GetAttributes<BepInIncompatibility>(type),
            Location = location,
            TypeName = type.FullName,
        };

        // Loads every plug-in dll under Paths.PluginPath, as the loader does at game start.
        public static IList<PluginInfo> Start() =>
            Directory.Exists(Paths.PluginPath) ? LoadPlugins(Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)) : new List<PluginInfo>();

        public static IList<PluginInfo> LoadPlugins(params string[] dllPaths) {
            var found = new List<(Type, string)>();
            foreach (var path in dllPaths) {
                string full = Path.GetFullPath(path);
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(full); }
                catch (Exception e) { log.LogError($"Could not load \"{full}\": {e.Message}"); continue; }
                found.AddRange(FindPluginTypes(assembly).Select(t => (t, full)));
            }
            return Load(found);
        }

        public static IList<PluginInfo> LoadPlugins(IEnumerable<Assembly> assemblies) =>
            Load(assemblies.SelectMany(a => FindPluginTypes(a).Select(t => (t, a.Location))).ToList());

        public static IList<PluginInfo> LoadPlugin(Assembly assembly) => LoadPlugins(new[] { assembly });

        // Stand-in helper: installs one plug-in class, as the loader does when its dll is in the plugins folder;
        // the way to load the stand-ins of other mods marked [StandInOnRequest].
        public static IList<PluginInfo> LoadPlugin(Type pluginType) => Load(new List<(Type, string)> { (pluginType, pluginType.Assembly.Location) });

        // Stand-in helper: uninstalls a plug-in again (its entry goes and its component is destroyed).
        public static bool StandInUnloadPlugin(string guid) {
            if (!PluginInfos.TryGetValue(guid, out var info)) return false;
            PluginInfos.Remove(guid);
            if (info.Instance) UnityEngine.Object.Destroy(info.Instance);
            return true;
        }

        static IEnumerable<Type> FindPluginTypes(Assembly assembly) {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && MetadataHelper.GetMetadata(t) != null
                && !t.IsDefined(typeof(StandInOnRequestAttribute), false));
        }

        // Orders candidates so each comes after the plug-ins it depends on, drops those whose hard dependencies
        // are missing or too old or that meet an incompatible plug-in, then adds each to the manager object.
        static IList<PluginInfo> Load(List<(Type type, string location)> candidates) {
            var byGuid = new Dictionary<string, PluginInfo>();
            foreach (var (type, location) in candidates) {
                var info = DescribePlugin(type, location);
                string guid = info.Metadata.GUID;
                if (PluginInfos.ContainsKey(guid)) { log.LogWarning($"Skipping [{info}] because a plug-in with GUID {guid} is already loaded."); continue; }
                if (byGuid.TryGetValue(guid, out var other)) {
                    if ((info.Metadata.Version ?? new Version()) <= (other.Metadata.Version ?? new Version())) { log.LogWarning($"Skipping [{info}] because a newer version exists ({other})."); continue; }
                    log.LogWarning($"Skipping [{other}] because a newer version exists ({info}).");
                }
                byGuid[guid] = info;
            }
            // Plug-ins that live in the stand-in assembly (LethalLib) count as installed: a missing dependency is taken from there.
            var bundled = FindPluginTypes(typeof(Chainloader).Assembly).ToList();
            for (bool added = true; added;) {
                added = false;
                foreach (var dep in byGuid.Values.SelectMany(i => i.Dependencies).ToList()) {
                    if (PluginInfos.ContainsKey(dep.DependencyGUID) || byGuid.ContainsKey(dep.DependencyGUID)) continue;
                    var type = bundled.FirstOrDefault(t => MetadataHelper.GetMetadata(t).GUID == dep.DependencyGUID);
                    if (type == null) continue;
                    candidates.Add((type, type.Assembly.Location));
                    byGuid[dep.DependencyGUID] = DescribePlugin(type, type.Assembly.Location);
                    added = true;
                }
            }

            var order = new List<PluginInfo>();
            var state = new Dictionary<string, int>();
            void Visit(PluginInfo info) {
                string guid = info.Metadata.GUID;
                if (state.TryGetValue(guid, out int s)) { if (s == 1) log.LogWarning($"Dependency cycle through {guid}."); return; }
                state[guid] = 1;
                foreach (var dep in info.Dependencies)
                    if (byGuid.TryGetValue(dep.DependencyGUID, out var target)) Visit(target);
                state[guid] = 2;
                order.Add(info);
            }
            foreach (var info in byGuid.Values.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal)) Visit(info);

            var loaded = new List<PluginInfo>();
            var failed = new HashSet<string>();
            foreach (var info in order) {
                string guid = info.Metadata.GUID;
                string problem = null;
                foreach (var dep in info.Dependencies) {
                    bool hard = (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                    if (!PluginInfos.TryGetValue(dep.DependencyGUID, out var have)) {
                        if (hard) { problem = $"Could not load [{info}] because it has a missing dependency: {dep.DependencyGUID}" + (failed.Contains(dep.DependencyGUID) ? " (which failed to load)" : ""); break; }
                    } else if (hard && dep.MinimumVersion != null && (have.Metadata.Version ?? new Version()) < dep.MinimumVersion) {
                        problem = $"Could not load [{info}] because it requires [{dep.DependencyGUID} v{dep.MinimumVersion}] but v{have.Metadata.Version} is loaded"; break;
                    }
                }
                foreach (var inc in info.Incompatibilities)
                    if (problem == null && (PluginInfos.ContainsKey(inc.IncompatibilityGUID) || byGuid.ContainsKey(inc.IncompatibilityGUID)))
                        problem = $"Could not load [{info}] because it is incompatible with {inc.IncompatibilityGUID}";
                if (problem != null) { DependencyErrors.Add(problem); log.LogError(problem); failed.Add(guid); continue; }

                if (!ManagerObject) {
                    ManagerObject = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                }
                log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                var type = candidates.First(c => c.type.FullName == info.TypeName && MetadataHelper.GetMetadata(c.type).GUID == guid).type;
                try {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                } catch (Exception e) {
                    // An exception from Awake leaves the component in place, as in Unity; one from the constructor does not.
                    var added = ManagerObject.GetComponents<BaseUnityPlugin>().FirstOrDefault(p => p.GetType() == type);
                    log.LogError($"Error loading [{info}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
                    if (added != null) info.Instance = added;
                    else { PluginInfos.Remove(guid); failed.Add(guid); continue; }
                }
                loaded.Add(info);
            }
            return loaded;
        }

        // Stand-in helper for tests: forgets every loaded plug-in and the manager object.
        public static void StandInReset() {
            if (ManagerObject) UnityEngine.Object.Destroy(ManagerObject);
            ManagerObject = null;
            PluginInfos.Clear();
            DependencyErrors.Clear();
        }
    }
}

namespace BepInEx.Logging {
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

    public partial class LogEventArgs : EventArgs {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ILogSource Source { get; protected set; }
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
        public string ToStringLine() => ToString() + Environment.NewLine;
    }

    public partial interface ILogSource : IDisposable {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public partial interface ILogListener : IDisposable {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public partial class ManualLogSource : ILogSource {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    public partial class ConsoleLogListener : ILogListener {
        public LogLevel DisplayedLogLevel { get; set; } = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;
        public void LogEvent(object sender, LogEventArgs eventArgs) {
            if ((eventArgs.Level & DisplayedLogLevel) != 0) Console.WriteLine(eventArgs.ToString());
        }
        public void Dispose() { }
    }

    // Sources added here have their events forwarded to every listener.
    public partial class LogSourceCollection : Collection<ILogSource> {
        protected override void InsertItem(int index, ILogSource item) { item.LogEvent += Logger.Dispatch; base.InsertItem(index, item); }
        protected override void SetItem(int index, ILogSource item) { this[index].LogEvent -= Logger.Dispatch; item.LogEvent += Logger.Dispatch; base.SetItem(index, item); }
        protected override void RemoveItem(int index) { this[index].LogEvent -= Logger.Dispatch; base.RemoveItem(index); }
        protected override void ClearItems() { foreach (var s in this) s.LogEvent -= Logger.Dispatch; base.ClearItems(); }
    }

    public static partial class Logger {
        static readonly object gate = new object();
        static readonly List<string> history = new List<string>();
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        public static ICollection<ILogSource> Sources { get; } = new LogSourceCollection();
        // Every line logged through any source, oldest first, as "[Level  :    Source] text".
        public static IReadOnlyList<string> History { get { lock (gate) return history.ToArray(); } }
        public static void ClearHistory() { lock (gate) history.Clear(); }

        public static ManualLogSource CreateLogSource(string sourceName) {
            var source = new ManualLogSource(sourceName);
            lock (gate) Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs e) {
            ILogListener[] listeners;
            // History holds at most 20000 lines. When it is full, the oldest 1000 are dropped
            // before the new line is added, so the count falls to 19001. BepInEx's Logger keeps no
            // such history; it exists only in this stub.
            lock (gate) { if (history.Count >= 20000) history.RemoveRange(0, 1000); history.Add(e.ToString()); listeners = Listeners.ToArray(); }
            foreach (var listener in listeners) {
                try { listener.LogEvent(sender, e); } catch { }
            }
        }
    }
}

namespace BepInEx.Configuration {
    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition> {
        static readonly char[] invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };
        public ConfigDefinition(string section, string key) {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }
        static void Check(string value, string name) {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            if (value.IndexOfAny(invalid) >= 0) throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", name);
        }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => obj is ConfigDefinition d && Equals(d);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract partial class AcceptableValueBase {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
    }

    public partial class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T> {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }
        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }

    public sealed partial class SettingChangedEventArgs : EventArgs {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract partial class ConfigEntryBase {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription) {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value) {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        // Applies a serialized value without raising change events (used while binding and reloading).
        internal bool TrySetSerializedSilently(string value) {
            try { SetSilently(TomlTypeConverter.ConvertToValue(value, SettingType)); return true; }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); return false; }
        }
        internal abstract bool SetSilently(object value);
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
        public void WriteDescription(TextWriter writer) {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\r", "").Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.GetCustomAttributes(typeof(FlagsAttribute), true).Any())
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase {
        T current;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription) {
            current = ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value {
            get => current;
            set {
                if (!SetSilently(value)) return;
                // The entry's own event is raised here before the file is saved, and with
                // EventArgs.Empty. An exception from one of its handlers therefore leaves the
                // setter and skips both the save and the file's SettingChanged. In BepInEx, the
                // entry's SettingChanged is raised from inside the file's SettingChanged dispatch,
                // after the save, with a SettingChangedEventArgs, and handler exceptions are
                // logged.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        internal override bool SetSilently(object boxed) {
            T next = ClampValue((T)boxed);
            if (Equals(current, next)) return false;
            current = next;
            return true;
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase> {
        readonly object ioLock = new object();
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx.Configuration");
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose setting nobody has bound yet; Save writes them back unchanged.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata) {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public bool GenerateSettingDescriptions { get; set; } = true;
        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null) {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: {string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(t => t.Name))}");
            lock (ioLock) {
                if (Entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string saved)) {
                    // An orphaned value is applied silently here, without change events or a save
                    // of its own. BepInEx applies it through SetSerializedValue, which raises the
                    // change events like any other set.
                    entry.TrySetSerializedSilently(saved);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry) {
            lock (ioLock) {
                if (Entries.TryGetValue(configDefinition, out var found)) { entry = (ConfigEntry<T>)found; return true; }
                entry = null;
                return false;
            }
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (ioLock) return Entries[key]; } }
        ConfigEntryBase IDictionary<ConfigDefinition, ConfigEntryBase>.this[ConfigDefinition key] {
            get => this[key];
            set => throw new InvalidOperationException("Directly setting a config entry is not supported");
        }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public int Count { get { lock (ioLock) return Entries.Count; } }
        public bool IsReadOnly => false;
        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return Entries.Keys.ToArray(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (ioLock) return Entries.Values.ToArray(); } }
        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return Entries.ContainsKey(key); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Contains(item); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (ioLock) return Entries.TryGetValue(key, out value); }
        public bool Remove(ConfigDefinition key) { lock (ioLock) return Entries.Remove(key); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Remove(item); }
        public void Clear() { lock (ioLock) Entries.Clear(); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Directly adding a config entry is not supported");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) { lock (ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (ioLock) return Entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Reads the file again: known settings take the file's values, unknown ones become orphans.
        public void Reload() {
            lock (ioLock) {
                OrphanedEntries.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    ConfigDefinition definition;
                    try { definition = new ConfigDefinition(section, key); } catch (ArgumentException) { continue; }
                    // Reloaded values are applied silently here, so no SettingChanged fires and
                    // nothing is saved per value. BepInEx's Reload goes through SetSerializedValue
                    // and raises SettingChanged for each value that actually changes.
                    if (Entries.TryGetValue(definition, out var entry)) entry.TrySetSerializedSilently(value);
                    else OrphanedEntries[definition] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save() {
            lock (ioLock) {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var text = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
                if (OwnerMetadata != null) {
                    text.WriteLine($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}");
                    text.WriteLine($"## Plugin GUID: {OwnerMetadata.GUID}");
                    text.WriteLine();
                }
                var rows = Entries.Select(e => (e.Key, Entry: e.Value, Value: (string)null))
                    .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));
                foreach (var group in rows.GroupBy(r => r.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                    text.WriteLine($"[{group.Key}]");
                    foreach (var row in group) {
                        text.WriteLine();
                        if (row.Entry != null && GenerateSettingDescriptions) row.Entry.WriteDescription(text);
                        text.WriteLine($"{row.Key.Key} = {(row.Entry != null ? row.Entry.GetSerializedValue() : row.Value)}");
                    }
                    text.WriteLine();
                }
                string temp = ConfigFilePath + ".tmp";
                // The text is written to a .tmp file that then replaces the config file. BepInEx
                // writes the config file directly.
                File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
                File.Move(temp, ConfigFilePath, true);
            }
        }

        protected internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase) {
            if (changedEntryBase == null) throw new ArgumentNullException(nameof(changedEntryBase));
            if (SaveOnConfigSet) Save();
            var handler = SettingChanged;
            if (handler == null) return;
            var args = new SettingChangedEventArgs(changedEntryBase);
            foreach (EventHandler<SettingChangedEventArgs> one in handler.GetInvocationList()) {
                try { one(sender, args); }
                catch (Exception e) { Log.LogError(e); }
            }
        }
    }

    public partial class TypeConverter {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    // Turns setting values into the text stored in the file and back, always in the invariant culture.
    public static partial class TomlTypeConverter {
        static readonly Dictionary<Type, TypeConverter> converters = new Dictionary<Type, TypeConverter>();
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        static TomlTypeConverter() {
            // Every stored string goes through Unescape here, so C:\Games reads back as C:Games:
            // the backslash before G is dropped and G is kept. BepInEx returns unchanged a string
            // that looks like an unescaped Windows path (drive letter, colon, single backslash).
            converters[typeof(string)] = new TypeConverter {
                ConvertToString = (o, _) => Escape((string)o),
                ConvertToObject = (s, _) => Unescape(s),
            };
            converters[typeof(bool)] = new TypeConverter {
                ConvertToString = (o, _) => ((bool)o).ToString(inv).ToLowerInvariant(),
                ConvertToObject = (s, _) => bool.Parse(s),
            };
            foreach (var t in new[] { typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) }) {
                converters[t] = new TypeConverter {
                    ConvertToString = (o, _) => ((IFormattable)o).ToString(null, inv),
                    ConvertToObject = (s, type) => Convert.ChangeType(s, type, inv),
                };
            }
            converters[typeof(Enum)] = new TypeConverter {
                ConvertToString = (o, _) => o.ToString(),
                ConvertToObject = (s, type) => Enum.Parse(type, s, true),
            };
            converters[typeof(Color)] = new TypeConverter {
                ConvertToString = (o, _) => { var c = (Color)o; return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a); },
                ConvertToObject = (s, _) => ParseColor(s),
            };
            // Each component is found by a regex, and a missing one throws FormatException, which
            // SetSerializedValue logs and then ignores. BepInEx reads these types with Unity's
            // JsonUtility, which leaves a missing component at zero instead of failing.
            converters[typeof(Vector2)] = Floats<Vector2>(new[] { "x", "y" }, v => new[] { v.x, v.y }, f => new Vector2(f[0], f[1]));
            converters[typeof(Vector3)] = Floats<Vector3>(new[] { "x", "y", "z" }, v => new[] { v.x, v.y, v.z }, f => new Vector3(f[0], f[1], f[2]));
            converters[typeof(Vector4)] = Floats<Vector4>(new[] { "x", "y", "z", "w" }, v => new[] { v.x, v.y, v.z, v.w }, f => new Vector4(f[0], f[1], f[2], f[3]));
            converters[typeof(Quaternion)] = Floats<Quaternion>(new[] { "x", "y", "z", "w" }, q => new[] { q.x, q.y, q.z, q.w }, f => new Quaternion(f[0], f[1], f[2], f[3]));
        }

        static string Hex(float channel) => ((int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f)).ToString("X2", inv);
        /// <summary>
        /// Only six or eight hex digits, with or without a leading #, are accepted here. BepInEx
        /// parses through Unity's ColorUtility.TryParseHtmlString, which also takes three- or
        /// four-digit forms and colour names. Example: FF8000 gives red 255/255, green 128/255,
        /// blue 0, and alpha 1 because no fourth pair is given.
        /// </summary>
        static Color ParseColor(string s) {
            s = s.Trim().TrimStart('#');
            if (s.Length != 6 && s.Length != 8) throw new FormatException("Color must be RRGGBB or RRGGBBAA hex: " + s);
            float Channel(int i) => int.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber, inv) / 255f;
            return new Color(Channel(0), Channel(1), Channel(2), s.Length == 8 ? Channel(3) : 1f);
        }

        // Vectors are written as {"x":1,"y":2,"z":3}.
        static TypeConverter Floats<T>(string[] names, Func<T, float[]> split, Func<float[], T> build) => new TypeConverter {
            ConvertToString = (o, _) => "{" + string.Join(",", split((T)o).Select((f, i) => $"\"{names[i]}\":{f.ToString("R", inv)}")) + "}",
            ConvertToObject = (s, _) => {
                var values = new float[names.Length];
                for (int i = 0; i < names.Length; i++) {
                    var m = Regex.Match(s, "\"?" + names[i] + "\"?\\s*:\\s*([-+0-9.eE]+|NaN|-?Infinity)");
                    if (!m.Success) throw new FormatException($"Missing \"{names[i]}\" in {s}");
                    values[i] = float.Parse(m.Groups[1].Value, NumberStyles.Float, inv);
                }
                return build(values);
            },
        };

        static string Escape(string s) {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var b = new StringBuilder(s.Length);
            foreach (char c in s) {
                switch (c) {
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    case '"': b.Append("\\\""); break;
                    case '\0': b.Append("\\0"); break;
                    default: b.Append(c); break;
                }
            }
            return b.ToString();
        }

        static string Unescape(string s) {
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            if (s.IndexOf('\\') < 0) return s;
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) {
                if (s[i] != '\\' || i == s.Length - 1) { b.Append(s[i]); continue; }
                char n = s[++i];
                b.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '0' => '\0', 'b' => '\b', 'f' => '\f', _ => n });
            }
            return b.ToString();
        }

        public static TypeConverter GetConverter(Type valueType) {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) return converters[typeof(Enum)];
            return converters.TryGetValue(valueType, out var c) ? c : null;
        }
        public static bool AddConverter(Type type, TypeConverter converter) {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (converter == null) throw new ArgumentNullException(nameof(converter));
            // A second converter for an already supported type is refused silently here. BepInEx
            // also logs a warning before returning false.
            if (CanConvert(type)) return false;
            converters.Add(type, converter);
            return true;
        }
        public static bool CanConvert(Type type) => GetConverter(type) != null;
        public static IEnumerable<Type> GetSupportedTypes() => converters.Keys;
        public static string ConvertToString(object value, Type valueType) {
            var c = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType);
            return c.ConvertToString(value, valueType);
        }
        public static object ConvertToValue(string value, Type valueType) {
            var c = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return c.ConvertToObject(value, valueType);
        }
        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));
    }
}

// Stand-in for Easy Save 3 (the global ES3 class), written from the plug-in's calls; not Easy Save's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

// Each save file is a JSON object: { "key": { "__type": "<type name>", "value": <value> } }, kept under ES3.StandInFolder.
public partial class ES3 {
    static readonly object gate = new object();
    static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true, WriteIndented = true };
    public const string DefaultFilePath = "SaveFile.es3";
    // Folder relative file paths resolve against; tests may point it elsewhere. A later run with the same folder reads the same values.
    public static string StandInFolder { get; set; } = Path.Combine(Path.GetTempPath(), "UnityStandIn", "ES3");

    /// <summary>
    /// Relative paths resolve under StandInFolder here, whereas Easy Save resolves them under
    /// Unity's persistent data path, so saves from a real game are not seen by this stub.
    /// </summary>
    public static string FullPath(string filePath) => Path.GetFullPath(Path.IsPathRooted(filePath) ? filePath : Path.Combine(StandInFolder, filePath ?? DefaultFilePath));

    static JsonObject Read(string filePath) {
        string path = FullPath(filePath);
        if (!File.Exists(path)) return new JsonObject();
        string text = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        return JsonNode.Parse(text) as JsonObject ?? throw new FormatException("Save file is not a JSON object: " + path);
    }

    static void Write(string filePath, JsonObject data) {
        string path = FullPath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + ".tmp";
        File.WriteAllText(temp, data.ToJsonString(json));
        File.Move(temp, path, true);
    }

    public static void Save<T>(string key, T value) => Save(key, value, DefaultFilePath);
    /// <summary>
    /// Only the path of the settings is used; every other option of the settings object is ignored
    /// by this stub.
    /// </summary>
    public static void Save<T>(string key, T value, ES3Settings settings) => Save(key, value, settings?.path ?? DefaultFilePath);
    /// <summary>
    /// Each save rereads and rewrites the whole file under the lock, so values written earlier
    /// under other keys survive.
    /// </summary>
    public static void Save<T>(string key, T value, string filePath) {
        if (key == null) throw new ArgumentNullException(nameof(key));
        lock (gate) {
            var data = Read(filePath);
            Type type = value?.GetType() ?? typeof(T);
            data[key] = new JsonObject {
                ["__type"] = type.FullName,
                ["value"] = JsonSerializer.SerializeToNode(value, type, json),
            };
            Write(filePath, data);
        }
    }
    public static void Save(string key, object value, string filePath) => Save<object>(key, value, filePath);

    public static T Load<T>(string key) => Load<T>(key, DefaultFilePath);
    public static T Load<T>(string key, T defaultValue) => Load(key, DefaultFilePath, defaultValue);
    public static T Load<T>(string key, ES3Settings settings) => Load<T>(key, settings?.path ?? DefaultFilePath);
    public static T Load<T>(string key, T defaultValue, ES3Settings settings) => Load(key, settings?.path ?? DefaultFilePath, defaultValue);
    // Without a default a missing file or key throws, as Easy Save does.
    public static T Load<T>(string key, string filePath) {
        lock (gate) {
            string path = FullPath(filePath);
            if (!File.Exists(path)) throw new FileNotFoundException("File \"" + path + "\" could not be found.", path);
            var data = Read(filePath);
            if (!data.TryGetPropertyValue(key, out var node) || node == null) throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + path + "\".");
            return FromEntry<T>(node);
        }
    }
    public static T Load<T>(string key, string filePath, T defaultValue) {
        lock (gate) {
            var data = Read(filePath);
            return data.TryGetPropertyValue(key, out var node) && node != null ? FromEntry<T>(node) : defaultValue;
        }
    }

    static T FromEntry<T>(JsonNode entry) {
        JsonNode value = entry is JsonObject o && o.ContainsKey("__type") ? o["value"] : entry;
        return value == null ? default : value.Deserialize<T>(json);
    }

    public static bool KeyExists(string key) => KeyExists(key, DefaultFilePath);
    public static bool KeyExists(string key, ES3Settings settings) => KeyExists(key, settings?.path ?? DefaultFilePath);
    public static bool KeyExists(string key, string filePath) { lock (gate) return Read(filePath).ContainsKey(key); }

    public static void DeleteKey(string key) => DeleteKey(key, DefaultFilePath);
    public static void DeleteKey(string key, ES3Settings settings) => DeleteKey(key, settings?.path ?? DefaultFilePath);
    public static void DeleteKey(string key, string filePath) {
        lock (gate) {
            if (!File.Exists(FullPath(filePath))) return;
            var data = Read(filePath);
            if (data.Remove(key)) Write(filePath, data);
        }
    }

    public static bool FileExists() => FileExists(DefaultFilePath);
    public static bool FileExists(string filePath) => File.Exists(FullPath(filePath));
    public static void DeleteFile() => DeleteFile(DefaultFilePath);
    public static void DeleteFile(string filePath) { lock (gate) { string p = FullPath(filePath); if (File.Exists(p)) File.Delete(p); } }
    public static string[] GetKeys() => GetKeys(DefaultFilePath);
    public static string[] GetKeys(string filePath) { lock (gate) return Read(filePath).Select(kv => kv.Key).ToArray(); }
}

public partial class ES3Settings {
    public string path = ES3.DefaultFilePath;
    public ES3Settings() { }
    public ES3Settings(string path) => this.path = path ?? ES3.DefaultFilePath;
}

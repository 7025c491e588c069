// Stand-in for Easy Save 3: keys kept as JSON in real files under the persistent data folder.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class ES3
{
    public static void Save<T>(string key, T value, string filePath)
    {
        var keys = Read(filePath) ?? new JObject();
        keys[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        var path = new ES3Settings(filePath).FullPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, keys.ToString(Formatting.Indented));
    }

    // A missing file or key throws, as Easy Save does; a file that is not JSON throws too.
    public static T Load<T>(string key, string filePath)
    {
        var keys = Read(filePath) ?? throw new FileNotFoundException("File \"" + filePath + "\" could not be found.");
        return keys.TryGetValue(key, out var value) ? value.ToObject<T>() : throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + filePath + "\".");
    }

    public static T Load<T>(string key, string filePath, T defaultValue) => KeyExists(key, filePath) ? Load<T>(key, filePath) : defaultValue;

    public static bool KeyExists(string key, string filePath) => Read(filePath)?.ContainsKey(key) == true;

    public static void DeleteKey(string key, string filePath)
    {
        var keys = Read(filePath);
        if (keys != null && keys.Remove(key))
        {
            File.WriteAllText(new ES3Settings(filePath).FullPath, keys.ToString(Formatting.Indented));
        }
    }

    public static bool FileExists(string filePath) => File.Exists(new ES3Settings(filePath).FullPath);

    public static void DeleteFile(string filePath) => File.Delete(new ES3Settings(filePath).FullPath);

    private static JObject Read(string filePath)
    {
        var path = new ES3Settings(filePath).FullPath;
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
    }
}

public class ES3Settings
{
    // A relative path is resolved against the persistent data folder.
    public string FullPath { get; }

    public ES3Settings(string path) => FullPath = Path.Combine(Application.persistentDataPath, path);
}

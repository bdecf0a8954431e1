// Stand-in for the Easy Save 3 library (ES3) that the game saves with; not the real library. The keys
// of a save file are kept in that file on disk, as JSON.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

public static class ES3
{
    public static void Save<T>(string key, T value, string filePath)
    {
        var keys = Read(filePath);
        keys[key] = JsonSerializer.Serialize(value);
        File.WriteAllText(filePath, JsonSerializer.Serialize(keys));
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out var json) ? JsonSerializer.Deserialize<T>(json) : defaultValue;

    static Dictionary<string, string> Read(string filePath) => File.Exists(filePath)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(filePath))
        : new Dictionary<string, string>();
}

using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Xunit;

// The plug-in is loaded once per run, as the example loads it, from a config file that still holds
// the older defaults and one value of the user's own.
public sealed class PluginFixture : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "m1911-tests-" + Guid.NewGuid().ToString("N"));
    public string ConfigFile => Path.Combine(Root, "BepInEx", "config", "pelmetix.m1911.cfg");

    public PluginFixture()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        File.WriteAllText(ConfigFile, "[Gun]\nPrice = 60\nMagazine Price = 12\nMagazine Size = 7\n\n[Sounds]\nVolume = 0.5\n");
        Host.LoadPlugin(Root);
    }

    public void Dispose() => Directory.Delete(Root, true);

    // The log lines written since the mark.
    public static string[] LogSince(int mark) { lock (ManualLogSource.Lines) return ManualLogSource.Lines.Skip(mark).ToArray(); }
    public static int LogMark() { lock (ManualLogSource.Lines) return ManualLogSource.Lines.Count; }
}

[CollectionDefinition("Plugin", DisableParallelization = true)]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }

// A setting changed for one test: Dispose puts the old value back.
public sealed class Setting<T> : IDisposable
{
    readonly BepInEx.Configuration.ConfigEntry<T> _entry;
    readonly T _old;
    public Setting(BepInEx.Configuration.ConfigEntry<T> entry, T value) { _entry = entry; _old = entry.Value; entry.Value = value; }
    public void Dispose() => _entry.Value = _old;
}

using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Xunit;

// The plug-in is loaded once per run, as the example loads it, from a config file that still holds
// the older defaults and one value of the user's own, with custom sounds beside it: a fire sound in
// CustomSounds and another in the plug-in folder, and a reload sound in the plug-in folder.
public sealed class PluginFixture : IDisposable
{
    public static readonly string PluginDir = Path.GetDirectoryName(typeof(M1911Mod.Plugin).Assembly.Location);
    static readonly string[] Sounds =
    {
        Path.Combine(PluginDir, "CustomSounds", "m1911_fire.wav"), Path.Combine(PluginDir, "m1911_fire.wav"), Path.Combine(PluginDir, "m1911_reload.wav"),
    };

    public readonly string Root = Path.Combine(Path.GetTempPath(), "m1911-tests-" + Guid.NewGuid().ToString("N"));
    public string ConfigFile => Path.Combine(Root, "BepInEx", "config", "pelmetix.m1911.cfg");

    public PluginFixture()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        File.WriteAllText(ConfigFile, "[Gun]\nPrice = 60\nMagazine Price = 12\nMagazine Size = 7\n\n[Sounds]\nVolume = 0.5\n");
        Directory.CreateDirectory(Path.GetDirectoryName(Sounds[0]));
        Wav(Sounds[0], 0.3f);
        Wav(Sounds[1], 0.5f);
        Wav(Sounds[2], 1.2f);
        Host.LoadPlugin(Root);
        UnityEngine.Engine.Frame();
    }

    public void Dispose()
    {
        Directory.Delete(Root, true);
        foreach (var f in Sounds) File.Delete(f);
        Directory.Delete(Path.GetDirectoryName(Sounds[0]));
    }

    // Silence of the given length as a 16-bit mono 44.1 kHz WAV file.
    public static void Wav(string path, float seconds)
    {
        int bytes = (int)(44100 * seconds) * 2;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF".ToCharArray()); w.Write(36 + bytes); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(bytes); w.Write(new byte[bytes]);
    }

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

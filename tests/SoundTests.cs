/*
 * Checks the custom sounds. The fire and reload clips are loaded under names prefixed with
 * "M1911_", firing plays the custom fire clip, and reloading fills the magazine at times set by
 * the reload clip. A file in M1911-CustomSounds that is not audio logs a warning and never calls
 * back. LoadSound is private, so it is reached by reflection and run as a coroutine on a throwaway
 * host object.
 */
using System.Collections;
using System.IO;
using M1911Mod;
using UnityEngine;
using Xunit;

[Collection("Plugin")]
public class SoundTests
{
    [Fact]
    public void CustomFireAndReloadSoundsReplaceTheShotgunsAndTimeTheReload()
    {
        Assert.Equal("M1911_m1911_fire", Plugin.FireClip.name);
        Assert.Equal(0.3f, Plugin.FireClip.length, 3);
        Assert.Equal("M1911_m1911_reload", Plugin.ReloadClip.name);
        Assert.Equal(1.2f, Plugin.ReloadClip.length, 3);

        var (r, gun) = GunTests.Armed();
        using var round = r;
        // Jam chance 0 makes the shot always fire, so a one-shot is always played.
        using var jams = new Setting<float>(Plugin.JamChance, 0f);
        gun.ItemActivate(true, true);
        Assert.Same(Plugin.FireClip, gun.GetComponent<AudioSource>().OneShots[0].clip);
        // Adding 8 rounds to the reserve gives the reload rounds to load.
        AmmoReserve.Change(round.Player, 8, "test");
        gun.ItemInteractLeftRight(true);
        // The ammo is 7 after 71 frames and 8 after 73, so the last round lands between those
        // frames.
        Engine.Frame(71);
        Assert.Equal(7, gun.ammo);
        Engine.Frame(2);
        Assert.Equal(8, gun.ammo);
    }

    [Fact]
    public void AFileThatIsNotAudioLogsAWarningAndGivesNoClip()
    {
        string dir = Path.Combine(BepInEx.Paths.PluginPath, "M1911-CustomSounds");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "m1911_broken.wav"), "not a sound");
        var load = (IEnumerator)typeof(Plugin).GetMethod("LoadSound", HarmonyLib.AccessTools.all)
            .Invoke(null, new object[] { "m1911_broken", new System.Action<AudioClip>(c => Assert.Fail("no clip expected")) });
        var host = new GameObject("Loader").AddComponent<CoroutineHost>();
        int mark = PluginFixture.LogMark();
        host.StartCoroutine(load);
        Engine.Frame();
        Object.Destroy(host.gameObject);
        // The broken file's folder is removed, so later sound loads do not find it.
        Directory.Delete(dir, true);
        Assert.Contains(PluginFixture.LogSince(mark), l => l.Contains("[Warning") && l.Contains("Custom sound failed to load (" + dir));
    }
}

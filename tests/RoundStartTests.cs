/*
 * Checks what Wake takes from the game's items. The gun's grab animation and pocket sound come
 * from the Hold Like item, falling back to the shotgun when that item is missing. The drop sound
 * and audio mixer group come from the shotgun, and the magazine's grab animation comes from Ammo.
 * A template material is also chosen, and the gun's part materials are built from it. Template
 * sets a material's render queue. ForgetPartMaterials empties PartMaterial's private static Cache
 * by reflection, so the materials are rebuilt from this test's template.
 */
using System.Collections.Generic;
using System.Linq;
using M1911Mod;
using UnityEngine;
using Xunit;

[Collection("Plugin")]
public class RoundStartTests
{
    /// <summary>
    /// The default queue of 2010 is the value the part materials are later expected to carry, which
    /// shows they copy the template's render queue.
    /// </summary>
    static Material Template(Material m, int queue = 2010) { m.renderQueue = queue; return m; }

    // The part materials are made once and cached; a test that reads them starts the cache over.
    static void ForgetPartMaterials() =>
        ((Dictionary<int, Material>)typeof(PartMaterial).GetField("Cache", HarmonyLib.AccessTools.all).GetValue(null)).Clear();

    [Fact]
    public void WakingTheRoundTakesHandlingSoundsAndMaterialsFromTheGamesItems()
    {
        // The cache is cleared before waking, so materials built by earlier tests cannot satisfy
        // the assertions.
        ForgetPartMaterials();
        using var round = new Round();
        var flashlight = round.VanillaItem("Pro-flashlight", typeof(GrabbableObject), Round.Lit("FlashlightBody"));
        var shotgun = round.Shotgun(Template(Round.Lit("ShotgunMetal")));
        var ammo = round.VanillaItem("Ammo", typeof(GunAmmo), Round.Lit("AmmoBox"));
        int mark = PluginFixture.LogMark();
        round.Wake(new[] { flashlight, shotgun, ammo });

        Assert.Equal(flashlight.grabAnim, Plugin.GunItem.grabAnim);
        Assert.Equal(flashlight.pocketSFX, Plugin.GunItem.pocketSFX);
        // The gun's use animation is left empty rather than copied from another item.
        Assert.Equal(string.Empty, Plugin.GunItem.useAnim);
        Assert.Same(shotgun.dropSFX, Plugin.GunItem.dropSFX);
        Assert.Equal(ammo.grabAnim, Plugin.MagItem.grabAnim);
        Assert.Same(shotgun.spawnPrefab.GetComponent<ShotgunItem>(), Plugin.VanillaShotgun);
        var mixer = Plugin.VanillaShotgun.gunAudio.outputAudioMixerGroup;
        Assert.Same(mixer, Plugin.GunPrefab.GetComponent<AudioSource>().outputAudioMixerGroup);
        Assert.Same(mixer, Plugin.MagPrefab.GetComponent<AudioSource>().outputAudioMixerGroup);
        Assert.Contains(PluginFixture.LogSince(mark), l => l.EndsWith("M1911 materials based on 'ShotgunMetal' (HDRP/Lit)"));

        var gun = Object.Instantiate(Plugin.GunPrefab);
        // The part materials are read only after a frame has run on the new instance.
        Engine.Frame();
        var materials = gun.transform.Find("Model").GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).ToArray();
        Assert.NotEmpty(materials);
        Assert.All(materials, m => { Assert.Equal("M1911_Placeholder", m.name); Assert.Equal(2010, m.renderQueue); });
        Object.Destroy(gun);
    }

    [Fact]
    public void AMissingHoldLikeItemFallsBackToTheShotgun()
    {
        using var round = new Round();
        var items = round.VanillaItems();
        // The finally block restores the default Hold Like value, so later tests see
        // Pro-flashlight again.
        Plugin.HoldLike.Value = "Zap gun";
        int mark = PluginFixture.LogMark();
        try { round.Wake(items); }
        finally { Plugin.HoldLike.Value = "Pro-flashlight"; }
        Assert.Contains(PluginFixture.LogSince(mark), l => l.Contains("Hold Like item 'Zap gun' not found; using the shotgun pose."));
        // As the logged message shows, items[1] of VanillaItems is the shotgun whose pose is used
        // as the fallback.
        Assert.Equal(items[1].grabAnim, Plugin.GunItem.grabAnim);
    }

    [Fact]
    public void OnlyAnOpaqueLitMaterialOfANonScrapItemIsTheTemplate()
    {
        using var round = new Round();
        // Each of the first four candidates fails one condition: it is scrap, has queue 3000, has
        // a _SurfaceType of 1, or uses the Standard shader rather than Lit.
        var scrap = round.VanillaItem("Gold bar", typeof(GrabbableObject), Round.Lit("GoldBar"));
        scrap.isScrap = true;
        var see = round.VanillaItem("Jar", typeof(GrabbableObject), Template(Round.Lit("Jar"), 3000));
        var surface = Round.Lit("Film");
        surface.SetFloat("_SurfaceType", 1f);
        var film = round.VanillaItem("Film", typeof(GrabbableObject), surface);
        var unlit = round.VanillaItem("Sign", typeof(GrabbableObject), new Material(Shader.Find("Standard")) { name = "Sign" });
        var shotgun = round.Shotgun(Round.Lit("ShotgunGlass"));
        var flashlight = round.VanillaItem("Pro-flashlight", typeof(GrabbableObject), Round.Lit("FlashlightBody"));
        round.Wake(new[] { scrap, see, film, unlit, shotgun, flashlight });
        Assert.Equal("FlashlightBody", PartMaterial.Template.name);
    }
}

/*
 * Checks the plugin's load step as a whole. The first test confirms that the fixture's load bound
 * the config with its defaults, built the gun and magazine items and prefabs, listed both in the
 * shop at their prices, and added a StartOfRound.Awake postfix. The second test moves the model
 * file away and loads a second Plugin. It then expects an error in the log and no new shop entries
 * or patched methods. Log lines are read from a PluginFixture mark, so each test sees only the
 * output it caused.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using LethalLib.Modules;
using M1911Mod;
using UnityEngine;
using Xunit;

[Collection("Plugin")]
public class LoadTests
{
    readonly PluginFixture _fx;
    public LoadTests(PluginFixture fx) { _fx = fx; }

    [Fact]
    public void LoadingBindsTheConfigBuildsBothItemsAndRegistersThem()
    {
        // Reading from mark 0 covers the whole log, so the summary line that the fixture's load
        // wrote before these tests ran is still found.
        Assert.Contains(PluginFixture.LogSince(0), l => l.EndsWith("M1911 2.5.4 loaded: shop price 300, magazines 25 (8 rounds)."));
        var cfg = File.ReadAllText(_fx.ConfigFile);
        Assert.Contains("Price = 300", cfg);
        Assert.Contains("Magazine Price = 25", cfg);
        Assert.Contains("Magazine Size = 8", cfg);
        Assert.Contains("Volume = 0.5", cfg);

        // Items are compared by reference, so each shop entry must hold the very Item object that
        // Plugin exposes, not a copy.
        Assert.Contains(Items.shopItems, s => s.item == Plugin.GunItem && s.item.itemName == "M1911" && s.price == 300);
        Assert.Contains(Items.shopItems, s => s.item == Plugin.MagItem && s.item.itemName == "M1911 Mag" && s.price == 25);

        var gun = Plugin.GunPrefab;
        Assert.Same(gun, Plugin.GunItem.spawnPrefab);
        Assert.Same(Plugin.GunItem, gun.GetComponent<M1911Item>().itemProperties);
        // Inactive children are included, and Assert.Equal on sequences is order-sensitive, so the
        // mesh names must match Model.Parts one for one, in the same order.
        var parts = gun.transform.Find("Model").GetComponentsInChildren<MeshFilter>(true).Select(f => f.name).ToArray();
        Assert.Equal(Plugin.Model.Parts.Select(p => p.Name), parts);
        Assert.NotNull(gun.GetComponent<BoxCollider>());
        Assert.NotNull(gun.GetComponent<AudioSource>());
        Assert.Equal("M1911", gun.transform.Find("ScanNode").GetComponent<ScanNodeProperties>().headerText);

        var mag = Plugin.MagPrefab.GetComponent<M1911Mag>();
        Assert.Equal(1911, mag.ammoType);
        Assert.Equal(new[] { "M1911_E_Mag" }, Plugin.MagPrefab.GetComponentsInChildren<MeshFilter>(true).Select(f => f.name));
        Assert.Equal("M1911 Mag", Plugin.MagPrefab.GetComponentInChildren<ScanNodeProperties>(true).headerText);

        // Matching on Plugin.Guid tells this plugin's postfix apart from any other owner's.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), "Awake")).Postfixes, p => p.owner == Plugin.Guid);
    }

    [Fact]
    public void WithoutTheModelFileTheErrorIsLoggedAndNothingElseHappens()
    {
        string model = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "m1911.bapm");
        // The file is moved rather than deleted so the finally block can put it back even if
        // loading throws; the other tests in the collection rely on it.
        File.Move(model, model + ".away");
        // These counts are taken before the failed load so the test can prove it added no shop
        // items and patched no methods.
        int shop = Items.shopItems.Count, patched = Harmony.GetAllPatchedMethods().Count(), mark = PluginFixture.LogMark();
        try { new GameObject("SecondLoader").AddComponent<Plugin>(); }
        finally { File.Move(model + ".away", model); }
        var log = PluginFixture.LogSince(mark);
        Assert.Contains(log, l => l.Contains("[Error") && l.Contains("Could not load m1911.bapm next to the DLL"));
        Assert.DoesNotContain(log, l => l.Contains("loaded: shop price"));
        Assert.Equal(shop, Items.shopItems.Count);
        Assert.Equal(patched, Harmony.GetAllPatchedMethods().Count());
    }
}

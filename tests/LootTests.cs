/*
 * Checks how the mod changes level loot. After SpawnScrapInLevel, the level's scrap list gains the
 * magazine at rarity 20 and loses the gun, and every spawned magazine holds 1 to 8 rounds. A
 * rarity of 0 keeps the magazine out. A gun spawned outside that path is destroyed after a short
 * delay unless it has been held, is in the ship room, or lies near a dropship. Landed builds a
 * started round whose level lists two of the game's items and the gun as scrap. LooseGun spawns a
 * networked gun at a given spot.
 */
using System.Linq;
using M1911Mod;
using UnityEngine;
using Xunit;

[Collection("Plugin")]
public class LootTests
{
    // A landed round whose level holds the game's items as scrap and an entry for the M1911.
    static Round Landed(out SelectableLevel level)
    {
        var round = new Round();
        var items = round.VanillaItems();
        round.Wake(items);
        round.Start.StartGame();
        level = round.Rounds.currentLevel;
        level.spawnableScrap.Add(new SpawnableItemWithRarity(items[0], 50));
        level.spawnableScrap.Add(new SpawnableItemWithRarity(items[2], 30));
        level.spawnableScrap.Add(new SpawnableItemWithRarity(Plugin.GunItem, 40));
        // Setting min and max to the same value fixes how many scrap items spawn, so the scrap
        // count does not vary from run to run.
        level.minScrap = level.maxScrap = 40;
        return round;
    }

    static M1911Item LooseGun(Round round, Vector3 at)
    {
        var go = Object.Instantiate(Plugin.GunPrefab);
        go.transform.position = at;
        go.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
        return go.GetComponent<M1911Item>();
    }

    [Fact]
    public void TheLevelsScrapGetsTheMagazineAndLosesTheGunAndLootMagazinesArePartFull()
    {
        using var round = Landed(out var level);
        round.Rounds.SpawnScrapInLevel();
        Assert.Equal(20, level.spawnableScrap.Single(s => s.spawnableItem == Plugin.MagItem).rarity);
        Assert.DoesNotContain(level.spawnableScrap, s => s.spawnableItem == Plugin.GunItem);
        var mags = Object.FindObjectsOfType<M1911Mag>();
        Assert.NotEmpty(mags);
        // The upper bound of 8 is the configured magazine size that the load summary reports.
        Assert.All(mags, m => Assert.InRange(m.rounds, 1, 8));
        Assert.Empty(Object.FindObjectsOfType<M1911Item>());
    }

    [Fact]
    public void ALootMagazineRollsTheSameCountAgainAndOneFromASaveKeepsItsCount()
    {
        using var round = Landed(out _);
        var mag = Object.Instantiate(Plugin.MagPrefab).GetComponent<M1911Mag>();
        mag.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
        mag.SetScrapValue(12);
        int rolled = mag.rounds;
        // With rounds reset to -1, a second roll at the same scrap value must give the same count,
        // so the roll is repeatable for a given input rather than fresh on every call.
        mag.rounds = -1;
        mag.SetScrapValue(12);
        Assert.Equal(rolled, mag.rounds);

        // A count restored from save data survives a later SetScrapValue instead of being rolled
        // again.
        mag.LoadItemSaveData(3);
        mag.SetScrapValue(12);
        Assert.Equal(3, mag.rounds);
        Object.Destroy(mag.gameObject);
    }

    [Fact]
    public void RarityZeroKeepsTheMagazineOut()
    {
        using var round = Landed(out var level);
        using var none = new Setting<int>(LootSpawns.MagRarity, 0);
        round.Rounds.SpawnScrapInLevel();
        Assert.DoesNotContain(level.spawnableScrap, s => s.spawnableItem == Plugin.MagItem);
        // An entry added by hand stays in the list, but the next spawn sets its rarity to 0.
        level.spawnableScrap.Add(new SpawnableItemWithRarity(Plugin.MagItem, 5));
        round.Rounds.SpawnScrapInLevel();
        Assert.Equal(0, level.spawnableScrap.Single(s => s.spawnableItem == Plugin.MagItem).rarity);
    }

    [Fact]
    public void AnotherModsLootGunIsRemovedHalfASecondLaterUnlessHeldInTheShipOrByADropship()
    {
        using var round = Landed(out _);
        round.Rounds.SpawnScrapInLevel();
        Engine.Frame(300);
        var loose = LooseGun(round, new Vector3(30f, -100f, 0f));
        var held = LooseGun(round, new Vector3(32f, -100f, 0f));
        held.hasBeenHeld = true;
        var inShip = LooseGun(round, new Vector3(34f, -100f, 0f));
        inShip.isInShipRoom = true;
        // The dropship sits at x = -30 and byDropship at x = -25, so that gun lies 5 units away
        // from it.
        round.Make("Dropship").AddComponent<ItemDropship>().transform.position = new Vector3(-30f, -100f, 0f);
        var byDropship = LooseGun(round, new Vector3(-25f, -100f, 0f));
        foreach (var gun in new[] { loose, held, inShip, byDropship }) gun.SetScrapValue(5);
        // The loose gun still exists after 20 frames and is gone after 32, so the removal delay
        // falls between those two frame counts. Unity's == null reports destroyed objects as null.
        Engine.Frame(20);
        Assert.False(loose == null);
        Engine.Frame(12);
        Assert.True(loose == null);
        Assert.False(held == null || inShip == null || byDropship == null);
        // The surviving guns are destroyed so that later tests in the collection, such as the
        // scrap test's check that no M1911Item exists, start clean.
        foreach (var gun in new[] { held, inShip, byDropship }) Object.Destroy(gun.gameObject);
    }
}

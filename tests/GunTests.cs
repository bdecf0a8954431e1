/*
 * Fires, jams, reloads and lights the M1911 that Armed puts in the local player's hands, and
 * checks the damage its shot deals to monsters and players placed along the forward axis. Each
 * test builds a Round, arms the player and disposes the round at the end. Setting holds a Plugin
 * config entry at a chosen value while it is in scope. Engine.Frame advances time, so the fire
 * delay, slide racking and the beam switch are checked frame by frame.
 */
using System.Linq;
using M1911Mod;
using UnityEngine;
using Xunit;

[Collection("Plugin")]
public class GunTests
{
    // A round with the game's items and the M1911 bought into the local player's hands.
    internal static (Round, M1911Item) Armed()
    {
        var round = new Round();
        round.Wake(round.VanillaItems());
        var gun = (M1911Item)round.Buy("M1911");
        Engine.Frame();
        return (round, gun);
    }

    /// <summary>
    /// Passing true includes inactive children, so the flash and beam lights are found even while
    /// their objects are off; First throws if the name is absent.
    /// </summary>
    static Light Named(M1911Item gun, string name) => gun.GetComponentsInChildren<Light>(true).First(l => l.name == name);

    [Fact]
    public void FiringSpendsARoundPlaysTheShotAndHitsTheMonsterAhead()
    {
        var (r, gun) = Armed();
        using var round = r;
        // Jamming is off, so the first pull always fires.
        using var jams = new Setting<float>(Plugin.JamChance, 0f);
        var monster = round.AddMonster("Thumper", new Vector3(0f, 0f, 5f), 20);
        gun.UseItemOnClient();

        // One round gone from the full 8.
        Assert.Equal(7, gun.ammo);
        Assert.InRange(20 - monster.enemyHP, 1, 4);
        Assert.Contains(round.Rounds.PlayedNoises, n => n.id == 1840);
        Assert.Single(gun.GetComponent<AudioSource>().OneShots);
        // Recoil tips the camera by the configured Recoil times 1.6, compared to three decimals.
        Assert.Equal(-Plugin.Recoil.Value * 1.6f, round.Player.cameraUp, 3);
        Assert.True(Named(gun, "M1911_Flash").enabled);
        Assert.True(gun.GetComponentInChildren<ParticleSystem>(true).isPlaying);
        Assert.Equal(Time.time, gun.KickTime);

        // Fire Delay (0.16 s): a pull 0.1 s after the shot does nothing, one 0.2 s after it fires.
        Engine.Frame(1, 0.1f);
        gun.UseItemOnClient();
        Assert.Equal(7, gun.ammo);
        Engine.Frame(1, 0.1f);
        gun.UseItemOnClient();
        Assert.Equal(6, gun.ammo);
    }

    [Fact]
    public void AJamClicksUntilETheSlideIsRackedAndARoundSpent()
    {
        var (r, gun) = Armed();
        using var round = r;
        // A chance of 1 makes every pull that can jam do so.
        using var jams = new Setting<float>(Plugin.JamChance, 1f);
        var audio = gun.GetComponent<AudioSource>();
        gun.ItemActivate(true, true);
        Assert.True(gun.Jammed);

        // While jammed a pull only clicks and raises the Jammed! tip; the count stays at 7, one
        // below the full 8.
        gun.ItemActivate(true, true);
        Assert.Equal(7, gun.ammo);
        Assert.Same(Plugin.VanillaShotgun.noAmmoSFX, audio.OneShots.Last().clip);
        Assert.Contains(round.Hud.Tips, t => t.header == "Jammed!");

        // Right interact racks the slide; 30 frames later the jam is clear and racking has cost a
        // round, 7 → 6.
        gun.ItemInteractLeftRight(true);
        Engine.Frame(30);
        Assert.False(gun.Jammed);
        Assert.Equal(6, gun.ammo);
    }

    [Fact]
    public void QSwitchesTheBeamAtTheNextFrameAndPocketingPutsItOut()
    {
        var (r, gun) = Armed();
        using var round = r;
        var beam = Named(gun, "M1911_Beam");
        // With the light feature off in config, Q leaves lightOn false.
        using (new Setting<bool>(Plugin.LightEnabled, false)) gun.ItemInteractLeftRight(false);
        Assert.False(gun.lightOn);

        // The beam follows the press a frame later, not at once.
        gun.ItemInteractLeftRight(false);
        Assert.False(beam.enabled);
        Engine.Frame();
        Assert.True(beam.enabled);
        // Pocketing puts the beam out by the next frame.
        gun.PocketItem();
        Engine.Frame();
        Assert.False(beam.enabled);
        gun.EquipItem();
        gun.ItemInteractLeftRight(false);
        Engine.Frame();
        Assert.False(beam.enabled);
    }

    [Fact]
    public void AnEmptyGunOnlyClicks()
    {
        var (r, gun) = Armed();
        using var round = r;
        var monster = round.AddMonster("Thumper", new Vector3(0f, 0f, 5f), 20);
        gun.ammo = 0;
        // No round means no shot: no damage, no noise, only the dry click.
        gun.ItemActivate(true, true);
        Assert.Equal(20, monster.enemyHP);
        Assert.Empty(round.Rounds.PlayedNoises);
        Assert.Same(Plugin.VanillaShotgun.noAmmoSFX, gun.GetComponent<AudioSource>().OneShots.Single().clip);
    }

    [Fact]
    public void AFarHitUsesTheFarDamageAndCap()
    {
        var (r, gun) = Armed();
        using var round = r;
        // At 40 units the far damage 5 applies with the multiplier capped at 1, so 20 − 5 × 1 = 15
        // exactly, whatever the roll.
        using var far = new Setting<int>(Plugin.FarEnemyDamage, 5);
        using var cap = new Setting<int>(Plugin.FarMultMax, 1);
        var monster = round.AddMonster("Thumper", new Vector3(0f, 0f, 40f), 20);
        gun.ItemActivate(true, true);
        Assert.Equal(15, monster.enemyHP);
    }

    [Fact]
    public void ADeadMonsterAndTheShootersOwnBodyArePassedThrough()
    {
        var (r, gun) = Armed();
        using var round = r;
        // The camera sits 1 unit behind the body, so the shot starts behind the shooter's own body
        // and has to pass through it.
        round.Player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, -1f);
        var corpse = round.AddMonster("Corpse", new Vector3(0f, 0f, 3f), 5);
        // The dead monster at 3 keeps its 5 HP while the live one at 8 behind it is hit.
        corpse.isEnemyDead = true;
        var monster = round.AddMonster("Thumper", new Vector3(0f, 0f, 8f), 20);
        gun.ItemActivate(true, true);
        Assert.Equal(5, corpse.enemyHP);
        Assert.True(monster.enemyHP < 20);
    }

    [Fact]
    public void AnotherPlayerIsHurtOnlyWithFriendlyFireAndStopsTheShot()
    {
        var (r, gun) = Armed();
        using var round = r;
        // The mate at 4 stands between the shooter and the monster at 9.
        var mate = round.AddPlayer(1, "Mate", new Vector3(0f, 0f, 4f));
        var monster = round.AddMonster("Thumper", new Vector3(0f, 0f, 9f), 20);
        gun.ItemActivate(true, true);
        // With no override the shot hurts the mate, taking them to 80.
        Assert.Equal(80, mate.health);
        // With friendly fire off the mate is not hurt yet still blocks the shot, so the monster
        // keeps all 20.
        using (new Setting<bool>(Plugin.FriendlyFire, false)) gun.ItemActivate(true, true);
        Assert.Equal(80, mate.health);
        Assert.Equal(20, monster.enemyHP);
    }

    [Fact]
    public void TheMultiplierRollStaysWithinMinAndMax()
    {
        // RollMultiplier is a private static method taking the maximum, so it is reached by
        // reflection with AccessTools.all.
        var roll = typeof(M1911Item).GetMethod("RollMultiplier", HarmonyLib.AccessTools.all);
        using var min = new Setting<int>(Plugin.MultMin, 2);
        // With min 2 and max 3, 300 rolls give both values and no other.
        var rolls = Enumerable.Range(0, 300).Select(_ => (int)roll.Invoke(null, new object[] { 3 })).ToArray();
        Assert.Equal(new[] { 2, 3 }, rolls.Distinct().OrderBy(x => x));
        // A maximum below the minimum returns the minimum.
        Assert.Equal(2, (int)roll.Invoke(null, new object[] { 1 }));
    }

    [Fact]
    public void TheLastRoundNeverJamsAndAClearAtZeroStaysAtZero()
    {
        var (r, gun) = Armed();
        using var round = r;
        using var jams = new Setting<float>(Plugin.JamChance, 1f);
        gun.ammo = 1;
        // Even with jamming certain, the last round fires and leaves 0 without a jam.
        gun.ItemActivate(true, true);
        Assert.Equal(0, gun.ammo);
        Assert.False(gun.Jammed);

        // Racking a jam with 0 rounds clears it without taking the count below zero.
        gun.Jammed = true;
        gun.ItemInteractLeftRight(true);
        Engine.Frame(30);
        Assert.False(gun.Jammed);
        Assert.Equal(0, gun.ammo);
    }
}

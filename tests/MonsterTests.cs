/*
 * Checks how monsters react to gunshots. A noise with ID 1840 is a gunshot; its range rises from
 * 30 to 45, and idle inside monsters within that range get the shot as their destination. Noises
 * with other IDs pass through untouched, and ignored, hunting, busy and outside monsters are not
 * lured. A lured monster is released when it arrives or when its behaviour state changes, and
 * release shows as a NaN prevDestination. Every test sets LureChance to 1, so luring does not
 * depend on chance.
 */
using System.Linq;
using M1911Mod;
using UnityEngine;
using Xunit;

[Collection("Plugin")]
public class MonsterTests
{
    static readonly Vector3 Shot = new Vector3(0f, -100f, 0f);

    // A gunshot as the gun plays it.
    static void Fire(Round round, int noiseID = 1840) => round.Rounds.PlayAudibleNoise(Shot, 30f, 0.9f, 0, false, noiseID);

    static Round Lures()
    {
        var round = new Round();
        round.Wake(round.VanillaItems());
        return round;
    }

    [Fact]
    public void AGunshotLuresIdleMonstersInRangeUntilTheyArrive()
    {
        using var round = Lures();
        using var chance = new Setting<float>(MonsterReactions.LureChance, 1f);
        using var log = new Setting<bool>(MonsterReactions.LogReactions, true);
        var near = round.AddMonster("Crawler", new Vector3(20f, -100f, 0f), 3);
        var other = round.AddMonster("Spider", new Vector3(0f, -100f, 20f), 3);
        // The Thumper is 60 units away, beyond the raised range of 45, while the other two are 20
        // units from the shot.
        var far = round.AddMonster("Thumper", new Vector3(60f, -100f, 0f), 3);
        Fire(round);
        Assert.Equal(45f, round.Rounds.PlayedNoises.Single().range);
        Engine.Frame();
        Assert.Equal(Shot, near.agent.destination);
        Assert.Equal(Shot, other.agent.destination);
        // A destination still at Vector3.zero means the monster was never redirected.
        Assert.Equal(Vector3.zero, far.agent.destination);

        // Moving the monster to 2 units from the shot counts as arriving, so the next frame
        // releases it and logs the reaction.
        near.transform.position = new Vector3(2f, -100f, 0f);
        int mark = PluginFixture.LogMark();
        Engine.Frame();
        Assert.Contains(PluginFixture.LogSince(mark), l => l.EndsWith("[Reaction] Crawler back to normal."));
        Assert.True(float.IsNaN(near.prevDestination.x));
        // The Spider has not arrived yet, so it is still lured.
        Assert.False(float.IsNaN(other.prevDestination.x));
    }

    [Fact]
    public void OtherNoisesAreUntouched()
    {
        using var round = Lures();
        using var chance = new Setting<float>(MonsterReactions.LureChance, 1f);
        var monster = round.AddMonster("Crawler", new Vector3(20f, -100f, 0f), 3);
        // With noise ID 7 the range stays at the 30 that Fire passes, and nothing is lured.
        Fire(round, 7);
        Engine.Frame();
        Assert.Equal(30f, round.Rounds.PlayedNoises.Single().range);
        Assert.Equal(Vector3.zero, monster.agent.destination);
    }

    [Fact]
    public void IgnoredHuntingAndOtherSideMonstersAreNotLured()
    {
        using var round = Lures();
        using var chance = new Setting<float>(MonsterReactions.LureChance, 1f);
        var ignored = round.AddMonster("Jester", new Vector3(20f, -100f, 0f), 3);
        var hunting = round.AddMonster("Crawler", new Vector3(-20f, -100f, 0f), 3);
        hunting.targetPlayer = round.Player;
        var busy = round.AddMonster("Spider", new Vector3(0f, -100f, 20f), 3);
        // A nonzero behaviour state marks the monster as busy, so it is skipped.
        busy.currentBehaviourStateIndex = 1;
        var outside = round.AddMonster("Dog", new Vector3(0f, -100f, -20f), 3, outside: true);
        Fire(round);
        Engine.Frame();
        Assert.All(new[] { ignored, hunting, busy, outside }, m => Assert.Equal(Vector3.zero, m.agent.destination));
    }

    [Fact]
    public void AStateChangeLetsALuredMonsterGo()
    {
        using var round = Lures();
        using var chance = new Setting<float>(MonsterReactions.LureChance, 1f);
        var monster = round.AddMonster("Crawler", new Vector3(20f, -100f, 0f), 3);
        Fire(round);
        Engine.Frame();
        Assert.Equal(Shot, monster.agent.destination);
        monster.currentBehaviourStateIndex = 2;
        // The destination that the monster sets after its state change must not be replaced by the
        // lure on the next frame.
        monster.agent.destination = Vector3.one;
        Engine.Frame();
        Assert.True(float.IsNaN(monster.prevDestination.x));
        Assert.Equal(Vector3.one, monster.agent.destination);
    }
}

/*
 * Checks the combat HUD through four outputs: the frame's GUI.Drawn entries, the TextMeshPro texts
 * under the single CombatHud, the CombatOverlay's audio one-shots and the messages the host sends.
 * Each test starts from Day, so the feed and markers begin empty, and lands damage with Hit the
 * way weapons do. Crosshair and labels are read from the frame just drawn, while the scoreboard is
 * read by holding Tab for exactly one frame. Later parts of several tests switch the network to
 * client 1 to check what the host's messages rebuild there.
 */
using System;
using System.Linq;
using System.Text;
using M1911Mod;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("Plugin")]
public class HudTests
{
    /// <summary>
    /// Expected feed line for the local player Employee killing a Thumper, with each part wrapped
    /// in a rich-text colour and the monster name upper-cased.
    /// </summary>
    const string Line = "<color=#FFC752>Employee</color> <color=#9E400A>></color> <color=#FE6D0D>THUMPER</color>";

    // The gun in hand and a new day on the host, long enough ago that earlier markers and
    // feed lines are gone and the seats' reserves are settled.
    static (Round, M1911Item) Day()
    {
        var (round, gun) = GunTests.Armed();
        round.Start.StartGame();
        // Three hundred frames is five seconds at the sixty frames a second these tests step.
        Engine.Frame(300);
        return (round, gun);
    }

    // A hit as weapons land it, through the monster's collision trigger.
    static void Hit(EnemyAI monster, int force, GameNetcodeStuff.PlayerControllerB by) =>
        ((IHittable)monster.GetComponentInChildren<EnemyAICollisionDetect>()).Hit(force, Vector3.forward, by, true);

    /// <summary>
    /// Only labels carry text, since crosshair and marker pieces are textures; Distinct collapses a
    /// label drawn twice in one frame.
    /// </summary>
    static string[] Texts() => GUI.Drawn.Where(d => d.text != null).Select(d => d.text).Distinct().ToArray();
    static GUIDrawing Label(string text) => GUI.Drawn.Single(d => d.text == text);
    /// <summary>
    /// Sums the RGB differences and ignores alpha, so faded pieces still match.
    /// </summary>
    static bool Tint(Color c, float r, float g, float b) => Math.Abs(c.r - r) + Math.Abs(c.g - g) + Math.Abs(c.b - b) < 0.01f;
    // How far right of the centre the crosshair reaches.
    static float Reach() => GUI.Drawn.Where(d => d.text == null).Max(d => d.rect.x + d.rect.width) - Screen.width / 2f;

    /// <summary>
    /// Single throws unless exactly one CombatHud exists.
    /// </summary>
    static TextMeshProUGUI[] Hud(string name) => UnityEngine.Object.FindObjectsOfType<CombatHud>().Single()
        .GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.name == name).ToArray();
    static string[] Feed() => Hud("Kill").Select(t => t.text).ToArray();
    // The scoreboard body while the Hold Key is down, null when it does not show.
    static string Board()
    {
        // Keyboard.current is static and shared by every test, so the key is released in finally
        // even if the frame throws.
        Keyboard.current[Key.Tab].isPressed = true;
        try { Engine.Frame(); }
        finally { Keyboard.current[Key.Tab].isPressed = false; }
        // SingleOrDefault gives null when no Body text exists, as at the terminal.
        return Hud("Body").SingleOrDefault()?.text;
    }
    static CustomMessagingManager.Sent[] Sent(Round round, string name) =>
        round.Network.CustomMessagingManager.SentMessages.Where(m => m.Name == name).ToArray();
    /// <summary>
    /// The overlay keeps appending to this list, so tests note its count first and compare only
    /// past it.
    /// </summary>
    static System.Collections.Generic.List<(AudioClip clip, float volume)> Ticks() =>
        UnityEngine.Object.FindObjectsOfType<CombatOverlay>().Single().GetComponent<AudioSource>().OneShots;

    [Fact]
    public void TheGunInHandShowsACrosshairThatWidensAndFlashesOverTheRoundsAndReserve()
    {
        using var jams = new Setting<float>(Plugin.JamChance, 0f);
        // Raises the multiplier floor to 4 for the whole test.
        using var crits = new Setting<int>(Plugin.MultMin, 4);
        var (r, gun) = Day();
        using var round = r;
        round.Buy("M1911 Mag", null, 1);
        // Puts the gun back in slot 0 as the held item after the magazine purchase.
        round.Player.GrabItem(gun, 0);
        // Brings the reserve to exactly 16 whatever Day left, by changing it by the difference.
        AmmoReserve.Change(round.Player, 16 - AmmoReserve.Get(round.Player), "test");
        Engine.Frame();
        // Shows loaded rounds over the magazine size, then the reserve with the count of magazines
        // carried.
        Assert.Equal(new[] { "8 / 8", "RESERVE 16  +1 MAG" }, Texts());
        float rest = Reach();

        gun.ItemActivate(true, true);
        Engine.Frame();
        Assert.True(Reach() > rest);
        Engine.Frame(60);
        // Once the shot's spread has had a second to settle, walking 0.1 per frame for 30 frames
        // widens the crosshair by more than 3 pixels.
        for (int i = 0; i < 30; i++) { round.Player.transform.position += new Vector3(0.1f, 0f, 0f); Engine.Frame(); }
        Assert.True(Reach() > rest + 3f);

        round.AddMonster("Thumper", round.Player.transform.position + new Vector3(0f, 0f, 5f), 20);
        gun.ItemActivate(true, true);
        Engine.Frame();
        // A hit tints crosshair pieces with the hit colour, and two shots have left 6.
        Assert.Contains(GUI.Drawn, d => d.text == null && Tint(d.color, 1f, 0.25f, 0.1f));
        Assert.Contains("6 / 8", Texts());

        gun.Jammed = true;
        Engine.Frame();
        // A jam draws a red JAM label.
        Assert.True(Tint(GUI.Drawn.Last(d => d.text == "JAM").color, 1f, 0.23f, 0.16f));
        round.Player.inTerminalMenu = true;
        Engine.Frame(30);
        // Nothing is drawn at the terminal, nor with the gun pocketed.
        Assert.Empty(GUI.Drawn);
        round.Player.inTerminalMenu = false;
        gun.PocketItem();
        Engine.Frame();
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void AHitShowsTheShooterAMarkerWithItsDamageYellowForACritRedForAKill()
    {
        using var jams = new Setting<float>(Plugin.JamChance, 0f);
        var (r, gun) = Day();
        using var round = r;
        var mate = round.AddPlayer(1, "Mate", new Vector3(3f, 0f, 0f));
        var monster = round.AddMonster("Thumper", new Vector3(0f, 0f, 5f), 20);
        int ticks = Ticks().Count;

        // A direct hit of 2 by the local player shows a white 2.
        Hit(monster, 2, round.Player);
        Engine.Frame();
        Assert.True(Tint(Label("2").color, 1f, 1f, 1f));
        // With the floor at 4 the shot's marker reads 4 in yellow.
        using (new Setting<int>(Plugin.MultMin, 4)) gun.ItemActivate(true, true);
        Engine.Frame();
        Assert.True(Tint(Label("4").color, 1f, 0.82f, 0.2f));

        Engine.Frame(60);
        Hit(monster, 3, mate);
        // The mate's hit goes to client 1 as SKG_Hit rather than being marked on the host.
        var hit = Sent(round, "SKG_Hit").Single();
        Assert.Equal(1UL, hit.ClientId);
        Assert.Equal(new byte[] { 5, 0, 0, 0, 0, 3, 0, 0, 0 }, hit.Bytes);
        // 30 against the monster's remaining HP kills it, giving four red pieces and no damage
        // label.
        Hit(monster, 30, round.Player);
        Engine.Frame();
        Assert.Equal(4, GUI.Drawn.Count(d => d.text == null && Tint(d.color, 1f, 0.2f, 0.15f)));
        Assert.DoesNotContain("30", Texts());
        // Skip drops the ticks that played before this test's hits.
        Assert.Equal(new[] { "SKG_HitTick0", "SKG_HitTick2", "SKG_HitTick0", "SKG_HitTick1" },
            Ticks().Skip(ticks).Select(t => t.clip.name));
    }

    [Fact]
    public void AKillPutsTheKillerAndTheMonsterInEveryonesFeedForItsSeconds()
    {
        var (r, _) = Day();
        using var round = r;
        // Feed lines last 2 s in this test.
        using var life = new Setting<float>(CombatStats.KillFeedSeconds, 2f);
        var mate = round.AddPlayer(1, "Mate", new Vector3(3f, 0f, 0f));
        // 3 damage kills the 3-HP monster outright.
        Hit(round.AddMonster("Thumper", new Vector3(0f, 0f, 5f), 3), 3, round.Player);
        Engine.Frame();
        Assert.Contains(Line, Feed().Single());
        var kill = Sent(round, "SKG_Kill").Single();
        Assert.Equal(1UL, kill.ClientId);
        // After a four-byte prefix, the body holds the killer and monster names in UTF-8, joined
        // by a newline.
        Assert.Equal("Employee\nThumper", Encoding.UTF8.GetString(kill.Bytes, 4, kill.Bytes.Length - 4));
        Engine.Frame(80);
        // Eighty frames is 1.33 s, inside the 2 s; 140 frames, 2.33 s, is past it.
        Assert.Single(Feed());
        Engine.Frame(60);
        Assert.Empty(Feed());

        round.Network.IsServer = false;
        round.Network.LocalClientId = 1;
        round.Game.localPlayerController = mate;
        // Six kills delivered to the client show as at most five lines.
        for (int i = 0; i < 6; i++) round.Network.CustomMessagingManager.Deliver("SKG_Kill", 0, kill.Bytes);
        Engine.Frame();
        Assert.Equal(5, Feed().Length);
        Assert.All(Feed(), t => Assert.Contains(Line, t));
    }

    [Fact]
    public void TabShowsTheDamageReportThatTheHostSendsAndTheDayClears()
    {
        var (r, _) = Day();
        using var round = r;
        var mate = round.AddPlayer(1, "Mate", new Vector3(3f, 0f, 0f));
        var monster = round.AddMonster("Thumper", new Vector3(0f, 0f, 5f), 10);
        Hit(monster, 2, mate);
        Hit(monster, 3, round.Player);
        Hit(monster, 5, round.Player);
        // Client 1 reports a crit for its own seat, which shows in the mate's third column.
        round.Network.CustomMessagingManager.Deliver("SKG_Crit", 1, new byte[] { 1, 0, 0, 0, 1 });
        // Columns after the name are damage, kills, crits and hits: Employee has 3 + 5 = 8 from
        // two hits and the kill of the 10-HP monster (2 + 3 + 5), and the mate has 2 damage, no
        // kill, the reported crit and one hit.
        const string me = "1. Employee<pos=50%>8<pos=63%>1<pos=76%>0<pos=89%>2", them = "2. Mate<pos=50%>2<pos=63%>0<pos=76%>1<pos=89%>1";
        string board = Board();
        Assert.Contains("DAMAGE REPORT", Hud("Title").Single().text);
        // Higher damage ranks first.
        Assert.True(board.IndexOf(me) >= 0 && board.IndexOf(me) < board.IndexOf(them));
        var score = Sent(round, "SKG_Score").Single();
        Assert.Equal(1UL, score.ClientId);

        // The mate's new hit is not resent by 50 frames but is by 65, so score sends are spaced
        // out.
        Hit(round.AddMonster("Thumper", new Vector3(0f, 0f, 5f), 10), 1, mate);
        Engine.Frame(50);
        Assert.Single(Sent(round, "SKG_Score"));
        Engine.Frame(15);
        Assert.Equal(2, Sent(round, "SKG_Score").Length);

        // A new day clears the board.
        round.Start.StartGame();
        Assert.DoesNotContain("Employee<pos=50%>8", Board());
        // End-of-day stats show the board without Tab, and 1200 frames (twenty seconds) later it
        // is gone.
        round.Hud.FillEndGameStats();
        Engine.Frame();
        Assert.NotEmpty(Hud("Body"));
        Engine.Frame(1200);
        Assert.Empty(Hud("Body"));

        round.Network.IsServer = false;
        // As a client, the board is rebuilt from the host's SKG_Score bytes alone.
        round.Network.CustomMessagingManager.Deliver("SKG_Score", 0, score.Bytes);
        board = Board();
        Assert.True(board.IndexOf(me) >= 0 && board.IndexOf(me) < board.IndexOf(them));
    }

    [Fact]
    public void AHitOnACorpseOrWithNoForceCountsNothing()
    {
        var (r, _) = Day();
        using var round = r;
        int ticks = Ticks().Count;
        var corpse = round.AddMonster("Thumper", new Vector3(0f, 0f, 5f), 3);
        corpse.isEnemyDead = true;
        // A hit on a dead monster counts nothing.
        Hit(corpse, 3, round.Player);
        var monster = round.AddMonster("Thumper", new Vector3(0f, 0f, 5f), 3);
        // Zero force counts nothing either, so the kill that follows has no recent hitter.
        Hit(monster, 0, round.Player);
        monster.KillEnemy();
        // All four columns stay 0, no tick plays and the feed stays empty.
        Assert.Contains("1. Employee<pos=50%>0<pos=63%>0<pos=76%>0<pos=89%>0", Board());
        Assert.Equal(ticks, Ticks().Count);
        Assert.Empty(Feed());
    }

    [Fact]
    public void AKillTwelveSecondsAfterTheLastHitCreditsNoOne()
    {
        var (r, _) = Day();
        using var round = r;
        var monster = round.AddMonster("Thumper", new Vector3(0f, 0f, 5f), 3);
        Hit(monster, 1, round.Player);
        // 720 frames is twelve seconds, so the kill is not credited: damage and hits stay 1, kills
        // 0, and no feed line appears.
        Engine.Frame(720);
        monster.KillEnemy();
        Assert.Contains("1. Employee<pos=50%>1<pos=63%>0<pos=76%>0<pos=89%>1", Board());
        Assert.Empty(Feed());
    }

    [Fact]
    public void TheScoreKeyIsIgnoredAtTheTerminal()
    {
        var (r, _) = Day();
        using var round = r;
        Assert.NotNull(Board());
        // At the terminal, holding Tab shows no board.
        round.Player.inTerminalMenu = true;
        Assert.Null(Board());
    }

    [Fact]
    public void AngleBracketsAreStrippedFromNamesInTheFeedAndTheReport()
    {
        var (r, _) = Day();
        using var round = r;
        // The angle brackets are removed, so <b>Mate</b> shows as bMate/b in both feed and report
        // instead of acting as rich-text tags.
        var mate = round.AddPlayer(1, "<b>Mate</b>", new Vector3(3f, 0f, 0f));
        Hit(round.AddMonster("Thumper", new Vector3(0f, 0f, 5f), 3), 3, mate);
        string board = Board();
        Assert.Contains("<color=#FFC752>bMate/b</color> ", Feed().Single());
        Assert.Contains("1. bMate/b<pos=50%>3<pos=63%>1", board);
    }
}

/*
 * Drives AmmoReserve, M1911Item and M1911Mag through a Round and Engine.Frame to check several
 * paths: how a reload draws rounds from the per-player reserve and refunds them, how a magazine
 * feeds the reserve, and how the host and clients keep reserves in step over SKG_ReserveOp and
 * SKG_Reserve. Each test builds its own round and usually calls Seated before touching a reserve,
 * because rounds are tied to seats only after the host's seating check. The byte helpers build and
 * read message bodies in the layout the tests deliver and capture. The save tests write to a
 * throwaway ES3 file that the finally block deletes.
 */
using System;
using System.IO;
using System.Linq;
using M1911Mod;
using UnityEngine;
using Xunit;

/// <summary>
/// Sharing the Plugin collection makes xUnit run these classes one at a time, which they need
/// because they all drive static state such as AmmoReserve and Engine.
/// </summary>
[Collection("Plugin")]
public class AmmoTests
{
    /// <summary>
    /// An SKG_ReserveOp body is eight bytes: the signed change as BitConverter lays it out, then a
    /// zero int, so Op(4) is client 1 asking for four more rounds.
    /// </summary>
    static byte[] Op(int delta) => BitConverter.GetBytes(delta).Concat(BitConverter.GetBytes(0)).ToArray();

    // The table as the host sends it: a length, then a count and (seat, rounds) pairs.
    static byte[] Table(params (ulong seat, int rounds)[] rows)
    {
        var body = new MemoryStream();
        var w = new BinaryWriter(body);
        w.Write(rows.Length);
        foreach (var r in rows) { w.Write(r.seat); w.Write(r.rounds); }
        // The length prefix counts only the body, so two rows give 4 + 2 × 12 = 28 body bytes and
        // a 32-byte message.
        return BitConverter.GetBytes((int)body.Length).Concat(body.ToArray()).ToArray();
    }

    /// <summary>
    /// A fresh temp path per test, so no save test can read another's file.
    /// </summary>
    static string SaveFile() => Path.Combine(Path.GetTempPath(), "m1911-save-" + Guid.NewGuid().ToString("N"));

    // The host seats the players by Steam id at its check once a second.
    static void Seated() => Engine.Frame(61);

    static int SeatIn(byte[] sent, ulong seat)
    {
        // Skips the four-byte length prefix that Table writes, then scans the rows; -1 marks a
        // seat missing from the table, so a miss fails the equality assert instead of throwing.
        var r = new BinaryReader(new MemoryStream(sent, 4, sent.Length - 4));
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++) { ulong s = r.ReadUInt64(); int v = r.ReadInt32(); if (s == seat) return v; }
        return -1;
    }

    [Fact]
    public void AReloadDrawsWhatTheMagazineLacksFromTheReserveAndAddsItAtTheEnd()
    {
        var (r, gun) = GunTests.Armed();
        using var round = r;
        Seated();
        // Reserve 3 with 2 loaded: the magazine lacks 6 but only 3 exist, so all 3 leave the
        // reserve the moment the reload starts.
        AmmoReserve.Change(round.Player, 3, "test");
        gun.ammo = 2;
        gun.ItemInteractLeftRight(true);
        Assert.Equal(0, AmmoReserve.Get(round.Player));
        // Sixty frames in, the rounds are not yet in the gun; by 100 frames the reload has ended
        // and it holds 2 + 3 = 5.
        Engine.Frame(60);
        Assert.Equal(2, gun.ammo);
        Engine.Frame(40);
        Assert.Equal(5, gun.ammo);
        Assert.Equal(0, AmmoReserve.Get(round.Player));
    }

    [Fact]
    public void AnEmptyReloadDropsTheOldMagazineAFullGunDoesNothingAndAnEmptyReserveClicks()
    {
        var (r, gun) = GunTests.Armed();
        using var round = r;
        Seated();
        var audio = gun.GetComponent<AudioSource>();
        // With the gun full the reload does nothing at all, not even a sound.
        gun.ItemInteractLeftRight(true);
        Assert.Empty(audio.OneShots);
        gun.ammo = 0;
        gun.ItemInteractLeftRight(true);
        Assert.Same(Plugin.VanillaShotgun.noAmmoSFX, audio.OneShots.Single().clip);

        AmmoReserve.Change(round.Player, 10, "test");
        gun.ItemInteractLeftRight(true);
        // Twenty frames in, the old magazine lies in the scene as M1911_DroppedMag.
        Engine.Frame(20);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "M1911_DroppedMag");
        Engine.Frame(80);
        Assert.Equal(8, gun.ammo);
        Assert.Equal(2, AmmoReserve.Get(round.Player));
    }

    [Fact]
    public void ACancelledReloadRefundsOnTheOwnerOnly()
    {
        var (r, gun) = GunTests.Armed();
        using var round = r;
        Seated();
        AmmoReserve.Change(round.Player, 10, "test");
        gun.ammo = 2;
        gun.ItemInteractLeftRight(true);
        Engine.Frame(10);
        // Pocketing 10 frames in cancels the reload: the 8 − 2 = 6 drawn rounds go back, giving
        // 10, and the gun never gains them even after 100 more frames.
        gun.PocketItem();
        Assert.Equal(10, AmmoReserve.Get(round.Player));
        Engine.Frame(100);
        Assert.Equal(2, gun.ammo);

        var mate = round.AddPlayer(1, "Mate", new Vector3(3f, 0f, 0f));
        var theirs = (M1911Item)round.Buy("M1911", mate);
        Seated();
        AmmoReserve.Change(mate, 4, "test");
        theirs.ammo = 2;
        theirs.ItemInteractLeftRight(true);
        Engine.Frame(10);
        // Discarding the reloading gun of another seat leaves that seat's reserve at the 4 it had,
        // with no net draw or refund made here.
        theirs.DiscardItem();
        Assert.Equal(4, AmmoReserve.Get(mate));
    }

    [Fact]
    public void UsingAMagazineAddsItsRoundsAndEmptiesOnlyItsSlot()
    {
        var (r, gun) = GunTests.Armed();
        using var round = r;
        Seated();
        // Slot arguments 1, 3 and 2 place the magazines beside the gun in slot 0; a bought
        // magazine starts with all 8 rounds.
        var full = round.Buy("M1911 Mag", null, 1);
        var last = round.Buy("M1911 Mag", null, 3);
        var mag = (M1911Mag)round.Buy("M1911 Mag", null, 2);
        Engine.Frame();
        Assert.Equal("8 / 8 rounds", full.GetComponentInChildren<ScanNodeProperties>().subText);
        // The scan node and control tip pick up the new count only when the next frame refreshes
        // them.
        mag.rounds = 6;
        Engine.Frame();
        Assert.Equal("6 / 8 rounds", mag.GetComponentInChildren<ScanNodeProperties>().subText);
        Assert.Equal("Add 6 rounds to reserve : [E]", round.Hud.controlTipLines[0].text);

        // E on the held magazine moves all its rounds into the reserve (0 + 6) and destroys it;
        // Unity's overloaded == makes the destroyed object compare equal to null.
        mag.ItemInteractLeftRight(true);
        Assert.Equal(6, AmmoReserve.Get(round.Player));
        Assert.Equal(new GrabbableObject[] { gun, full, null, last }, round.Player.ItemSlots);
        Assert.True(mag == null);
    }

    [Fact]
    public void TheHostKeepsEverySeatAndTheClientTakesItsTable()
    {
        using var round = new Round();
        var mate = round.AddPlayer(1, "Mate", new Vector3(3f, 0f, 0f));
        round.Wake(round.VanillaItems());
        Seated();
        var messages = round.Network.CustomMessagingManager;
        messages.SentMessages.Clear();
        // Client 1 asks to add 4, and the host applies it to client 1's seat only.
        Assert.True(messages.Deliver("SKG_ReserveOp", 1, Op(4)));
        Assert.Equal(4, AmmoReserve.Get(mate));
        Assert.Equal(0, AmmoReserve.Get(round.Player));
        Engine.Frame();
        // On the next frame the host pushes the whole table to client 1, and that client's row
        // holds the 4.
        Assert.Equal(4, SeatIn(messages.SentMessages.Single(m => m.Name == "SKG_Reserve" && m.ClientId == 1).Bytes, 1));

        messages.SentMessages.Clear();
        // Client 7 has no seat, so its op changes nothing and no table goes out.
        messages.Deliver("SKG_ReserveOp", 7, Op(4));
        Engine.Frame();
        Assert.Equal(4, AmmoReserve.Get(mate));
        Assert.Empty(messages.SentMessages);

        // From here the test plays client 1: the host is client 0 and the mate is the local
        // player.
        round.Network.IsServer = false;
        round.Network.LocalClientId = 1;
        round.Game.localPlayerController = mate;
        // The client takes its own row (seat 1, 7 rounds) from the host's table.
        messages.Deliver("SKG_Reserve", 0, Table((0, 5), (1, 7)));
        Assert.Equal(7, AmmoReserve.Get(mate));
        // A change on a client applies locally at once and goes to the host (client 0) as an op
        // carrying −2.
        AmmoReserve.Change(mate, -2, "reload");
        Assert.Equal(5, AmmoReserve.Get(mate));
        var op = messages.SentMessages.Single(m => m.Name == "SKG_ReserveOp");
        Assert.Equal((0UL, -2), (op.ClientId, BitConverter.ToInt32(op.Bytes, 0)));
    }

    [Fact]
    public void TheReserveIsSavedBySteamIdLoadedInTheNextRoundAndEmptiedWhenTheCrewIsFired()
    {
        string save = SaveFile();
        try
        {
            using (var first = new Round(save))
            {
                var mate = first.AddPlayer(1, "Mate", Vector3.zero);
                first.Wake(first.VanillaItems());
                Seated();
                AmmoReserve.Change(first.Player, 5, "test");
                AmmoReserve.Change(mate, 7, "test");
                // Writes each player's reserve into the save file, keyed by Steam id.
                first.Game.SaveItemsInShip();
            }
            // A new round on the same file gets 5 and 7 back once the mate is seated again.
            using var next = new Round(save);
            var again = next.AddPlayer(1, "Mate", Vector3.zero);
            next.Wake(next.VanillaItems());
            Seated();
            Assert.Equal((5, 7), (AmmoReserve.Get(next.Player), AmmoReserve.Get(again)));
            // ResetShip, the path for a fired crew, empties every seat.
            next.Start.ResetShip();
            Assert.Equal((0, 0), (AmmoReserve.Get(next.Player), AmmoReserve.Get(again)));
        }
        finally { File.Delete(save); }
    }

    [Fact]
    public void ASeatThatChangesSteamIdKeepsTheOldPlayersRoundsAndALoadedTableSkipsMalformedRecords()
    {
        string save = SaveFile();
        // Records are id:rounds separated by semicolons; the junk record, the non-numeric id and
        // the negative count give nothing, and the second id still ends with 7.
        ES3.Save("WelreRix_Reserve", "76561190000000001:5;junk;x:3;76561190000000002:-1;76561190000000002:7;", save);
        try
        {
            using var round = new Round(save);
            var mate = round.AddPlayer(1, "Mate", Vector3.zero);
            round.Wake(round.VanillaItems());
            Seated();
            Assert.Equal((5, 7), (AmmoReserve.Get(round.Player), AmmoReserve.Get(mate)));

            // After the next once-a-second check the seat maps to the new id, which has no rounds.
            mate.playerSteamId = 76561190000000099UL;
            Engine.Frame(70);
            Assert.Equal(0, AmmoReserve.Get(mate));
            // The old id keeps its 7 in the table and in the save; they are not moved to the new
            // id.
            round.Game.SaveItemsInShip();
            Assert.Contains("76561190000000002:7;", ES3.Load("WelreRix_Reserve", save, string.Empty));
        }
        finally { File.Delete(save); }
    }

    [Fact]
    public void RoundsInTheGunAndInEachMagazineAreSavedAsItemDataWithinTheMagazineSize()
    {
        var (r, gun) = GunTests.Armed();
        using var round = r;
        Seated();
        var mag = (M1911Mag)round.Buy("M1911 Mag", null, 1);
        gun.ammo = 5;
        mag.rounds = 3;
        Assert.Equal((5, 3), (gun.GetItemDataToSave(), mag.GetItemDataToSave()));
        // Saved data is the raw count, but loading clamps it into 0..8, so 99 becomes 8 and −4
        // becomes 0.
        gun.LoadItemSaveData(99);
        mag.LoadItemSaveData(-4);
        Assert.Equal((8, 0), (gun.ammo, mag.rounds));
    }
}

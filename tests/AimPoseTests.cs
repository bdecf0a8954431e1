using System;
using GameNetcodeStuff;
using M1911Mod;
using UnityEngine;
using Xunit;

[Collection("Plugin")]
public class AimPoseTests : IDisposable
{
    Round _round;

    // The pose's statics outlive a round: every held gun is stowed and the blend eased out first.
    public void Dispose()
    {
        foreach (var p in _round.Players) p.currentlyHeldObjectServer?.PocketItem();
        Engine.Frame(15);
        _round.Dispose();
    }

    static float Blend => (float)typeof(AimPose).GetField("_blend", HarmonyLib.AccessTools.all).GetValue(null);

    static Transform Hand(PlayerControllerB p, string side) =>
        p.playerModelArmsMetarig.Find("arm." + side + "_upper/arm." + side + "_lower/hand." + side);

    // Where the gun's grip point is, in world space.
    static Vector3 Grip(M1911Item gun) => gun.transform.TransformPoint(Plugin.GripPoint * Plugin.ModelScale.Value);

    // The grip at Grip Position and the gun at Gun Angle, in camera space.
    static void InFrontOf(Transform cam, M1911Item gun)
    {
        Assert.InRange(Vector3.Distance(cam.InverseTransformPoint(Grip(gun)), Plugin.GripPositionV), 0f, 0.03f);
        var aim = cam.rotation * Quaternion.Euler(Plugin.GunAngleV);
        Assert.InRange(Vector3.Dot(gun.transform.forward, aim * Vector3.forward), 0.999f, 1.001f);
        Assert.InRange(Vector3.Dot(gun.transform.up, aim * Vector3.up), 0.999f, 1.001f);
    }

    // The host's local player, who carries the arms rig; frames with no gun ease out a blend left
    // by another test.
    M1911Item Rigged()
    {
        _round = new Round();
        _round.Wake(_round.VanillaItems());
        Engine.Frame(15);
        return (M1911Item)_round.Buy("M1911");
    }

    [Fact]
    public void TheAimPoseEasesInSolvesTheArmOntoTheGripAndReloadsWithTheLeftHand()
    {
        using var diag = new Setting<bool>(Plugin.PoseDiagnostics, true);
        typeof(AimPose).GetField("_diag", HarmonyLib.AccessTools.all).SetValue(null, 0);
        var gun = Rigged();
        var p = _round.Player;
        var cam = p.gameplayCamera.transform;
        int mark = PluginFixture.LogMark();
        Engine.Frame(6);
        Assert.InRange(Blend, 0.3f, 0.7f);
        Engine.Frame(24);
        Assert.Equal(1f, Blend);
        Assert.True(AimPose.Active(gun));
        InFrontOf(cam, gun);
        Assert.InRange(Vector3.Distance(Hand(p, "R").position, Grip(gun)), 0f, 0.12f);
        var finger = Hand(p, "R").Find("finger2.R");
        var touch = (Vector3)typeof(AimPose).GetField("TriggerTouch", HarmonyLib.AccessTools.all).GetValue(null);
        var trigger = gun.transform.TransformPoint(Plugin.TriggerPoint * Plugin.ModelScale.Value) + gun.transform.rotation * touch;
        Assert.InRange(Vector3.Dot((finger.GetChild(0).position - finger.position).normalized, (trigger - finger.position).normalized), 0.999f, 1.001f);

        // Turning the camera takes the gun along.
        var before = Grip(gun);
        p.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Engine.Frame(30);
        Assert.True(Vector3.Distance(Grip(gun), before) > 0.3f);
        InFrontOf(cam, gun);

        // A shot kicks the gun back toward the eyes.
        using (new Setting<float>(Plugin.JamChance, 0f)) gun.ItemActivate(true, true);
        Engine.Frame(3);
        Assert.True(cam.InverseTransformPoint(Grip(gun)).z < Plugin.GripPositionV.z - 0.02f);

        // The spare magazine is shown while the left hand carries it up to the well.
        gun.ammo = 7;
        AmmoReserve.Change(p, 1, "test");
        gun.ItemInteractLeftRight(true);
        for (int i = 0; i < 60 && gun.ReloadK < 0.4f; i++) Engine.Frame();
        Assert.True(gun.SpareMag.gameObject.activeSelf);
        Assert.InRange(Vector3.Distance(Hand(p, "L").position, gun.SpareMag.position), 0f, 0.15f);
        Engine.Frame(60);
        Assert.False(gun.SpareMag.gameObject.activeSelf);
        Assert.Equal(8, gun.ammo);

        // Log Diagnostics: a pose line every 3 s, three at most.
        Engine.Frame(480);
        Assert.Equal(3, Array.FindAll(PluginFixture.LogSince(mark), l => l.Contains("[M1911 pose]")).Length);
    }

    [Fact]
    public void WithThePoseOffTheGunSitsAtTheCameraAndInAnotherPlayersHandAlongTheirView()
    {
        using var pose = new Setting<bool>(Plugin.UseAimPose, false);
        using var offset = new Setting<string>(Plugin.HoldOffset, "0.05,0.02,0.1");
        var gun = Rigged();
        Engine.Frame(2);
        var holder = _round.Player.localItemHolder;
        Assert.InRange(Vector3.Distance(Grip(gun), holder.position + holder.rotation * new Vector3(0.05f, 0.02f, 0.1f)), 0f, 0.001f);

        // The second player's server item holder sits in their hand, as in the game's model.
        var mate = _round.AddPlayer(1, "Mate", new Vector3(2f, 0f, 0f));
        var hand = mate.serverItemHolder.parent;
        mate.gameplayCamera.transform.localRotation = Quaternion.Euler(20f, 0f, 0f);
        var theirs = (M1911Item)_round.Buy("M1911", mate);
        Engine.Frame(2);
        Assert.Same(mate.serverItemHolder, theirs.parentObject);
        Assert.InRange(Vector3.Distance(Grip(theirs), hand.position), 0f, 0.12f);
        Assert.InRange(Vector3.Dot(theirs.transform.forward, mate.gameplayCamera.transform.forward), 0.9998f, 1.0001f);
        // An emote swings the hand behind the body: the gun stays in it but leaves the view.
        hand.localPosition = new Vector3(0.25f, 1.2f, -0.3f);
        Engine.Frame();
        Assert.InRange(Vector3.Distance(Grip(theirs), hand.position), 0f, 0.12f);
        Assert.True(Vector3.Dot(theirs.transform.forward, mate.gameplayCamera.transform.forward) < 0.98f);
    }

    [Fact]
    public void ThePoseStaysOffForAPocketedGunADeadPlayerAndAnotherPlayersController()
    {
        var gun = Rigged();
        var mate = _round.AddPlayer(1, "Mate", new Vector3(2f, 0f, 0f));
        // Held as if in first person: only the local-player rule keeps this controller unposed.
        _round.Buy("M1911", mate).parentObject = mate.localItemHolder;
        var mine = Hand(_round.Player, "R").position;
        var theirs = Hand(mate, "R").position;

        gun.PocketItem();
        Engine.Frame(20);
        Assert.Equal(0f, Blend);
        gun.EquipItem();
        _round.Player.isPlayerDead = true;
        Engine.Frame(20);
        Assert.Equal(0f, Blend);
        Assert.False(AimPose.Active(gun));
        Assert.Equal(mine, Hand(_round.Player, "R").position);
        Assert.Equal(theirs, Hand(mate, "R").position);
    }

    [Fact]
    public void StowingTheGunEasesTheBlendBackToZero()
    {
        var gun = Rigged();
        Engine.Frame(30);
        Assert.Equal(1f, Blend);
        gun.PocketItem();
        Engine.Frame(6);
        Assert.InRange(Blend, 0.3f, 0.7f);
        Engine.Frame(8);
        Assert.Equal(0f, Blend);
        Assert.False(AimPose.Active(gun));
    }

    [Fact]
    public void WithSupportHandTheLeftArmTakesTheGunWithoutAReload()
    {
        var gun = Rigged();
        var left = Hand(_round.Player, "L");
        var rest = left.position;
        Engine.Frame(30);
        Assert.Equal(rest, left.position);

        using var both = new Setting<bool>(Plugin.TwoHanded, true);
        Engine.Frame();
        var target = Hand(_round.Player, "R").position + gun.transform.rotation * Plugin.SupportHandV;
        Assert.InRange(Vector3.Distance(left.position, target), 0f, 0.01f);
    }
}

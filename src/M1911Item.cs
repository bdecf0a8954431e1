using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Random = UnityEngine.Random;

namespace M1911Mod;

/// <summary>
/// Handheld M1911-style pistol: hitscan fire with rolled damage multipliers, jams,
/// magazine reloads from the shared ammo reserve and an under-barrel light.
/// </summary>
public class M1911Item : GrabbableObject
{
    public bool lightOn;
    public int ammo = -1;

    AudioSource _audio;
    Transform _model;
    Transform _muzzle, _lens;
    readonly List<Transform> _slide = [];
    readonly List<Vector3> _slideRest = [];
    readonly List<Transform> _mag = [];
    readonly List<Vector3> _magRest = [];
    Vector3 _holdOffset;
    Quaternion _holdRot = Quaternion.identity;
    Light _beam, _flash;
    ParticleSystem _muzzleFx;
    float _slideKick;
    float _flashUntil;
    bool _slideLocked;
    bool _reloading;
    /// <summary>0..1 progress of an active reload (magazine bob, eject pose); -1 when idle.</summary>
    internal float ReloadK = -1;
    /// <summary>The spare magazine — a copy of the magazine parts under one root, recentered
    /// on the magazine's center. Kept disabled; dropped magazines are cloned from it.</summary>
    internal Transform SpareMag;
    internal Transform Trigger;
    /// <summary>When the last recoil kick happened and its random side.</summary>
    internal float KickTime = -1, KickSide;
    /// <summary>Empty reload — the slide was already locked to the rear when the reload began.</summary>
    internal bool ReloadEmpty;
    /// <summary>1 = locked back open, 0 = forward; -1 when not overriding. Read each Update.</summary>
    internal float SlideOverride = -1;
    // Reload progress fractions.
    internal const float MagOutAt = 0.10f;   // mag leaves the well here
    internal const float MagInAt = 0.55f;
    internal const float SlideReleaseAt = 0.88f;
    bool _magGone;
    /// <summary>Mag-part bounds center in MODEL space, cached when the spare is built.</summary>
    Vector3 _magCenterModel;
    Coroutine _reload;
    static bool _loggedFx;
    /// <summary>Jam state; cleared by clearing the jam or reloading.</summary>
    internal bool Jammed;
    /// <summary>When a crit-class shot happened (-10 = never) and its multiplier.</summary>
    internal float CritTime = -10;
    internal int CritLevel;
    /// <summary>Shot counter feeding the jam roll: the roll must come out the same on every
    /// client, so it can't be random.</summary>
    int _shotIndex;
    bool _clearing;
    int _pendingTake;

    /// <summary>Mag-part bounds center in world space.</summary>
    internal Vector3 MagWorldCenter() =>
        _model != null ? _model.TransformPoint(_magCenterModel) : transform.position;

    /// <summary>The consumed mag, dropped as a falling copy of the spare.</summary>
    void SpawnFallingMag()
    {
        // No falling mag is spawned from a pocketed pistol.
        if (SpareMag == null || isPocketed) return;
        var drop = Instantiate(SpareMag.gameObject);
        drop.name = "M1911_DroppedMag";
        // The drop appears where the magazine was and inherits the holder's velocity, so it
        // doesn't lag behind a moving player.
        drop.transform.SetPositionAndRotation(MagWorldCenter(), transform.rotation);
        drop.transform.localScale = SpareMag.lossyScale;
        PartMaterial.ApplyAll(drop);
        drop.SetActive(true);
        var bounce = drop.AddComponent<FallingMag>();
        bounce.Velocity = transform.rotation * new Vector3(0.35f, -2.6f, -0.2f)
            + (playerHeldBy != null ? playerHeldBy.thisController.velocity : Vector3.zero);
        bounce.Spin = new Vector3(Random.Range(-320f, 320f), Random.Range(-140f, 140f), Random.Range(260f, 480f));
    }

    /// <summary>
    /// The magazine holds at least one round, whatever the setting says.
    /// </summary>
    static int Mag => Mathf.Max(1, Plugin.MagSize.Value);

    #region Live placement override
    Vector3 _placedPos;
    Quaternion _placedRot = Quaternion.identity;

    /// <summary>Pins the pistol to a world grip point + aim rotation; the placement is
    /// remembered and re-applied in LateUpdate while an aim pose is active.</summary>
    internal void PlaceAt(Vector3 grip, Quaternion aim)
    {
        float scale = _model != null ? _model.localScale.x : 1f;
        _placedRot = aim;
        // The grip point is scaled with the model so that the given grip lands on it exactly.
        _placedPos = grip - aim * (Plugin.GripPoint * scale);
        transform.SetPositionAndRotation(_placedPos, _placedRot);
    }
    #endregion

    /// <summary>The slot index holding the fullest magazine, or -1 (50 = the item-only slot).</summary>
    int FindMagazine()
    {
        int best = -1;
        var most = 0;
        var slots = playerHeldBy.ItemSlots;
        for (var s = 0; s < slots.Length; s++)
        {
            // Only a slot with strictly more rounds replaces the current best, so on a tie the
            // earlier slot wins. Empty slots never count, so the result is -1 when nothing holds
            // rounds.
            int rounds = M1911Mag.RoundsIn(slots[s]);
            if (rounds > most) { most = rounds; best = s; }
        }
        int pocket = M1911Mag.RoundsIn(playerHeldBy.ItemOnlySlot);
        // 50 is a sentinel for the item-only slot. SlotItem maps it back to that slot.
        if (pocket > most) best = 50;
        return best;
    }

    internal GrabbableObject SlotItem(int slot) =>
        playerHeldBy == null ? null
            : slot == 50 ? playerHeldBy.ItemOnlySlot
            : slot >= 0 && slot < playerHeldBy.ItemSlots.Length ? playerHeldBy.ItemSlots[slot] : null;

    public override void Start()
    {
        // The lens and muzzle must be found before BuildLights, which parents the lights to them.
        // They are looked up again below.
        _model = transform.Find("Model");
        if (_model != null)
        {
            _lens = _model.Find("LightLens");
            _muzzle = _model.Find("Muzzle");
        }
        BuildLights();
        base.Start();
        // -1 marks a pistol never loaded from a save, which then starts with a full magazine. Data
        // that was loaded has already replaced the -1 by this point.
        if (ammo < 0) ammo = Mag;
        _audio = GetComponent<AudioSource>();

        _model = transform.Find("Model");
        if (_model != null)
        {
            foreach (Transform part in _model)
            {
                var partName = part.name;
                if (partName.Contains("BarrelGuard")) { _slide.Add(part); _slideRest.Add(part.localPosition); }
                else if (partName.Contains("_E_Mag"))
                { _mag.Add(part); _magRest.Add(part.localPosition); }
                else if (partName.Contains("_E_Trigger")) Trigger = part;
            }
            _muzzle = _model.Find("Muzzle");
            _lens = _model.Find("LightLens");
        }

        _holdOffset = Plugin.ParseV3(Plugin.HoldOffset.Value);
        _holdRot = Quaternion.Euler(Plugin.ParseV3(Plugin.HoldRotation.Value));

        PartMaterial.ApplyAll(gameObject);
        BuildSpareMag();
        BuildMuzzleFx();
        // A pistol that starts or loads empty shows its slide locked back.
        _slideLocked = ammo <= 0;
    }

    /// <summary>A clone of the magazine parts under one root, recentered on the mag's
    /// center. Disabled.</summary>
    void BuildSpareMag()
    {
        if (_model == null || _mag.Count == 0) return;
        var root = new GameObject("SpareMag").transform;
        root.SetParent(transform, false);
        var bounds = new Bounds();
        var any = false;
        foreach (var part in _mag)
        {
            var mesh = part.GetComponent<MeshFilter>();
            if (mesh == null) continue;
            if (!any) { bounds = mesh.sharedMesh.bounds; any = true; }
            else bounds.Encapsulate(mesh.sharedMesh.bounds);
        }
        float scale = _model.localScale.x;
        _magCenterModel = bounds.center;
        foreach (var part in _mag)
        {
            var copy = Instantiate(part.gameObject, root, false);
            // Mesh bounds are in model space, so the offset is scaled like the model.
            copy.transform.localPosition = -bounds.center * scale;
            copy.transform.localScale = Vector3.one * scale;
        }
        PartMaterial.ApplyAll(root.gameObject);
        root.gameObject.SetActive(false);
        SpareMag = root;
    }

    #region Lights
    void BuildLights()
    {
        // This guard stops a second call from creating duplicate lights.
        if (_beam != null || _flash != null) return;
        if (_lens != null && Plugin.LightEnabled.Value)
        {
            var beamObj = new GameObject("M1911_Beam");
            beamObj.transform.SetParent(_lens, false);
            var beamData = beamObj.AddHDLight(HDLightTypeAndShape.ConeSpot);
            _beam = beamObj.GetComponent<Light>();
            beamData.SetIntensity(Mathf.Max(0f, Plugin.LightLumens.Value), LightUnit.Lumen);
            beamData.SetRange(Mathf.Max(1f, Plugin.LightRange.Value));
            beamData.SetSpotAngle(Mathf.Clamp(Plugin.LightAngle.Value, 5f, 160f), 60f);
            beamData.shadowNearPlane = 0.25f;
            _beam.color = new Color(1f, 0.96f, 0.88f);
            _beam.shadows = LightShadows.Soft;
            _beam.enabled = false;
        }

        if (_muzzle != null)
        {
            var flashObj = new GameObject("M1911_Flash");
            flashObj.transform.SetParent(_muzzle, false);
            flashObj.transform.localPosition = new Vector3(0f, 0f, 0.05f);
            var flashData = flashObj.AddHDLight(HDLightTypeAndShape.Point);
            _flash = flashObj.GetComponent<Light>();
            flashData.SetIntensity(2500f, LightUnit.Lumen);
            flashData.SetRange(7f);
            _flash.color = new Color(1f, 0.75f, 0.4f);
            _flash.shadows = LightShadows.None;
            _flash.enabled = false;
        }
    }
    #endregion

    void BuildMuzzleFx()
    {
        var vanilla = Plugin.VanillaShotgun;
        if (_muzzle == null || vanilla == null || vanilla.gunShootParticle == null) return;
        var fx = Instantiate(vanilla.gunShootParticle.gameObject, _muzzle, false);
        fx.transform.localPosition = Vector3.zero;
        // The rotation is taken from the shotgun's ray point, so the copied effect points along
        // this muzzle in the same way.
        fx.transform.localRotation = vanilla.shotgunRayPoint != null
            ? Quaternion.Inverse(vanilla.shotgunRayPoint.rotation) * vanilla.gunShootParticle.transform.rotation
            : Quaternion.identity;
        fx.transform.localScale = Vector3.one * 0.45f;
        StripPellets(fx);
        _muzzleFx = fx.GetComponent<ParticleSystem>();
        if (_muzzleFx != null)
        {
            var main = _muzzleFx.main;
            main.playOnAwake = false;
            // Play on awake is turned off and the effect is cleared, so it plays only from Fire.
            _muzzleFx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>Strips the pellets off the copied shotgun effect: emitters that look like
    /// pellets or fire fast are silenced; slow effects (smoke, glow) are kept with their
    /// bursts capped. Logs what it decided, once.</summary>
    static void StripPellets(GameObject fx)
    {
        var kept = new System.Text.StringBuilder();
        foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
        {
            var name = ps.gameObject.name.ToLowerInvariant();
            var main = ps.main;
            var speed = main.startSpeed.constantMax;
            var kill = name.Contains("pellet") || name.Contains("bullet") || name.Contains("tracer")
                || name.Contains("spark") || name.Contains("trail") || name.Contains("line")
                || name.Contains("streak") || speed > 12f;
            // Anything with trails enabled is silenced regardless of its name or speed.
            if (ps.trails.enabled) kill = true;
            kept.Append(ps.gameObject.name).Append(" speed=").Append(speed.ToString("0.#"))
                .Append(kill ? " OFF" : " kept").Append("; ");
            if (kill)
            {
                var emission = ps.emission;
                emission.enabled = false;
                var renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) renderer.enabled = false;
            }
            else // surviving effects get their bursts capped at 2
            {
                var emission = ps.emission;
                if (emission.burstCount > 0)
                {
                    var bursts = new ParticleSystem.Burst[emission.burstCount];
                    emission.GetBursts(bursts);
                    for (var b = 0; b < bursts.Length; b++)
                        bursts[b].count = new ParticleSystem.MinMaxCurve(Mathf.Min(2f, bursts[b].count.constantMax));
                    emission.SetBursts(bursts);
                }
            }
        }
        // The static flag means the summary is logged once per session, not once per pistol.
        if (!_loggedFx)
        {
            _loggedFx = true;
            Plugin.Log.LogInfo("M1911 muzzle effect: " + kept);
        }
    }

    #region Interaction
    /// <summary>Fire. The hitscan is owner-gated in Fire.</summary>
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        if (!buttonDown || playerHeldBy == null) return;
        // No firing while a reload or jam clear is running.
        if (_reloading || _clearing) return;
        if (Jammed || ammo <= 0)
        {
            // A dry click plays on every client. The jam tip shows only for the owner.
            Play(Plugin.VanillaShotgun != null ? Plugin.VanillaShotgun.noAmmoSFX : null, 0.9f);
            if (Jammed && base.IsOwner && HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Jammed!", "Press E to clear the jam.", true);
            return;
        }
        ammo--;
        Fire();
        _shotIndex++;
        // The jam roll uses the network object id and shot index instead of Random, so every
        // client reaches the same verdict for the same shot. It is skipped when no rounds are
        // left, so the last round never jams and the empty lock takes over.
        if (ammo > 0 && Plugin.JamChance.Value > 0f && JamRoll(NetworkObjectId, _shotIndex) < Plugin.JamChance.Value)
            Jammed = true;
    }

    /// <summary>0..1 hash of item + shot index (splitmix64 finalizer) — stable across clients.</summary>
    static float JamRoll(ulong id, int shot)
    {
        unchecked
        {
            // Both inputs are spread by odd 64-bit constants and folded by xor, then the
            // finalizer's shifts and multiply mix the high bits into the low ones. The unchecked
            // block lets the multiplies wrap around by design.
            ulong x = id * 11400714819323198485UL ^ (ulong)shot * 13787848793156543929UL;
            x ^= x >> 31;
            x *= 10723151780598845931UL;
            x ^= x >> 29;
            // Only the low 24 bits are kept and divided by 2^24, giving values in [0, 1) with a
            // step of about 6e-8. A float holds 24 bits exactly, so no rounding can push the
            // result up to 1.
            return (x & 0xFFFFFFUL) / 16777216f;
        }
    }

    /// <summary>Clearing a jam: the slide is racked to the rear and released, spending
    /// the round in the chamber.</summary>
    IEnumerator ClearJam()
    {
        _clearing = true;
        Play(Plugin.VanillaShotgun != null ? Plugin.VanillaShotgun.switchSafetyOffSFX : null, 1f);
        for (float t = 0f; t < 0.45f; t += Time.deltaTime)
        {
            SlideOverride = Mathf.SmoothStep(0.45f, 1f, Mathf.Clamp01(t / 0.30f));
            yield return null;
        }
        SlideOverride = -1f;
        Play(Plugin.VanillaShotgun != null ? Plugin.VanillaShotgun.gunReloadFinishSFX : null, 1f);
        KickTime = Time.time;
        KickSide = Random.Range(-1f, 1f);
        // The chambered round is spent, but a count already at zero is never taken below zero.
        if (ammo > 0) ammo--; // the cleared round is lost
        Jammed = false;
        // The slide is locked only when the clear left the gun empty, so the next reload starts as
        // an empty reload.
        _slideLocked = ammo <= 0; // slide-lock while the clip's empty; a new reload frees it
        _clearing = false;
    }

    // The camera pitch field used for the recoil climb.
    static readonly System.Reflection.FieldInfo CameraUp =
        HarmonyLib.AccessTools.Field(typeof(PlayerControllerB), "cameraUp");

    void Fire()
    {
        var clip = Plugin.FireClip;
        if (clip == null && Plugin.VanillaShotgun != null && Plugin.VanillaShotgun.gunShootSFX is { Length: > 0 })
            clip = Plugin.VanillaShotgun.gunShootSFX[Random.Range(0, Plugin.VanillaShotgun.gunShootSFX.Length)];
        Play(clip, 1f);

        if (RoundManager.Instance != null)
            RoundManager.Instance.PlayAudibleNoise(transform.position, 30f, 0.9f, 0,
                isInElevator && StartOfRound.Instance.hangarDoorsClosed, 1840);
        if (_muzzleFx != null) _muzzleFx.Play(true);
        if (_flash != null)
        {
            _flash.enabled = true;
            _flashUntil = Time.time + 0.05f; // brief flash
        }
        _slideKick = 1f;
        KickTime = Time.time;
        KickSide = Random.Range(-1f, 1f);
        if (ammo <= 0) _slideLocked = true;
        // Only the local owner of the gun runs the hitscan and the camera climb.
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (playerHeldBy != null && playerHeldBy == local && base.IsOwner)
        {
            HitScan();
            // A little muzzle climb for the shooter.
            if (CameraUp != null)
                CameraUp.SetValue(playerHeldBy,
                    (float)CameraUp.GetValue(playerHeldBy)
                    - Mathf.Max(0f, Plugin.Recoil.Value) * 1.6f);
        }
    }

    /// <summary>Weighted roll with weight base^(tier-min) between the configured minimum
    /// and the given cap.</summary>
    static int RollMultiplier(int max)
    {
        int min = Mathf.Max(1, Plugin.MultMin.Value);
        // A cap below the configured minimum is raised to the minimum, so the roll always has at
        // least one tier.
        max = Mathf.Max(min, max);
        const float Base = 0.55f; // weight base^(tier-min)
        float total = 0f;
        // The weights fall off geometrically by 0.55 per tier. Example: with min 1 and max 3 the
        // weights are 1, 0.55 and 0.3025 (total 1.8525), so tier 1 comes up about 54% of the time,
        // tier 2 about 30% and tier 3 about 16%.
        for (int t = min; t <= max; t++) total += Mathf.Pow(Base, t - min);
        float r = Random.value * total;
        for (int t = min; t <= max; t++)
        {
            r -= Mathf.Pow(Base, t - min);
            if (r <= 0f) return t;
        }
        // This is reached only when float rounding leaves r slightly above zero after the last
        // subtraction.
        return max;
    }

    void HitScan()
    {
        var cam = playerHeldBy.gameplayCamera.transform;
        var direction = cam.forward;
        var spread = Mathf.Max(0f, Plugin.Spread.Value);
        if (spread > 0f)
            direction = Quaternion.AngleAxis(Random.Range(0f, spread), Quaternion.AngleAxis(Random.Range(0f, 360f), direction) * cam.up) * direction;

        // Colliders, room and default layers plus layers 19 and 3.
        var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << 19) | (1 << 3);
        var hits = Physics.RaycastAll(cam.position, direction, Mathf.Max(5f, Plugin.Range.Value), mask,
            QueryTriggerInteraction.Collide);
        // RaycastAll returns hits in no set order. Sorting by distance lets the first thing that
        // blocks the shot end it.
        System.Array.Sort(hits, static (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            var collider = hit.collider;
            // The pistol's own colliders lie on the ray's path from the camera and are skipped.
            if (collider == null || collider.transform.IsChildOf(transform)) continue;

            // Enemies are hit through their EnemyAICollisionDetect collider.
            var enemyTrigger = collider.GetComponent<EnemyAICollisionDetect>();
            if (enemyTrigger != null)
            {
                if (enemyTrigger.mainScript == null || enemyTrigger.mainScript.isEnemyDead) continue;
                bool far = hit.distance > Plugin.FalloffDistance.Value;
                int scale = RollMultiplier(far ? Plugin.FarMultMax.Value : Plugin.MultMax.Value);
                int dmg = (far ? Plugin.FarEnemyDamage.Value : Plugin.EnemyDamage.Value) * scale;
                // Only enemy hits at or above the crit threshold record a crit and report it to
                // the overlay and stats.
                if (scale >= Plugin.CritAt.Value)
                {
                    CritTime = Time.time;
                    CritLevel = scale;
                    CombatOverlay.LocalCritTime = Time.unscaledTime;
                    CombatStats.ReportCrit();
                }
                ((IHittable)enemyTrigger).Hit(Mathf.Max(1, dmg), direction, playerHeldBy, true);
                // Only one enemy is damaged per shot. Every branch below that hits something also
                // returns, so nothing passes through.
                return;
            }

            var player = collider.GetComponent<PlayerControllerB>();
            if (player != null)
            {
                // The shooter's own body and dead players are passed through rather than stopping
                // the shot.
                if (player == playerHeldBy || player.isPlayerDead) continue;
                if (Plugin.FriendlyFire.Value) ((IHittable)player).Hit(1, direction, playerHeldBy, true);
                return;
            }

            // Triggers with nothing hittable are passed through. Solid geometry stops the shot
            // whether or not it takes damage.
            if (collider.isTrigger)
            {
                var hittable = collider.GetComponent<IHittable>();
                if (hittable != null) { hittable.Hit(1, direction, playerHeldBy, true); return; }
                continue;
            }
            var generic = collider.GetComponentInParent<IHittable>();
            // Players reached through a parent component are excluded here, so friendly fire is
            // only possible through the player branch above.
            if (generic != null && !(generic is PlayerControllerB)) generic.Hit(Plugin.EnemyDamage.Value, direction, playerHeldBy, true);
            return;
        }
    }

    public override void ItemInteractLeftRight(bool right)
    {
        base.ItemInteractLeftRight(right);
        if (playerHeldBy == null) return;

        // Left toggles the light; right clears a jam or reloads.
        if (!right)
        {
            if (!Plugin.LightEnabled.Value) return;
            lightOn = !lightOn;
            Play(Plugin.VanillaShotgun != null
                ? (lightOn ? Plugin.VanillaShotgun.switchSafetyOffSFX : Plugin.VanillaShotgun.switchSafetyOnSFX)
                : null, 0.7f);
            return;
        }

        if (_reloading || _clearing) return;
        if (Jammed) { StartCoroutine(ClearJam()); return; }
        // A full magazine does nothing, and an empty reserve only gives the dry click.
        if (ammo >= Mag) return;
        if (AmmoReserve.Get(playerHeldBy) <= 0)
        {
            Play(Plugin.VanillaShotgun != null ? Plugin.VanillaShotgun.noAmmoSFX : null, 0.9f);
            return;
        }
        // The reserve is shared: the owner draws from it, other clients only estimate
        // what will be taken.
        int need = Mag - Mathf.Max(0, ammo);
        // Only the owner draws rounds from the reserve. Other clients take the smaller of the need
        // and the reserve they see, so their animation and round count match without drawing
        // twice. Example: a mag of 7 with 2 left and a reserve of 3 means need 5, take 3.
        int take = base.IsOwner ? AmmoReserve.Request(playerHeldBy, need)
                                : Mathf.Min(need, AmmoReserve.Get(playerHeldBy));
        _reload = StartCoroutine(Reload(take));
    }

    /// <summary>Timed reload: the magazine drops out (ejecting the old one when the gun
    /// was empty), a new one goes in, and the drawn rounds are added at the end.</summary>
    IEnumerator Reload(int take)
    {
        _reloading = true;
        var clip = Plugin.ReloadClip ?? (Plugin.VanillaShotgun != null ? Plugin.VanillaShotgun.gunReloadSFX : null);
        Play(clip, 1f);
        // Configured time, else the clip's length.
        var dur = Plugin.ReloadTime.Value > 0f ? Plugin.ReloadTime.Value : (clip != null ? clip.length : 1.4f);
        // Example: a 0.2 s sound is stretched to 0.4 s, and a configured 10 s is capped at 6 s.
        dur = Mathf.Clamp(dur, 0.4f, 6f);
        // Empty reload: the slide stays locked until SlideReleaseAt.
        var wasLocked = _slideLocked;
        ReloadEmpty = wasLocked;
        _pendingTake = take;
        // With rounds left the old mag is kept; an empty one is dropped.
        bool keepOld = ammo > 0;
        for (float t = 0f; t < dur; t += Time.deltaTime)
        {
            float k = t / dur;
            ReloadK = k;
            // The mag stays seated for the first 5% of the reload, then slides 40% of the way out
            // by MagOutAt. Between MagOutAt and MagInAt it is fully out and hidden, and after
            // MagInAt it is seated again.
            if (k < MagOutAt) SetMagDrop(0.4f * Mathf.Clamp01((k - 0.05f) / 0.05f));
            else if (k < MagInAt)
            {
                // The _magGone latch makes sure the old magazine is dropped only once per reload,
                // not on every frame.
                if (!_magGone)
                {
                    _magGone = true;
                    if (!keepOld) SpawnFallingMag();
                }
                SetMagDrop(1f);
            }
            else { _magGone = false; SetMagDrop(0f); }
            // On an empty reload the slide springs forward at 88% of the duration. A reload with
            // rounds left never had the slide locked.
            if (wasLocked && k > SlideReleaseAt) _slideLocked = false;
            yield return null;
        }
        ReloadK = -1;
        _magGone = false;
        SetMagDrop(0f);
        // Rounds are added only once the reload completes. An interrupted reload runs CancelReload
        // instead, which puts _pendingTake back into the reserve. The clamp keeps ammo within
        // 0..Mag even if take was overestimated.
        ammo = Mathf.Clamp(Mathf.Max(0, ammo) + take, 0, Mag);
        _pendingTake = 0;
        Jammed = false; // a reload clears the jam
        _slideLocked = false;
        _reloading = false;
        _reload = null;
    }

    /// <summary>Moves the magazine parts down by k and hides them once fully out.</summary>
    void SetMagDrop(float k)
    {
        for (var i = 0; i < _mag.Count; i++)
        {
            if (_mag[i] == null) continue;
            _mag[i].localPosition = _magRest[i] + new Vector3(0f, -0.11f * k, 0f);
            var magRenderer = _mag[i].GetComponent<MeshRenderer>();
            // At k of 0.95 or more the mag counts as out and is hidden. Pocketed pistols are left
            // as they are, so no mag is shown while pocketed.
            if (magRenderer != null && !isPocketed) magRenderer.enabled = k < 0.95f;
        }
    }

    /// <summary>Any way the held state ends mid-reload (discard / pocket) — the drawn
    /// rounds go back to the reserve.</summary>
    void CancelReload()
    {
        // The refund runs only on the owner, because only the owner drew from the reserve.
        // Non-owners just zero their local estimate.
        if (_pendingTake > 0 && playerHeldBy != null && base.IsOwner)
            AmmoReserve.Change(playerHeldBy, _pendingTake, "reload interrupted");
        _pendingTake = 0;
        if (_reload != null) StopCoroutine(_reload);
        _reload = null;
        _reloading = false;
        _magGone = false;
        ReloadK = -1;
        SlideOverride = -1;
        if (SpareMag != null) SpareMag.gameObject.SetActive(false);
        SetMagDrop(0f);
    }

    /// <summary>Enables the Q/E item interactions while held.</summary>
    public override void EquipItem()
    {
        base.EquipItem();
        if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = true;
    }

    public override void PocketItem()
    {
        CancelReload();
        if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
        base.PocketItem();
    }

    public override void DiscardItem()
    {
        CancelReload();
        if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
        base.DiscardItem();
    }

    public override void Update()
    {
        base.Update();
        // The muzzle flash light stays on for 0.05 s after each shot, then Update switches it off.
        if (_flash != null && _flash.enabled && Time.time > _flashUntil) _flash.enabled = false;
        if (_beam != null)
        {
            var wantBeam = lightOn && !isPocketed && !deactivated;
            if (_beam.enabled != wantBeam) _beam.enabled = wantBeam;
        }
        // Slide: decays through the kick; an explicit override (the jam clear), the jam
        // pose or the empty lock take precedence.
        _slideKick = Mathf.MoveTowards(_slideKick, 0f, Time.deltaTime * 9f);
        // The slide position is picked by priority: the override first, then the jam pose at 0.45,
        // then the empty lock fully back, then the eased recoil kick. The kick decays from 1 to 0
        // in about 0.11 s.
        float slide = SlideOverride >= 0f ? SlideOverride
            : Jammed ? 0.45f // catches on the round — the visible jam tell
            : _slideLocked ? 1f
            : Mathf.Sin(Mathf.Clamp01(_slideKick) * Mathf.PI * 0.5f);
        for (var i = 0; i < _slide.Count; i++)
            if (_slide[i] != null)
                _slide[i].localPosition = _slideRest[i] + new Vector3(0f, 0f, -(SlideOverride >= 0f ? 0.045f : 0.024f) * slide);
    }

    /// <summary>The placement, done last: an active aim pose re-applies its placement;
    /// a third-person hand gets a grip pose; the local holder gets the camera hold offset.</summary>
    public override void LateUpdate()
    {
        base.LateUpdate();

        // An active aim pose pins the pistol to its last PlaceAt result. It returns early so the
        // pose isn't overwritten below.
        if (AimPose.Active(this)) { transform.SetPositionAndRotation(_placedPos, _placedRot); return; }

        if (parentObject == null || playerHeldBy == null || !isHeld || isPocketed) return;

        // Any parent other than the local item holder is treated as another player's hand in third
        // person.
        if (parentObject != playerHeldBy.localItemHolder)
        {
            var hand = parentObject.parent != null ? parentObject.parent : parentObject;
            float itemScale = hand.lossyScale.x;
            // The hand's grip frame.
            var gripRot = hand.rotation * Quaternion.Inverse(AimPose.FrameY(AimPose.HandFwd, AimPose.HandThumb));
            var gripWorld = hand.position + hand.rotation * Vector3.up * (0.075f * itemScale)
                + hand.rotation * Vector3.forward * (-0.018f * itemScale);
            // When not emoting, point the pistol along the holder's aim.
            if (!playerHeldBy.performingEmote && !Emoting(playerHeldBy))
            {
                var aimDir = playerHeldBy.gameplayCamera != null
                    ? playerHeldBy.gameplayCamera.transform.forward : playerHeldBy.transform.forward;
                // A near-zero camera forward would make LookRotation fail, so the body's forward
                // is used instead.
                if (aimDir.sqrMagnitude < 0.01f) aimDir = playerHeldBy.transform.forward;
                gripRot = Quaternion.LookRotation(aimDir, playerHeldBy.transform.up) * Quaternion.Euler(0f, 0f, -8f);
                gripWorld = hand.position + hand.rotation * Vector3.up * (0.06f * itemScale);
            }
            PlaceAt(gripWorld - gripRot * AimPose.PalmOffset, gripRot);
            return;
        }
        if (playerHeldBy.gameplayCamera == null) return;

        var camRot = playerHeldBy.gameplayCamera.transform.rotation * _holdRot;
        float scale = _model != null ? _model.localScale.x : 1f;
        var gripLocal = Plugin.GripPoint * scale;
        transform.rotation = camRot;
        // The configured hold offset is measured from the grip point, so the grip is subtracted
        // before rotating. This keeps the grip at the offset whatever the model scale is.
        transform.position = parentObject.position + camRot * (_holdOffset - gripLocal);
    }

    /// <summary>Is the holder emoting? Uses TooManyEmotes via reflection when it is
    /// loaded, else guesses from where the server item holder sits.</summary>
    static System.Reflection.MethodInfo _tmeIsEmoting;
    static bool _tmeSearched;
    static bool Emoting(PlayerControllerB p)
    {
        if (!_tmeSearched)
        {
            // The assembly search runs only once. If TooManyEmotes isn't loaded, later calls go
            // straight to the guess.
            _tmeSearched = true;
            try
            {
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name != "TooManyEmotes") continue;
                    foreach (var t in asm.GetTypes())
                        if (t.GetMethod("IsPlayerEmoting", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
                                null, new[] { typeof(PlayerControllerB) }, null) is { ReturnType: var rt } m
                            && rt == typeof(bool)) { _tmeIsEmoting = m; break; }
                }
            }
            catch { }
        }
        if (_tmeIsEmoting != null)
        {
            // If the reflected call throws, the position-based guess below is used for that frame.
            try { return (bool)_tmeIsEmoting.Invoke(null, [p]); } catch { }
        }
        var serverHolder = p.serverItemHolder;
        if (serverHolder == null) return false;
        var local = p.transform.InverseTransformPoint(serverHolder.position);
        // A server item holder behind the body or outside 0.6–2 units of height is taken to mean
        // an emote animation has moved the hands.
        return local.z < 0.05f || local.y < 0.6f || local.y > 2f;
    }

    void Play(AudioClip clip, float volume)
    {
        if (clip == null || _audio == null) return;
        var v = volume * Mathf.Clamp(Plugin.Volume.Value, 0f, 2f);
        _audio.PlayOneShot(clip, v);
        // The shot is also sent through walkie-talkies at the same volume. The volume setting is
        // clamped to 0..2.
        WalkieTalkie.TransmitOneShotAudio(_audio, clip, v);
    }

    /// <summary>
    /// A pistol never loaded saves as a full magazine. The clamp keeps saved values within 0..Mag
    /// even if the magazine size setting changes.
    /// </summary>
    public override int GetItemDataToSave() => Mathf.Clamp(ammo < 0 ? Mag : ammo, 0, Mag);

    public override void LoadItemSaveData(int saveData)
    {
        base.LoadItemSaveData(saveData);
        ammo = Mathf.Clamp(saveData, 0, Mag);
        _slideLocked = ammo <= 0;
    }
    #endregion
}

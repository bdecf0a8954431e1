using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace M1911Mod;

// First-person arm pose for the pistol. The gun is placed relative to the camera and the
// right arm is solved with two-bone IK onto the grip. The fingers are aimed at the trigger
// and the frame or curled around the grip, and the left arm follows a scripted reload. The
// hand bone's lossy scale is measured at runtime and scales the palm offsets.
internal static class AimPose
{
    private static PlayerControllerB? _for;
    private static Arm? _right, _left;
    private static readonly Dictionary<string, Transform> _fingers = new();
    private static bool _logged;
    private static float _blend;
    private static float _sprint;   // eased 0..1: gun tilts and drops while sprinting
    private static float _nextDiag;
    // arm bob + camera sway/inertia
    private static float _move, _phase;
    private static Vector3 _prevPos;
    private static Vector3 _elbowLocal;   // elbow home position, in camera space
    private static bool _hadPrev, _elbowInit;
    private static Quaternion _prevCam = Quaternion.identity;
    private static Vector2 _sway, _swayV;
    private static int _diag;

    // Model-space hand frame (right hand, measured): fingers..hand point along this.
    internal static readonly Vector3 HandFwd = new(0.12f, -0.12f, 1f);
    internal static readonly Vector3 HandThumb = new(-0.25f, 1f, 0f);
    internal static readonly Vector3 PalmOffset = new(0.02f, 0f, -0.012f);
    internal const float PalmFromWrist = 0.075f;
    internal const float PalmDepth = 0.018f;

    // Elbow pole direction (camera space): the elbow hangs down, back and to the right of the grip.
    private static readonly Vector3 ElbowDir = new(0.507f, -0.815f, -0.282f);

    // Finger targets (gun space): the thumb tip beside the frame, and a small offset
    // that puts the index fingertip onto the trigger.
    private static readonly Vector3 ThumbTip = new(-0.022f, -0.045f, -0.02f);
    private static readonly Vector3 TriggerTouch = new(0.004f, -0.004f, 0.006f);
    // Finger curls (degrees, first and second joint) for the middle, ring and little finger.
    private static readonly float[,] Curl =
        { { -75f, -85f }, { -80f, -90f }, { -85f, -95f } };
    // Local rest rotations of the right-hand finger bones, blended in before the finger IK.
    private static readonly Dictionary<string, Quaternion> FingerRest = new()
    {
        { "finger1.R", new Quaternion(0.22461f, 0.67048f, -0.22461f, 0.67048f) },
        { "finger1.R.001", new Quaternion(-0.22129f, -0.00875f, -0.03853f, 0.97441f) },
        { "finger2.R", new Quaternion(0.05296f, 0.70512f, -0.10809f, 0.6988f) },
        { "finger2.R.001", new Quaternion(-0.07482f, -0.02182f, -0.18532f, 0.97958f) },
        { "finger3.R", new Quaternion(0.035f, 0.70624f, -0.0359f, 0.7062f) },
        { "finger3.R.001", new Quaternion(-0.05372f, -0.01092f, -0.2043f, 0.97737f) },
        { "finger4.R", new Quaternion(0.01847f, 0.70687f, 0.02224f, 0.70676f) },
        { "finger4.R.001", new Quaternion(-0.07394f, -0.01217f, -0.21834f, 0.97299f) },
        { "finger5.R", new Quaternion(0.06097f, 0.70447f, 0.08411f, 0.70209f) },
        { "finger5.R.001", new Quaternion(-0.11482f, -0.00902f, -0.2783f, 0.95356f) },
    };

    internal static void Patch(Harmony h) =>
        h.Patch(AccessTools.Method(typeof(PlayerControllerB), "LateUpdate"),
            postfix: new HarmonyMethod(typeof(AimPose), nameof(LateUpdatePostfix)));

    /// <summary>
    /// The pose counts as active only for the player and gun it is currently driving, while the
    /// blend is above zero.
    /// </summary>
    internal static bool Active(M1911Item gun) =>
        Plugin.UseAimPose.Value && _for != null && _right != null && gun != null &&
        _for.currentlyHeldObjectServer == gun && _blend > 0f && gun.parentObject != null &&
        gun.parentObject == _for.localItemHolder;

    private static void LateUpdatePostfix(PlayerControllerB __instance)
    {
        try
        {
        if (!Plugin.UseAimPose.Value || __instance == null) return;
        // Only the local player is posed; the postfix runs for every player controller.
        if (GameNetworkManager.Instance == null || __instance != GameNetworkManager.Instance.localPlayerController) return;
        var gun = __instance.currentlyHeldObjectServer as M1911Item;
        bool want = gun != null && gun.isHeld && !gun.isPocketed && !__instance.isPlayerDead &&
                    !__instance.inTerminalMenu && gun.parentObject != null &&
                    gun.parentObject == __instance.localItemHolder &&
                    !__instance.inSpecialInteractAnimation && !__instance.isClimbingLadder &&
                    __instance.gameplayCamera != null;
        // Eases in and out over 0.2 s (rate 5 per second). Every bone write below is weighted by
        // _blend, so the pose fades instead of popping when the gun is drawn or stowed.
        _blend = Mathf.MoveTowards(_blend, want ? 1f : 0f, Time.deltaTime * 5f);
        // The blend is updated before this return, so it keeps easing toward 0 on frames where the
        // pose is not wanted, and the pose is still applied at that blend while the gun can be placed.
        if (_blend <= 0f || gun == null || gun.parentObject != __instance.localItemHolder || __instance.gameplayCamera == null) return;

        // Bones are looked up again only when the local player object changes; a failed lookup
        // leaves _right null and the pose stays off.
        if (_for != __instance) { _for = __instance; FindArms(__instance); }
        if (_right == null) return;

        var cam = __instance.gameplayCamera.transform;
        var cr = cam.rotation;
        float arm = _right.Hand.lossyScale.x;

        // Sprint: eased in and out, tilts and lowers the gun.
        _sprint = Mathf.MoveTowards(_sprint, __instance.isSprinting ? 1f : 0f, Time.deltaTime * 4f);

        // Walk bob from the body's horizontal speed, an idle breathing sway,
        // and a touch of camera inertia
        const float bobMax = 4.5f;   // m/s at which the bob reaches full strength (walk..jog)
        // The floor on dt avoids division by zero in the velocity and camera rate when a frame
        // reports zero delta time.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        var body = __instance.transform.position;
        // The first frame after start has no previous position, so velocity is zero there instead
        // of a jump from the origin.
        var vel = _hadPrev ? (body - _prevPos) / dt : Vector3.zero;
        _prevPos = body;
        _hadPrev = true;
        float hsp = new Vector2(vel.x, vel.z).magnitude;
        bool grounded = __instance.thisController == null || __instance.thisController.isGrounded;
        float targetMove = Mathf.Clamp01(hsp / bobMax) * (grounded ? 1f : 0.3f);
        _move = Mathf.Lerp(_move, targetMove, dt * 8f);
        // The phase advances at 5.5 rad/s when standing and up to 9.5 rad/s at 6 m/s; in the air
        // it runs at a fifth of that speed.
        _phase += dt * (5.5f + 4f * Mathf.Clamp01(hsp / 6f)) * (grounded ? 1f : 0.2f);
        float bobH = Mathf.Sin(_phase) * 0.01f * _move * Plugin.BobAmount.Value;
        // Abs(Cos) dips twice per Sin cycle, so the vertical bob runs at twice the side-to-side
        // rate, like two steps per sway.
        float bobV = -Mathf.Abs(Mathf.Cos(_phase)) * 0.012f * _move * Plugin.BobAmount.Value;
        float idleV = Mathf.Sin(Time.time * 1.6f) * 0.0025f * (1f - _move);

        // Camera rate → the gun lags behind on a spring (pitch+yaw only)
        var rot = (Quaternion.Inverse(_prevCam) * cr).eulerAngles;
        _prevCam = cr;
        // DeltaAngle maps eulerAngles from 0..360 to -180..180, so a small turn left reads as -1
        // instead of 359.
        float dYaw = Mathf.DeltaAngle(0f, rot.y), dPitch = Mathf.DeltaAngle(0f, rot.x);
        var rate = new Vector2(dYaw, dPitch) / dt;
        var target = Vector2.ClampMagnitude(-rate * 0.00012f * Plugin.SwayAmount.Value, 0.03f);
        // A damped spring with stiffness 160 and damping 20, integrated explicitly with dt; the
        // target offset is capped at 0.03 m.
        _swayV += ((target - _sway) * 160f - _swayV * 20f) * dt;   // spring toward the lag target
        _sway += _swayV * dt;

        // Recoil kick: brief backward + upward slam of the whole gun, eased out over ~0.26 s
        float kt = gun.KickTime >= 0f ? Mathf.Clamp01((Time.time - gun.KickTime) / 0.26f) : 1f;
        // Rises to its peak in the first quarter of the 0.26 s window, then decays as (1-kt)^2,
        // reaching 0 at kt = 1. A negative KickTime means there is no kick.
        float kick = kt < 1f ? (Mathf.Sin(Mathf.Min(1f, kt * 4f) * Mathf.PI * 0.5f) * (1f - kt) * (1f - kt)) : 0f;
        kick *= Plugin.RecoilKick.Value;

        var gripPos = cam.position + cr * (Plugin.GripPositionV + new Vector3(
            bobH + _sway.x + kick * 0.004f * gun.KickSide,
            bobV + idleV + _sway.y + kick * 0.022f, -kick * 0.07f)
            + new Vector3(-0.02f, -0.1f, -0.08f) * _sprint);
        var orient = cr * Quaternion.Euler(Plugin.GunAngleV
            + new Vector3(-kick * 16f + _sway.y * 120f, _sway.x * -160f + kick * 2.5f * gun.KickSide, bobH * 120f + _sway.x * 250f - kick * 3f * gun.KickSide)
            + new Vector3(25f, -20f, 0f) * _sprint);

        // Reload: the gun tilts up toward the body for the whole mag swap, with short
        // bumps at the mag release, the mag seating and the slide release, and a lean
        // while the slide is racked.
        float k = gun.ReloadK;
        bool reloading = k >= 0f;
        float stow = 0f;
        if (reloading)
        {
            // Stow ramps in over k 0..0.12 and out over 0.84..1, and holds at 1 between.
            stow = S01(k, 0f, 0.12f) * (1f - S01(k, 0.84f, 1f));
            float pNut = Bump(k, 0.54f, 0.62f), pSeat = Bump(k, 0.88f, 0.95f);
            float pChamb = Bump(k, 0.08f, 0.19f);
            float pDrop = S01(k, 0.7f, 0.84f) * (1f - S01(k, 0.88f, 0.95f));
            pSeat *= 1.6f;
            orient *= Quaternion.Euler(-8f * stow - 5f * pNut - 6f * pSeat + 9f * pChamb - 5f * pDrop,
                                       -14f * stow + 8f * pDrop,
                                       38f * stow + 10f * pChamb - 9f * pDrop);
            gripPos += cr * (new Vector3(-0.015f, 0.006f, -0.04f) * pDrop + new Vector3(0f, 0.004f, 0.02f) * pSeat);
            gripPos += cr * (new Vector3(-0.05f, 0.035f, -0.07f) * stow + new Vector3(0f, 0.012f, 0f) * pNut
                           + new Vector3(0f, 0.008f, -0.01f) * pSeat + new Vector3(0.006f, -0.02f, 0f) * pChamb);
        }

        var lHandPos = _left != null ? _left.Hand.position : Vector3.zero;

        // ---- Right hand: frame from the gun orientation, wrist target from the palm ----
        var hRot = FrameY(orient * HandFwd, orient * HandThumb);
        var gx = hRot * Vector3.right;       // hand bone frame axes in world, this frame
        var gy = hRot * Vector3.up;
        var gz = hRot * Vector3.forward;
        var palmPos = gripPos + orient * PalmOffset;
        var wantWrist = palmPos - gy * (PalmFromWrist * arm) + gz * (PalmDepth * arm);
        var shoulder = _right.Upper.position;
        // Arm: two-bone solve shoulder → wrist target, the elbow steered by ElbowDir.
        float l1 = Vector3.Distance(shoulder, _right.Lower.position);
        float l2 = Vector3.Distance(_right.Lower.position, _right.Hand.position);
        var toTgt = wantWrist - shoulder;
        // Reach is clamped just inside |l1 - l2| and l1 + l2 so the law-of-cosines term below
        // stays in range; a target out of reach or too close gives a straight or fully folded arm
        // instead of NaN.
        float reach = Mathf.Clamp(toTgt.magnitude,
            Mathf.Abs(l1 - l2) + 0.001f, l1 + l2 - 0.001f);
        var dir = toTgt.normalized;
        var pole = Vector3.ProjectOnPlane(cr * ElbowDir, dir);
        // When the pole direction is parallel to the shoulder-to-wrist line its projection
        // vanishes; camera-down is used instead so Normalize has a nonzero vector.
        if (pole.sqrMagnitude < 1e-8f) pole = Vector3.ProjectOnPlane(-cam.up, dir);
        pole.Normalize();
        float cosE = Mathf.Clamp((l1 * l1 + reach * reach - l2 * l2) / (2f * l1 * reach), -1f, 1f);
        var elbow = shoulder + dir * (l1 * cosE) + pole * (l1 * Mathf.Sqrt(1f - cosE * cosE));
        var wristSolved = shoulder + dir * reach;
        // Spring the elbow home position through the camera so turns tug it along (direction
        // by interpolating the elbow's camera-space anchor), length stays l1.
        var eLocal = cam.InverseTransformPoint(elbow);
        // The first frame takes the solved elbow directly so the spring doesn't start from the
        // origin. The rate dt * 25 is capped at 1 so a long frame snaps rather than overshoots.
        _elbowLocal = _elbowInit ? Vector3.Lerp(_elbowLocal, eLocal, Mathf.Min(1f, dt * 25f)) : eLocal;
        _elbowInit = true;
        // Only the direction comes from the smoothed anchor; rescaling to l1 keeps the upper arm
        // bone its real length.
        elbow = shoulder + (cam.TransformPoint(_elbowLocal) - shoulder).normalized * l1;
        Set(_right.Upper, FrameY(elbow - shoulder, -Vector3.Cross(pole, elbow - shoulder)));
        Set(_right.Lower, FrameY(wristSolved - elbow, gx));
        // Wrist orientation = the target hand frame.
        Set(_right.Hand, hRot);

        // Gun placement follows where the hand bone actually landed after the solve,
        // so the gun stays in the hand even when the arm can't reach the target.
        var wristPosActual = _right.Hand.position;
        // The solve clamps reach, so the hand may stop short of wantWrist; shifting the gun by the
        // hand's actual offset keeps the grip in the palm. The second term adds the shortfall from
        // the clamp, e.g. 0.05 m when the target lies 0.05 m beyond l1 + l2.
        var gOrigin = gripPos + (wristPosActual - wristSolved) + (wristSolved - wantWrist);
        gun.PlaceAt(gOrigin, orient);
        var tPos = gun.transform.position;
        float ms = Plugin.ModelScale.Value;

        // Default finger rest first; the specific finger IK below overwrites its targets.
        foreach (var fr in FingerRest)
            if (_fingers.TryGetValue(fr.Key, out var traw) && traw != null)
                traw.localRotation = Quaternion.Slerp(traw.localRotation, fr.Value, _blend);
        // Trigger finger: aimed onto the trigger point.
        var triggerPoint = tPos + orient * (Plugin.TriggerPoint * ms) + orient * TriggerTouch;
        // Past k = 0.95 the finger goes back onto the trigger before the reload ends.
        if (!reloading || k > 0.95f)
            AimChain("finger2.R", triggerPoint);
        else
        {
            // During the reload the trigger finger rests off the trigger.
            AimChain("finger2.R", triggerPoint + orient * new Vector3(-0.002f, 0.028f, 0.045f));
        }
        // Thumb: held beside the frame, tucking lower briefly early in the reload.
        float sweep = reloading ? Bump(k, 0.04f, 0.14f) : 0f;
        AimChain("finger1.R", tPos + orient * Vector3.Lerp(ThumbTip, new Vector3(-0.02f, -0.058f, -0.05f), sweep));
        // Remaining fingers curl around the grip.
        CurlChain("finger3.R", gx, Curl[0, 0], Curl[0, 1]);
        CurlChain("finger4.R", gx, Curl[1, 0], Curl[1, 1]);
        CurlChain("finger5.R", gx, Curl[2, 0], Curl[2, 1]);

        // Left (support) hand: holds its support point when two-handed; on reloads it
        // fetches the new mag, carries it up into the magwell, then racks the slide.
        bool sweeping = false;
        if (_left != null)
        {
            var gripTarget = _right.Hand.position + orient * Plugin.SupportHandV;
            var wT = Plugin.TwoHanded.Value ? gripTarget : lHandPos;
            var wN = wT;
            float gw = Plugin.TwoHanded.Value ? 1f : 0f;
            if (reloading)
            {
                var wellCenter = gun.MagWorldCenter();
                var offWell = orient * new Vector3(-0.012f, -0.085f, -0.05f);
                // Waypoint below the magwell so the mag slides straight up into it.
                var onWell = wellCenter + orient * new Vector3(0f, -0.1f, 0.005f);
                const float tIn = 0.55f;
                // Where the hand fetches the new mag, and where it grabs the slide for the rack.
                var dropPos = cam.position + cr * new Vector3(-0.1f, -0.46f, 0.16f);
                var insertPos = gOrigin + orient * new Vector3(-0.085f, PalmFromWrist, -0.075f);
                // The support hand also racks the slide once the mag is in.
                const bool supportJoins = true;
                var og = dropPos - offWell;
                if (k < 0.28f)
                {
                    // Hand drops away toward the new mag.
                    wN = Vector3.Lerp(wT, dropPos, S01(k, 0.06f, 0.28f));
                }
                else if (k < tIn - 0.07f)
                {
                    // og is the spare mag's position; the hand sits at og + offWell so the mag
                    // stays at a fixed offset from the palm.
                    og = Vector3.Lerp(dropPos - offWell, onWell, S01(k, 0.28f, tIn - 0.07f));
                    wN = og + offWell;
                    sweeping = true;
                }
                else if (k < tIn)
                {
                    og = Vector3.Lerp(onWell, wellCenter, S01(k, tIn - 0.07f, tIn));
                    wN = og + offWell;
                    sweeping = true;
                }
                else if (k < tIn + 0.05f)
                {
                    // Held at the well while the new mag seats.
                    wN = wellCenter + offWell + orient * new Vector3(0f, 0.01f, 0f);
                }
                else if (supportJoins && k < 0.7f)
                {
                    // Hand travels from the magwell to the slide.
                    wN = Vector3.Lerp(wellCenter + offWell, insertPos, S01(k, tIn + 0.05f, 0.7f));
                }
                else if (supportJoins && k < 0.86f)
                {
                    // Rack: the hand draws the slide back along the barrel axis.
                    float pull = S01(k, 0.72f, 0.84f);
                    wN = insertPos + orient * new Vector3(0f, 0f, -0.075f * pull);
                    gun.SlideOverride = pull;
                }
                else if (supportJoins && k < 0.88f)
                {
                    // Slide held fully back for a moment before it is released.
                    wN = insertPos + orient * new Vector3(0f, 0.005f, -0.075f);
                    gun.SlideOverride = 1f;
                }
                else
                {
                    // -1 gives slide control back to the gun; this runs in every branch that
                    // doesn't rack and when not reloading, so no override is left behind.
                    gun.SlideOverride = -1f;
                    // Released hand dips behind the gun, then returns to its rest position.
                    var dipPos = supportJoins ? insertPos + orient * new Vector3(0f, 0.03f, -0.09f)
                                              : wellCenter + offWell;
                    wN = Vector3.Lerp(dipPos, wT, S01(k, supportJoins ? 0.88f : tIn + 0.05f, 1f));
                }
                if (sweeping && gun.SpareMag != null)
                {
                    // The hand carries the mag onto the well for the whole sweep.
                    float show = S01(k, 0.3f, tIn - 0.07f);
                    gun.SpareMag.SetPositionAndRotation(og,
                        orient * Quaternion.Euler(25f * (1f - show), 0f, -50f * (1f - show)));
                }
                // With one hand, the support arm still blends in for the reload and fades out at
                // the end, from k 0..0.08 up and 0.92..1 down.
                if (!Plugin.TwoHanded.Value) gw = Mathf.Max(gw, S01(k, 0f, 0.08f) * (1f - S01(k, 0.92f, 1f)));
            }
            else gun.SlideOverride = -1f;
            // With weight zero the left arm keeps its animated pose untouched.
            if (gw > 0f)
            {
                // The pole point lies below and left of the shoulder in camera space, so the left
                // elbow hangs down and out.
                SolveSimple(_left, wN, _left.Upper.position - cam.up * 0.3f - cam.right * 0.2f, _blend * gw);
                // Fingers wrap around the front of the magwell during the sweep — over
                // the slide once the hand moves on to the rack.
                if (reloading)
                {
                    float fi = S01(k, 0.24f, 0.3f) * (1f - S01(k, 0.57f, 0.63f));
                    float fo = S01(k, 0.6f, 0.68f) * (1f - S01(k, 0.88f, 0.94f));
                    var lrot = _left.Hand.rotation;
                    if (fi > 0f) lrot = Quaternion.Slerp(lrot,
                        FrameYZ(orient * new Vector3(0.35f, 0f, 1f), -(orient * Vector3.up)), fi);
                    if (fo > 0f) lrot = Quaternion.Slerp(lrot,
                        FrameYZ(orient * new Vector3(1f, 0f, 0.1f), orient * Vector3.up), fo);
                    _left.Hand.rotation = Quaternion.Slerp(_left.Hand.rotation, lrot, _blend * gw);
                }
            }
        }
        // Spare mag follows the support hand; shown only while it is being carried in.
        if (gun.SpareMag != null)
        {
            bool show = sweeping && _left != null;
            // Toggled only on change so SetActive isn't called every frame.
            if (gun.SpareMag.gameObject.activeSelf != show) gun.SpareMag.gameObject.SetActive(show);
        }

        // Logs at most three times, at least 3 s apart.
        if (Plugin.PoseDiagnostics.Value && _diag < 3 && Time.time > _nextDiag)
        {
            _diag++; _nextDiag = Time.time + 3f;
            string V(Vector3 v) => cam.InverseTransformPoint(v).ToString("F3");   // camera space
            Plugin.Log.LogInfo($"[M1911 pose] shoulder={V(shoulder)} elbow={V(_right.Lower.position)} wrist={V(_right.Hand.position)} wantWrist={V(wantWrist)} grip={V(gOrigin)} trigger={V(triggerPoint)} indexTip={(_fingers.ContainsKey("finger2.R.001") ? V(_fingers["finger2.R.001"].position) : "?")} scale={arm:F3} reach={toTgt.magnitude:F3}/{(l1 + l2):F3}");
        }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"M1911 aim pose disabled: {e}");
            // Turning the setting off stops the postfix at its first check on later frames.
            Plugin.UseAimPose.Value = false;   // one bad frame turns the feature off, not spams it
        }
    }

    private static void Set(Transform t, Quaternion q)
    {
        t.rotation = Quaternion.Slerp(t.rotation, q, _blend);
    }

    // Bone world frame whose local +y aims along y, with local x turned toward xHint.
    internal static Quaternion FrameY(Vector3 y, Vector3 xHint)
    {
        y.Normalize();
        var x = xHint - y * Vector3.Dot(xHint, y);
        // When the hint is parallel to y, any perpendicular will do; world forward gives one. It
        // still degenerates if y is itself along forward.
        if (x.sqrMagnitude < 1e-8f) x = Vector3.Cross(y, Vector3.forward);
        x.Normalize();
        var z = Vector3.Cross(x, y);
        // z = x × y completes a right-handed frame, so LookRotation(z, y) keeps local +y exactly
        // on y.
        return Quaternion.LookRotation(z, y);
    }

    // Frame whose local +y aims along y, with local z turned toward zWant.
    private static Quaternion FrameYZ(Vector3 y, Vector3 zWant) => FrameY(y, Vector3.Cross(y, zWant));

    private static List<Transform> Chain(string root)
    {
        var list = new List<Transform>();
        if (!_fingers.TryGetValue(root, out var t) || t == null) return list;
        while (t != null)
        {
            list.Add(t);
            // The chain follows the first child only, so every bone down to the tip is included.
            t = t.childCount > 0 ? t.GetChild(0) : null;
        }
        return list;
    }

    private static void AimChain(string root, Vector3 target)
    {
        var list = Chain(root);
        // Each joint aims its child at the target in turn, root first, so later joints start from
        // the updated positions; the tip bone has no child and is never rotated.
        for (int i = 0; i + 1 < list.Count; i++)
        {
            var to = list[i + 1].position - list[i].position;
            var want = target - list[i].position;
            // Skips zero-length vectors, where FromToRotation has no defined axis.
            if (to.sqrMagnitude < 1e-10f || want.sqrMagnitude < 1e-10f) continue;
            list[i].rotation = Quaternion.Slerp(list[i].rotation,
                Quaternion.FromToRotation(to, want) * list[i].rotation, _blend);
        }
    }

    // Partial bend along `axis` only (first two joints, tips keep their current pose).
    private static void CurlChain(string root, Vector3 axis, float a0, float a1)
    {
        var list = Chain(root);
        if (list.Count > 0) list[0].rotation = Quaternion.Slerp(list[0].rotation, Quaternion.AngleAxis(a0, axis) * list[0].rotation, _blend);
        if (list.Count > 1) list[1].rotation = Quaternion.Slerp(list[1].rotation, Quaternion.AngleAxis(a1, axis) * list[1].rotation, _blend);
    }

    private static float Bump(float k, float a, float b)
    {
        // Zero outside the open interval (a, b). Inside, it rises over the first third and decays
        // quadratically; the 1.6 factor lifts the peak to about 0.71.
        if (k <= a || k >= b) return 0f;
        float u = (k - a) / (b - a);
        return Mathf.Sin(Mathf.Min(1f, u * 3f) * Mathf.PI * 0.5f) * (1f - u) * (1f - u) * 1.6f;
    }
    private static float S01(float k, float a, float b)
        => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((k - a) / (b - a)));

    // Two-bone solve toward target, the pole point steers the elbow.
    private static void SolveSimple(Arm arm, Vector3 target, Vector3 pole, float weight)
    {
        var a = arm.Upper.position;
        var b = arm.Lower.position;
        var c = arm.Hand.position;
        float l1 = Vector3.Distance(a, b), l2 = Vector3.Distance(b, c);
        // A degenerate arm would divide by zero in the cosine term.
        if (l1 < 1e-4f || l2 < 1e-4f) return;
        var toTgt = target - a;
        float ct = Mathf.Clamp(toTgt.magnitude, Mathf.Abs(l1 - l2) + 0.001f, l1 + l2 - 0.001f);
        var dir = toTgt.normalized;
        var poleV = Vector3.ProjectOnPlane(pole - a, dir);
        if (poleV.sqrMagnitude < 1e-6f) poleV = Vector3.ProjectOnPlane(Vector3.down, dir);
        poleV.Normalize();
        float cosE = Mathf.Clamp((l1 * l1 + ct * ct - l2 * l2) / (2f * l1 * ct), -1f, 1f);
        var elbow = a + dir * (l1 * cosE) + poleV * (l1 * Mathf.Sqrt(1f - cosE * cosE));
        var q1 = Quaternion.FromToRotation(b - a, elbow - a) * arm.Upper.rotation;
        arm.Upper.rotation = Quaternion.Slerp(arm.Upper.rotation, q1, weight);
        // Positions are read again because rotating the upper arm moved the elbow and hand.
        b = arm.Lower.position;
        c = arm.Hand.position;
        var q2 = Quaternion.FromToRotation(c - b, a + dir * ct - b) * arm.Lower.rotation;
        arm.Lower.rotation = Quaternion.Slerp(arm.Lower.rotation, q2, weight);
    }

    private static void FindArms(PlayerControllerB p)
    {
        _left = null; _right = null; _fingers.Clear();
        var root = p.playerModelArmsMetarig;
        if (root == null) return;
        var map = new Dictionary<string, Transform>();
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (!map.ContainsKey(t.name)) map[t.name] = t;
        if (map.TryGetValue("arm.R_upper", out var ru) && map.TryGetValue("arm.R_lower", out var rl) && map.TryGetValue("hand.R", out var rh))
            _right = new Arm { Upper = ru, Lower = rl, Hand = rh };
        if (map.TryGetValue("arm.L_upper", out var lu) && map.TryGetValue("arm.L_lower", out var ll) && map.TryGetValue("hand.L", out var lh))
            _left = new Arm { Upper = lu, Lower = ll, Hand = lh };
        foreach (var n in FingerRest.Keys)
            if (map.TryGetValue(n, out var ft)) _fingers[n] = ft;
        // Logged once per session, not once per player change.
        if (!_logged)
        {
            _logged = true;
            Plugin.Log.LogInfo($"M1911 pose: right arm {(_right != null ? "found" : "MISSING")}, left arm {(_left != null ? "found" : "missing")}, {_fingers.Count}/10 finger bones.");
        }
    }

    private sealed class Arm
    {
        public Transform Upper = null!, Lower = null!, Hand = null!;
    }
}

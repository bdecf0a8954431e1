using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace M1911Mod
{
    // Decorative falling magazine
    internal class FallingMag : MonoBehaviour
    {
        /// <summary>
        /// Starts at the initial throw velocity and picks up gravity every frame, so the mag falls
        /// in an arc.
        /// </summary>
        public Vector3 Velocity;
        public Vector3 Spin;
        float _t;
        void Update()
        {
            _t += Time.deltaTime;
            Velocity += Physics.gravity * Time.deltaTime;
            Vector3 step = Velocity * Time.deltaTime;
            // bounce off the floor so the mag sits on top of it
            if (Physics.Raycast(transform.position, step.normalized,
                step.magnitude + 0.02f,
                StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1,
                QueryTriggerInteraction.Ignore))
            {
                // On a hit, the vertical part flips and everything is cut to a quarter, so each
                // bounce is smaller and the mag settles instead of hopping forever.
                Velocity = Vector3.Reflect(Velocity, Vector3.up) * 0.25f;
                Spin *= 0.3f;
                // The step that would have gone into the floor is dropped for this frame, which
                // keeps the mag on top of the surface.
                step = Vector3.zero;
            }
            transform.position += step;
            transform.Rotate(Spin * Time.deltaTime, Space.Self);
            // A fixed lifetime of 2.5 s means a mag that never lands still gets removed.
            if (_t > 2.5f) Destroy(gameObject);
        }
    }

    // A spare magazine. Scan it to read its rounds; use it in hand and
    // its rounds go into the ammo reserve
    public class M1911Mag : GunAmmo
    {
        ScanNodeProperties _scan;
        bool _used;
        bool _fromSave;

        // rounds left in this mag
        public int rounds = -1;

        /// <summary>
        /// Starts at -2, a value rounds never takes, so the first Update always writes the scan
        /// text; setting it back to -2 forces a refresh.
        /// </summary>
        int _shown = -2;

        /// <summary>
        /// Never below 1, so a config value of 0 or less can't give a zero-sized magazine or a
        /// modulo by zero in RollLootRounds.
        /// </summary>
        static int Size => Mathf.Max(1, Plugin.MagSize.Value);

        // rounds that might be in a grabbable, whether or not it carries mag data
        internal static int RoundsIn(GrabbableObject g)
        {
            // Returns -1 for anything that is neither this mag nor ammo of the configured type, so
            // callers can tell "not a magazine" apart from an empty one.
            if (g is M1911Mag m)
            {
                // A mag whose Start hasn't run yet still reads -1, and it counts as full here.
                if (m.rounds < 0) m.rounds = Size;
                return m.rounds;
            }
            if (g is GunAmmo a && a.ammoType == Plugin.AmmoTypeId.Value) return Size;
            return -1;
        }

        public override void Start()
        {
            base.Start();
            if (rounds < 0) rounds = Size;
            _scan = GetComponentInChildren<ScanNodeProperties>(true);
        }

        public override void Update()
        {
            base.Update();
            // refresh the hover text whenever the round count changes
            if (rounds != _shown)
            {
                _shown = rounds;
                if (_scan != null) _scan.subText = rounds + " / " + Size + " rounds";
                if (isHeld && playerHeldBy != null
                    && GameNetworkManager.Instance != null
                    && playerHeldBy == GameNetworkManager.Instance.localPlayerController
                    && !isPocketed)
                    SetControlTipsForItem();
            }
        }

        public override void SetControlTipsForItem()
        {
            if (HUDManager.Instance == null) return;
            HUDManager.Instance.ChangeControlTipMultiple(
                new string[] { "Add " + Mathf.Max(0, rounds) + " rounds to reserve : [E]" },
                true, itemProperties);
        }

        // the hover prompt: use it to empty what's left in the mag into the reserve
        public override void ItemInteractLeftRight(bool right)
        {
            base.ItemInteractLeftRight(right);
            // _used keeps a second press from paying out twice before the slot is cleared.
            if (!right || _used || playerHeldBy == null) return;
            _used = true;

            // The reload sound plays on every client, before the owner check, so everyone hears
            // it.
            ShotgunItem sg = Plugin.VanillaShotgun;
            AudioSource a = playerHeldBy.itemAudio;
            if (sg != null && a != null && sg.gunReloadFinishSFX != null)
                a.PlayOneShot(sg.gunReloadFinishSFX, 0.8f);

            // only the owner changes the reserve and the slots
            if (!IsOwner) return;

            // A mag that never ran Start counts as full.
            int left = rounds < 0 ? Size : rounds;
            AmmoReserve.Change(playerHeldBy, left, "magazine");

            // Cleared before the item is removed, because DiscardItem and PocketItem won't run for
            // it to do so.
            playerHeldBy.equippedUsableItemQE = false;
            SafeSlots.Remove(playerHeldBy, playerHeldBy.currentItemSlot);
        }

        // while it is in hand, the Q/E keys go to the magazine
        public override void EquipItem()
        {
            base.EquipItem();
            // Without this flag the Q/E presses don't reach ItemInteractLeftRight.
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = true;
            SetControlTipsForItem();
        }

        public override void PocketItem()
        {
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
            base.PocketItem();
        }

        public override void DiscardItem()
        {
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
            base.DiscardItem();
        }

        // a bit of the magazine is already used when one turns up as loot
        internal void RollLootRounds()
        {
            // A count restored from a save is kept; only fresh loot gets rolled.
            if (_fromSave) return;
            // The mix depends only on NetworkObjectId, so every client that rolls the same object
            // lands on the same count without any sync.
            ulong s = NetworkObjectId * 0x9E3779B97F4A7C15UL + 7146057691288625177UL;
            s ^= s >> 29;
            s *= 0xBF58476D1CE4E5B9UL;
            s ^= s >> 32;
            // Always ends up in 1..Size, so loot is never empty; with Size 7 it is one of 1 to 7.
            rounds = 1 + (int)(s % (ulong)Size);
            _shown = -2;
        }

        public override int GetItemDataToSave()
        {
            // Always saved within 0..Size, and a mag that never ran Start is saved as full.
            return Mathf.Clamp(rounds < 0 ? Size : rounds, 0, Size);
        }

        public override void LoadItemSaveData(int saveData)
        {
            base.LoadItemSaveData(saveData);
            // Clamped to the current Size, so a save made with a larger mag size loads as a full
            // mag of the new size.
            rounds = Mathf.Clamp(saveData, 0, Size);
            _fromSave = true;
            _shown = -2;
        }
    }
}

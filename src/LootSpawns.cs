using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace M1911Mod
{
    /// <summary>
    /// Gun and magazine scrap: magazines get their own tunable rarity in the level's
    /// scrap table, while the M1911 itself stays out of the loot unless enabled, and
    /// M1911s that other mods spawn as loot are removed.
    /// </summary>
    internal static class LootSpawns
    {
        internal static ConfigEntry<int> MagRarity;
        internal static ConfigEntry<bool> GunAsLoot;
        static float _lootUntil;

        internal static void Bind(ConfigFile cfg)
        {
            MagRarity = cfg.Bind("Loot", "Magazine Loot Rarity", 20,
                "How often M1911 Mags spawn inside the facility (same scale as other scrap, vanilla items are roughly 5-100). 0 = never. Loot mags hold a random 1-8 rounds.");
            GunAsLoot = cfg.Bind("Loot", "Gun Spawns As Loot", false,
                "Let the M1911 itself spawn inside the facility. Off = only buyable from the terminal.");
        }

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel"),
                prefix: new HarmonyMethod(typeof(LootSpawns), nameof(SpawnPrefix)));
            h.Patch(AccessTools.Method(typeof(GrabbableObject), "SetScrapValue"),
                postfix: new HarmonyMethod(typeof(LootSpawns), nameof(ScrapValuePostfix)));
        }

        static void SpawnPrefix(RoundManager __instance)
        {
            // Marks a 20 s window after the scrap spawn in which M1911s that get a scrap value
            // count as loot.
            _lootUntil = Time.time + 20;
            try
            {
                var level = __instance.currentLevel;
                if (level == null || level.spawnableScrap == null) return;
                var list = level.spawnableScrap;
                // Also removes entries that reuse the gun's prefab component under a different
                // item.
                if (!GunAsLoot.Value) list.RemoveAll(s => s != null && (s.spawnableItem == Plugin.GunItem || (s.spawnableItem != null && s.spawnableItem.spawnPrefab != null && s.spawnableItem.spawnPrefab.GetComponent<M1911Item>() != null)));
                var magEntry = list.Find(s => s != null && s.spawnableItem == Plugin.MagItem);
                // Negative config values are treated as 0.
                int rarity = Mathf.Max(0, MagRarity.Value);
                // At rarity 0 no entry is added, and an existing entry is set to 0.
                if (magEntry == null && rarity > 0)
                    list.Add(new SpawnableItemWithRarity(Plugin.MagItem, rarity));
                else if (magEntry != null)
                    magEntry.rarity = rarity;
            }
            catch (Exception e) { Plugin.Log.LogWarning("M1911 loot setup failed: " + e.Message); }
        }

        static void ScrapValuePostfix(GrabbableObject __instance)
        {
            try
            {
                // Loot magazines get their random round count whenever a scrap value is set.
                if (__instance is M1911Mag mag) { mag.RollLootRounds(); return; }
                // Only the server removes guns, and never inside the ship, in the elevator or in
                // the ship phase.
                if (__instance is M1911Item gun && !GunAsLoot.Value && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && !gun.isInShipRoom && !gun.isInElevator && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase)
                {
                    bool fallen = gun.transform.position.y < -80f;   // another mod's lategame spawn falling out the floor
                    // A gun within 15 units of any item dropship always stays.
                    if (NearDropship(gun.transform.position))
                        Plugin.Log.LogInfo("M1911 from the drop pod kept (it was given a scrap value by another mod).");
                    else if (Time.time < _lootUntil || fallen)
                        gun.StartCoroutine(RemoveLater(gun));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("M1911 loot value failed: " + e.Message); }
        }

        static bool NearDropship(Vector3 at)
        {
            // Searches every dropship in the scene each time it is called.
            foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDropship>())
                if (d != null && Vector3.Distance(d.transform.position, at) < 15) return true;
            return false;
        }

        /// <summary>
        /// Half a second later, an M1911 that is still loose outside the ship, has never
        /// been held and isn't by the drop pod was another mod's loot spawn: despawn it.
        /// </summary>
        static IEnumerator RemoveLater(M1911Item gun)
        {
            yield return new WaitForSeconds(0.5f);
            if (gun == null || gun.isHeld || gun.playerHeldBy != null || gun.isInShipRoom || gun.isInElevator) yield break;
            if (gun.hasBeenHeld || NearDropship(gun.transform.position)) yield break;   // someone held it already, or it came with the drop pod
            var no = gun.GetComponent<NetworkObject>();
            // Only a spawned network object can be despawned.
            if (no != null && no.IsSpawned)
            {
                no.Despawn();
                Plugin.Log.LogInfo("Removed an M1911 that another mod spawned as loot at " + gun.transform.position + ".");
            }
        }
    }
}

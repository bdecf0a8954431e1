/*
 * Keeps a host-authoritative count of spare rounds for each player and mirrors it to every client.
 * Local changes go through Change. The host applies them and flags the table dirty. A client
 * applies them at once and sends an op message, which the host's OnOp replays on the sender's
 * seat. A hidden Runner object calls Tick every frame; on the host, Tick loads the saved table
 * once, runs SyncSlotsToSteam each second and broadcasts the whole Rounds table whenever _dirty is
 * set, and clients replace their copy in OnTable. Harmony postfixes write the Steam-keyed table
 * into the save and wipe it when the crew is fired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace M1911Mod
{
    // Per-player spare pistol ammo, kept by the host and carried between runs.
    //
    // In the save file, under one key, the table is stored by Steam id:
    //
    //     WelreRix_Reserve =  <Steam id> ':' <rounds> ';'  ...
    //
    // While a player is in a seat, their rounds live in Rounds under that seat;
    // SyncSlotsToSteam moves them between the seat and the Steam id as players
    // come and go.
    internal static class AmmoReserve
    {
        /// <summary>
        /// One save key holds the whole table as a single string; the same text also names the
        /// Runner's GameObject.
        /// </summary>
        const string SaveKey = "WelreRix_Reserve";

        const string Msg   = "SKG_Reserve";    // server -> all : the whole table
        const string OpMsg = "SKG_ReserveOp";  // client -> server : a change to the sender's rounds

        /// <summary>
        /// The messaging manager the handlers were last registered on; Tick compares it by
        /// reference so a new manager gets its handlers, and resets it to null whenever networking
        /// stops.
        /// </summary>
        static CustomMessagingManager _registered;
        /// <summary>
        /// Set by Load before it reads anything, so a failed or empty load is not retried until
        /// Clear resets it.
        /// </summary>
        static bool _loaded;
        static bool _dirty;
        /// <summary>
        /// Unscaled time of the host's next once-a-second seat sync.
        /// </summary>
        static float _nextCheck;

        /// <summary>
        /// Rounds currently held, keyed as Get and SyncSlotsToSteam index it; this is the only
        /// table that is broadcast, and on clients each broadcast replaces it wholesale.
        /// </summary>
        static readonly Dictionary<ulong, int> Rounds = new Dictionary<ulong, int>();
        /// <summary>
        /// Rounds per Steam id, the form that is saved; Load fills it and SyncSlotsToSteam
        /// refreshes it from the seats.
        /// </summary>
        static readonly Dictionary<ulong, int> BySteam = new Dictionary<ulong, int>();
        /// <summary>
        /// Seat index mapped to the Steam id last seen there, with 0 for an empty seat; this is how
        /// SyncSlotsToSteam notices arrivals and departures.
        /// </summary>
        static readonly Dictionary<ulong, ulong> SlotSteam = new Dictionary<ulong, ulong>();
        /// <summary>
        /// Connected-client count at the last check; -1 makes the first check mark the table dirty.
        /// </summary>
        static int _lastClients = -1;

        internal static int Get(PlayerControllerB p)
        {
            int n;
            // A null player and an unknown id both read as 0 rounds.
            return p != null && Rounds.TryGetValue(p.playerClientId, out n) ? n : 0;
        }
        internal static void Add(PlayerControllerB p, int n)
        {
            // Amounts of zero or less are ignored, so Add never lowers a count.
            if (p == null || n <= 0) return;
            Rounds[p.playerClientId] = Get(p) + n;
        }
        internal static int Take(PlayerControllerB p, int want)
        {
            if (p == null || want <= 0) return 0;
            // Clamps to what is held: with 5 rounds, Take(p, 8) removes 5 and returns 5, leaving
            // 0, so counts never go negative.
            int have = Get(p), n = Mathf.Min(have, want);
            Rounds[p.playerClientId] = have - n;
            return n;
        }
        // Forces a broadcast of the table on the next tick.
        internal static void MarkDirty() { _dirty = true; }

        // Applies the change locally; the host then broadcasts, a client reports it to the host.
        internal static void Change(PlayerControllerB p, int delta, string why)
        {
            if (p == null || delta == 0) return;
            if (delta > 0) Add(p, delta); else Take(p, -delta);
            // The timestamp lets OnTable tell the host echoing this change apart from a real
            // correction.
            _lastLocalChange = Time.unscaledTime;
            // On the host the local table is authoritative, so setting _dirty is enough for Tick
            // to send it out.
            if (IsHost) { Log(p, delta, why); _dirty = true; return; }
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            byte[] txt = Encoding.UTF8.GetBytes(why ?? string.Empty);
            // The size of 12 covers the two 4-byte ints with room to spare; the reason follows as
            // raw UTF-8 bytes.
            using (var w = new FastBufferWriter(12 + txt.Length, Allocator.Temp))
            {
                // The layout must match OnOp: delta, then the reason's byte length, then the
                // reason bytes. BitConverter uses the machine's byte order on both ends.
                w.WriteBytesSafe(BitConverter.GetBytes(delta));
                w.WriteBytesSafe(BitConverter.GetBytes(txt.Length));
                if (txt.Length > 0) w.WriteBytesSafe(txt);
                // Sent to the server only; the client has already applied the change, so its count
                // moves before the host confirms it.
                nm.CustomMessagingManager.SendNamedMessage(OpMsg, NetworkManager.ServerClientId, w);
            }
        }

        // A reload takes what's there, up to what was asked for.
        internal static int Request(PlayerControllerB p, int want)
        {
            // A negative request counts as 0; with 3 rounds held and 7 wanted, n is 3, and Change
            // then removes those 3.
            int n = Mathf.Min(Get(p), Mathf.Max(0, want));
            if (n > 0) Change(p, -n, "reload");
            return n;
        }
        static void Log(PlayerControllerB p, int delta, string why)
        {
            Plugin.Log.LogInfo("[Reserve] " + (p.playerUsername ?? ("player " + p.playerClientId))
                             + (delta > 0 ? " +" : " ") + delta + " (" + why + ") -> " + Get(p));
        }

        // A client's change, applied by the host to that client's seat.
        static void OnOp(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the host applies ops.
                if (!IsHost) return;
                byte[] b4 = new byte[4];
                r.ReadBytesSafe(ref b4, 4); int d = BitConverter.ToInt32(b4, 0);
                r.ReadBytesSafe(ref b4, 4); int n = BitConverter.ToInt32(b4, 0);
                string why = string.Empty;
                // The reason is read only when its length is between 1 and 255 bytes; otherwise it
                // stays empty and the rest of the message is left unread.
                if (n > 0 && n < 256) { var t = new byte[n]; r.ReadBytesSafe(ref t, n); why = Encoding.UTF8.GetString(t); }
                StartOfRound round = StartOfRound.Instance;
                int seat;
                // The sender's network id is mapped to a seat through ClientPlayerList, so a
                // client can only change the player in its own seat; an unknown sender or an
                // out-of-range seat drops the op.
                if (round == null || round.ClientPlayerList == null || !round.ClientPlayerList.TryGetValue(sender, out seat)
                    || seat < 0 || seat >= round.allPlayerScripts.Length)
                    return;
                PlayerControllerB p = round.allPlayerScripts[seat];
                // A single addition is capped at 1000 rounds.
                if (d > 0) Add(p, Mathf.Min(d, 1000));
                else
                {
                    int have = Get(p);
                    // A spend larger than the host's count is logged, then clamped to zero by Take
                    // rather than rejected.
                    if (have < -d)
                        Plugin.Log.LogWarning("[Reserve] " + p.playerUsername + " used " + (-d)
                            + " but the host only had " + have + " for them.");
                    Take(p, -d);
                }
                Log(p, d, why);
                // The next Tick broadcasts the host's values, and these overwrite the client's own
                // count.
                _dirty = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Ammo reserve change failed: " + e.Message); }
        }

        /// <summary>
        /// Starts well in the past, so before any local change a differing broadcast is reported as
        /// a host correction.
        /// </summary>
        static float _lastLocalChange = -99f;
        /// <summary>
        /// Resetting _loaded and _lastClients makes the next host Tick reload the save and
        /// broadcast again.
        /// </summary>
        internal static void Clear() { Rounds.Clear(); BySteam.Clear(); SlotSteam.Clear(); _loaded = false; _lastClients = -1; }

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(GameNetworkManager), "SaveItemsInShip"),
                postfix: new HarmonyMethod(typeof(AmmoReserve), nameof(SavePostfix)));
            h.Patch(AccessTools.Method(typeof(StartOfRound), "ResetShip"),
                postfix: new HarmonyMethod(typeof(AmmoReserve), nameof(ResetPostfix)));
            // A hidden object kept across scene loads hosts the Runner, so Tick runs every frame
            // whatever scene is loaded.
            var who = new GameObject(SaveKey);
            UnityEngine.Object.DontDestroyOnLoad(who);
            who.hideFlags = HideFlags.HideAndDontSave;
            who.AddComponent<Runner>();
        }
        static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// Runs after the game saves its ship items; seats are synced first so seated players have
        /// their latest counts written under their Steam ids.
        /// </summary>
        static void SavePostfix(GameNetworkManager __instance)
        {
            try
            {
                if (!IsHost) return;
                SyncSlotsToSteam();
                var sb = new StringBuilder();
                // Each entry is written as id, colon, rounds, semicolon; id 5 with 12 rounds gives
                // "5:12;".
                foreach (var kv in BySteam) sb.Append(kv.Key).Append(':').Append(kv.Value).Append(';');
                ES3.Save(SaveKey, sb.ToString(), __instance.currentSaveFileName);
                Plugin.Log.LogInfo("[Reserve] Saved: " + sb.ToString());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not save the ammo reserve: " + e.Message); }
        }

        // A fired crew starts over with nothing.
        static void ResetPostfix()
        {
            Plugin.Log.LogInfo("[Reserve] Crew fired: everyone's reserve is reset.");
            // All three tables are emptied, so neither seated nor absent players keep any rounds;
            // _loaded stays set, so the old save is not read back in.
            Rounds.Clear(); BySteam.Clear(); SlotSteam.Clear();
            _dirty = true;
        }

        // The host's table from its save. No file yet is fine.
        static void Load()
        {
            // Set first so a missing file or a parse error does not trigger a reload every frame.
            _loaded = true;
            BySteam.Clear();
            try
            {
                string path = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
                // With no save name or no key, BySteam stays empty, which covers a fresh save.
                if (string.IsNullOrEmpty(path) || !ES3.KeyExists(SaveKey, path)) return;

                string raw = ES3.Load<string>(SaveKey, path, string.Empty);
                // The trailing ';' leaves an empty last record, which the length check drops; bad
                // ids, bad counts and counts of zero or less are skipped too.
                foreach (var rec in raw.Split(';'))
                {
                    var kv = rec.Split(':');
                    if (kv.Length != 2) continue;
                    ulong id; int n;
                    if (ulong.TryParse(kv[0], out id) && int.TryParse(kv[1], out n) && n > 0)
                        BySteam[id] = n;
                }
                Plugin.Log.LogInfo("Loaded the M1911 ammo reserve for " + BySteam.Count + " player(s): " + raw);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not load the ammo reserve: " + e.Message); }
        }

        /// <summary>
        /// Matches each seat with the Steam id sitting in it. A seat counts as occupied when its
        /// player is controlled or dead and has a nonzero Steam id. If the occupant is unchanged,
        /// the seat's rounds are copied into BySteam. If the occupant changed, the leaver's rounds
        /// are stored under their Steam id, the seat takes the newcomer's stored rounds (or 0), and
        /// the table is marked dirty.
        /// </summary>
        static void SyncSlotsToSteam()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;

            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = round.allPlayerScripts[i];
                ulong idx = (ulong)i;
                bool inGame = p != null && (p.isPlayerControlled || p.isPlayerDead) && p.playerSteamId != 0;
                ulong id = inGame ? p.playerSteamId : 0;
                SlotSteam.TryGetValue(idx, out var old);
                // Updating BySteam on every pass means a save or a later departure always sees the
                // seat's latest count.
                if (old == id) { if (id != 0) BySteam[id] = RoundsAt(idx); continue; }

                if (old != 0) { BySteam[old] = RoundsAt(idx);
                    Plugin.Log.LogInfo("[Reserve] Seat " + idx + " left (" + old + "), kept " + RoundsAt(idx)); }
                SlotSteam[idx] = id;
                // Example: a player with 20 rounds stored under their Steam id sits down in seat
                // 2, so Rounds[2] becomes 20; a seat that empties is set to 0.
                Rounds[idx] = id != 0 && BySteam.TryGetValue(id, out int n) ? n : 0;
                if (id != 0) Plugin.Log.LogInfo("[Reserve] " + (p.playerUsername ?? "?") + " (" + id + ") in seat " + idx + ": " + Rounds[idx]);
                _dirty = true;
            }
        }
        static int RoundsAt(ulong idx) { int n; return Rounds.TryGetValue(idx, out n) ? n : 0; }

        // Registers the message handlers once per messaging manager; on the host, loads the
        // table, keeps seats in step once a second and broadcasts whenever something changed.
        static void Tick()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Losing the network clears _registered, so the handlers are registered again when a
            // new session starts.
            if (nm == null || nm.CustomMessagingManager == null || !nm.IsListening) { _registered = null; return; }
            if (_registered != nm.CustomMessagingManager)
            {
                _registered = nm.CustomMessagingManager;
                _registered.RegisterNamedMessageHandler(Msg, OnTable);
                _registered.RegisterNamedMessageHandler(OpMsg, OnOp);
            }
            // Clients stop here; they only receive tables and send ops.
            if (!nm.IsServer || StartOfRound.Instance == null) return;

            if (!_loaded) Load();
            if (Time.unscaledTime >= _nextCheck)
            {
                _nextCheck = Time.unscaledTime + 1f;
                SyncSlotsToSteam();
                // A change in the number of connected clients forces a broadcast, so a newcomer
                // receives the table.
                int live = nm.ConnectedClientsIds.Count;
                if (live != _lastClients) { _lastClients = live; _dirty = true; }
            }
            // The flag is cleared before sending, so anything that sets it during Broadcast is
            // picked up on the next tick.
            if (_dirty) { _dirty = false; Broadcast(nm); }
        }
        static void Broadcast(NetworkManager nm)
        {
            // The body is an entry count followed by pairs of an 8-byte key and a 4-byte value,
            // the format OnTable reads.
            var mem = new System.IO.MemoryStream();
            var bw = new System.IO.BinaryWriter(mem);
            bw.Write(Rounds.Count);
            foreach (var kv in Rounds) { bw.Write(kv.Key); bw.Write(kv.Value); }
            byte[] body = mem.ToArray();

            foreach (ulong id in nm.ConnectedClientsIds)
            {
                // The host skips itself, since its own table is the source.
                if (id == nm.LocalClientId) continue;
                using (var w = new FastBufferWriter(body.Length + 8, Allocator.Temp))
                {
                    // The length prefix lets OnTable check the size and read the body in one
                    // piece.
                    w.WriteBytesSafe(BitConverter.GetBytes(body.Length));
                    w.WriteBytesSafe(body);
                    nm.CustomMessagingManager.SendNamedMessage(Msg, id, w);
                }
            }
        }
        static void OnTable(ulong sender, FastBufferReader r)
        {
            try
            {
                // Tables are accepted only from the server.
                if (sender != NetworkManager.ServerClientId) return;
                byte[] b4 = new byte[4];
                r.ReadBytesSafe(ref b4, 4);
                int len = BitConverter.ToInt32(b4, 0);
                // The body must at least hold the count; anything over 64 KiB is rejected.
                if (len < 4 || len > 65536) return;
                byte[] body = new byte[len];
                r.ReadBytesSafe(ref body, len);

                var br = new System.IO.BinaryReader(new System.IO.MemoryStream(body));
                int n = br.ReadInt32();

                PlayerControllerB oursNow = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                // The local player's count before the replacement, compared afterwards to spot a
                // change made by the host.
                int before = Get(oursNow);
                Rounds.Clear();
                // The local table is replaced, not merged, and at most 64 entries are read.
                for (int i = 0; i < n && i < 64; i++) Rounds[br.ReadUInt64()] = br.ReadInt32();

                // A difference within three seconds of a local Change is taken as the host
                // catching up and is not logged.
                if (oursNow != null && Get(oursNow) != before && Time.unscaledTime - _lastLocalChange > 3f)
                    Plugin.Log.LogWarning("[Reserve] Host corrected my reserve: " + before + " -> " + Get(oursNow));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Ammo reserve message failed: " + e.Message); }
        }
        /// <summary>
        /// Update drives Tick and catches and logs its exceptions.
        /// </summary>
        class Runner : MonoBehaviour
        {
            void Update()
            {
                try { AmmoReserve.Tick(); }
                catch (Exception e) { Plugin.Log.LogWarning("Ammo reserve: " + e.Message); }
            }
        }
    }
}

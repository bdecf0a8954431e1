/*
 * Host-side combat tallying and feedback, driven by Harmony hooks on enemy hits, enemy kills, game
 * start and end-of-day stats. On the host, each player hit adds damage and a hit to that player's
 * row in Rows and records the player as the creature's last hitter. A kill credits that player if
 * their last hit was within 10 seconds, then sends a kill marker and a kill-feed line. Each call
 * to Tick registers the named-message handlers once per messaging manager and, on the host,
 * broadcasts changed rows at most once per second into every peer's Shown. Every payload is framed
 * by SendTo with a 4-byte length and unpacked by Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace M1911Mod
{
    /// <summary>
    /// Optional combat feedback, all independent of the guns themselves: a hit
    /// marker when your attack lands, a kill feed, and a scoreboard of the damage
    /// each player deals during the day.
    /// </summary>
    internal static class CombatStats
    {
        // --- Config -------------------------------------------------------
        internal static ConfigEntry<bool> MarkersOn, NumbersOn, MarkerSound, ScoreOn, KillFeedOn;
        /// <summary>
        /// Patch reads this entry's Value for its log line, so Bind has to run before Patch.
        /// </summary>
        internal static ConfigEntry<string> ScoreKey;
        /// <summary>
        /// In EndOfDayPostfix a ScoreEndSeconds of zero or less keeps the scoreboard off the
        /// results screen.
        /// </summary>
        internal static ConfigEntry<float> MarkerSize, ScoreEndSeconds, KillFeedSeconds, MarkerVolume;

        // --- Networking ---------------------------------------------------
        private const string MsgHit = "SKG_Hit";           // host -> shooter: marker data
        private const string MsgScore = "SKG_Score";       // host -> everyone: scoreboard rows
        private const string MsgKill = "SKG_Kill";         // host -> all: killer name
        private const string MsgCrit = "SKG_Crit";         // client -> host: I did the crit
        /// <summary>
        /// These flags let GetMethod find only private static members. A null result leaves that
        /// hook without its prefix or postfix.
        /// </summary>
        private const BindingFlags F = BindingFlags.Static | BindingFlags.NonPublic;
        /// <summary>
        /// Set by Patch. ReportCrit does nothing while this is false.
        /// </summary>
        internal static bool Active;
        /// <summary>
        /// Rows is the host's live tally keyed by playerClientId. Shown is what the display reads:
        /// the host copies it from Rows at broadcast, and clients replace it from each score
        /// message.
        /// </summary>
        private static readonly Dictionary<int, Row> Rows = new Dictionary<int, Row>();
        internal static readonly Dictionary<int, Row> Shown = new Dictionary<int, Row>();
        /// <summary>
        /// _dirty is set by every host-side change to Rows. _nextBroadcast is an unscaled-time gate
        /// that Tick checks before sending.
        /// </summary>
        private static bool _dirty;
        private static float _nextBroadcast;
        /// <summary>
        /// The messaging manager the handlers were registered with. A different instance makes Tick
        /// register again.
        /// </summary>
        private static CustomMessagingManager _registered;
        // Who hit each creature last, with the time of that hit, so the kill can
        // credit them.
        private static readonly Dictionary<EnemyAI, KeyValuePair<int, float>> LastHitter
            = new Dictionary<EnemyAI, KeyValuePair<int, float>>();
        // The frame in which the local player landed a crit, so the host's own hit
        // in that frame is shown as one.
        internal static int CritFrame = -1;

        /// <summary>
        /// Per-player counters. They are only added to between DayStartPostfix resets.
        /// </summary>
        internal sealed class Row
        {
            public int Damage;
            public int Kills;
            public int Hits;
            public int Crits;
        }

        /// <summary>Marks a hit landed this frame as a crit.</summary>
        internal static void MarkCrit()
        {
            // HitPostfix compares this with Time.frameCount, so only a hit processed in the same
            // frame counts as a crit.
            CritFrame = Time.frameCount;
        }

        // --- Binding ------------------------------------------------------
        internal static void Bind(ConfigFile cfg)
        {
            // Section and key strings form the config file layout. Changing them makes the game
            // read a new entry with its default value.
            MarkersOn = cfg.Bind("Hit Feedback", "Hit Markers", true,
                "Show an X on your crosshair when YOUR attack hits a creature (guns, flamethrower, shovels...). Yellow = crit, red = kill.");
            NumbersOn = cfg.Bind("Hit Feedback", "Damage Numbers", true,
                "Show the damage of each hit next to the hit marker.");
            MarkerSound = cfg.Bind("Hit Feedback", "Hit Sound", true,
                "Play a short tick on each hit.");
            MarkerVolume = cfg.Bind("Hit Feedback", "Hit Sound Volume", 0.8f, "Volume of the hit tick (0-1).");
            MarkerSize = cfg.Bind("Hit Feedback", "Hit Marker Size", 1f, "Size multiplier for the hit marker.");
            KillFeedOn = cfg.Bind("Kill Feed", "Enabled", true,
                "When anyone kills a creature, a 'Player > CREATURE' line pops up on the right of everyone's screen.");
            KillFeedSeconds = cfg.Bind("Kill Feed", "Seconds On Screen", 4f, "How long each kill line stays up.");
            ScoreOn = cfg.Bind("Scoreboard", "Enabled", true,
                "Track how much damage each player does to creatures during the day.");
            ScoreKey = cfg.Bind("Scoreboard", "Hold Key", "Tab",
                "Hold this key to see the scoreboard (Unity key name, e.g. Tab, F1, K).");
            ScoreEndSeconds = cfg.Bind("Scoreboard", "Show At End Of Day Seconds", 20f,
                "How long the scoreboard stays up on the end-of-day results screen. 0 = don't show it there.");
        }

        // --- Patching & housekeeping -------------------------------------
        internal static void Patch(Harmony h)
        {
            // Set before hooking, so ReportCrit works even if some hooks fail to apply.
            Active = true;
            Type t = typeof(CombatStats);
            // HitEnemy gets both a prefix and a postfix. The prefix records whether the creature
            // was already dead, and the postfix uses that to ignore hits on corpses.
            TryPatch(h, AccessTools.Method(typeof(EnemyAI), "HitEnemy"), t.GetMethod("HitPrefix", F), t.GetMethod("HitPostfix", F));
            TryPatch(h, AccessTools.Method(typeof(EnemyAI), "KillEnemy"), null, t.GetMethod("KillPostfix", F));
            TryPatch(h, AccessTools.Method(typeof(StartOfRound), "StartGame"), null, t.GetMethod("DayStartPostfix", F));
            TryPatch(h, AccessTools.Method(typeof(HUDManager), "FillEndGameStats"), null, t.GetMethod("EndOfDayPostfix", F));
            // The object survives scene loads and is hidden from the hierarchy, so the overlay
            // component it carries lives for the whole session.
            GameObject go = new GameObject("WelreRix_Combat");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<CombatOverlay>();
            CombatHud.Ensure();
            Plugin.Log.LogInfo("Hit markers, kill feed and scoreboard (hold " + ScoreKey.Value + ") active.");
        }

        /// <summary>
        /// Each hook is wrapped separately, so one failing target only logs a warning and leaves
        /// the other hooks in place. A null target is reported as "?".
        /// </summary>
        private static void TryPatch(Harmony h, MethodInfo target, MethodInfo pre, MethodInfo post)
        {
            try
            {
                h.Patch(target,
                    pre != null ? new HarmonyMethod(pre) : null,
                    post != null ? new HarmonyMethod(post) : null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Combat stats: could not hook "
                    + (target != null ? target.DeclaringType.Name + "." + target.Name : "?") + ": " + e.Message);
            }
        }

        // --- Host: tallying and broadcasting ------------------------------
        private static bool IsHost { get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; } }

        /// <summary>
        /// Null before the network manager or local player exists, so callers compare against null
        /// safely.
        /// </summary>
        private static PlayerControllerB Local
        {
            get { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null; }
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the postfix. It is true when the creature was
        /// dead before this hit.
        /// </summary>
        private static void HitPrefix(EnemyAI __instance, out bool __state)
        {
            __state = __instance != null && __instance.isEnemyDead;
        }

        // HitEnemy(force, playerWhoHit, playSyncedClip, hitID): force is the damage dealt.
        private static void HitPostfix(EnemyAI __instance, int force, PlayerControllerB playerWhoHit, bool __state)
        {
            try
            {
                // The crit is consumed before the host check, so every peer clears its own
                // CritFrame. For example, MarkCrit in frame 500 and a hit in frame 500 give crit
                // true, then CritFrame returns to -1.
                bool crit = CritFrame == Time.frameCount;
                if (crit) CritFrame = -1;
                // Clients stop here. Hits on dead creatures, zero or negative damage and hits with
                // no player behind them are not tallied.
                if (!IsHost || __state || force <= 0 || playerWhoHit == null || __instance == null) return;

                // The player id doubles as the index PlayerAt uses into allPlayerScripts.
                int who = (int)playerWhoHit.playerClientId;
                // Overwrites any earlier entry, so the most recent hitter gets the kill.
                LastHitter[__instance] = new KeyValuePair<int, float>(who, Time.time);

                if (ScoreOn.Value)
                {
                    Row r = RowFor(Rows, who);
                    r.Damage += force;
                    r.Hits++;
                    _dirty = true;
                }

                // The marker goes out even when the scoreboard is off.
                SendMarker(playerWhoHit, force, crit, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Hit tally failed: " + e.Message);
            }
        }

        private static void KillPostfix(EnemyAI __instance)
        {
            try
            {
                if (!IsHost || __instance == null) return;
                KeyValuePair<int, float> hit;
                // A kill counts only within 10 seconds of the last hit: a hit at time 100 followed
                // by a kill at 109 is credited, but a kill at 111 is not.
                if (!LastHitter.TryGetValue(__instance, out hit) || Time.time - hit.Value > 10f) return;
                // Removing the entry means a second KillEnemy call for the same creature credits
                // nothing.
                LastHitter.Remove(__instance);

                if (ScoreOn.Value)
                {
                    RowFor(Rows, hit.Key).Kills++;
                    _dirty = true;
                }

                // PlayerAt maps the stored id back to a player. If it returns null, the kill is
                // still counted but no marker or feed line is sent.
                PlayerControllerB p = PlayerAt(hit.Key);
                if (p != null)
                {
                    // A kill marker carries zero damage and only the kill flag.
                    SendMarker(p, 0, false, true);
                    SendKill(p, EnemyName(__instance));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Kill tally failed: " + e.Message);
            }
        }

        /// <summary>
        /// Only the host resets the tally. Setting _nextBroadcast to zero lets the next Tick send
        /// the cleared board at once, since _dirty is set.
        /// </summary>
        private static void DayStartPostfix()
        {
            if (!IsHost) return;
            Rows.Clear();
            LastHitter.Clear();
            _dirty = true;
            _nextBroadcast = 0f;
        }

        /// <summary>
        /// Runs on any peer where the hook applied, so each player gets the end-of-day board for
        /// ScoreEndSeconds of unscaled time.
        /// </summary>
        private static void EndOfDayPostfix()
        {
            if (ScoreOn.Value && ScoreEndSeconds.Value > 0f)
                CombatOverlay.ShowScoreUntil = Time.unscaledTime + ScoreEndSeconds.Value;
        }

        /// <summary>
        /// Get-or-create: a missing id gets a zeroed Row stored in d before it is returned.
        /// </summary>
        private static Row RowFor(Dictionary<int, Row> d, int idx)
        {
            Row r; if (!d.TryGetValue(idx, out r)) { r = new Row(); d[idx] = r; } return r;
        }

        // --- Lookups ------------------------------------------------------
        internal static PlayerControllerB PlayerAt(int idx)
        {
            StartOfRound sor = StartOfRound.Instance;
            // Out-of-range or negative ids and a missing round object yield null rather than
            // throwing.
            if (sor == null || sor.allPlayerScripts == null || idx < 0 || idx >= sor.allPlayerScripts.Length) return null;
            return sor.allPlayerScripts[idx];
        }

        private static string EnemyName(EnemyAI e)
        {
            // Falls back to the object name without its "(Clone)" suffix: "Bug(Clone)" becomes
            // "Bug".
            string kind = e.enemyType != null && !string.IsNullOrEmpty(e.enemyType.enemyName)
                ? e.enemyType.enemyName : e.name.Replace("(Clone)", string.Empty);
            return kind.Trim();
        }

        // --- Networking ---------------------------------------------------
        /// <summary>Registers the message handlers with the current session and, on the
        /// host, sends the scoreboard rows out at most once a second when they changed.</summary>
        internal static void Tick()
        {
            NetworkManager m = NetworkManager.Singleton;
            // No manager means no session, so the registration is forgotten and repeated once a
            // new session's manager exists.
            if (m == null || m.CustomMessagingManager == null)
            {
                _registered = null;
                return;
            }
            if (_registered != m.CustomMessagingManager)
            {
                _registered = m.CustomMessagingManager;
                _registered.RegisterNamedMessageHandler(MsgHit, OnHitMsg);
                _registered.RegisterNamedMessageHandler(MsgScore, OnScoreMsg);
                _registered.RegisterNamedMessageHandler(MsgKill, OnKillMsg);
                _registered.RegisterNamedMessageHandler(MsgCrit, OnCritMsg);
            }
            // Throttle example: a change at unscaled time 5.2 with the gate at 5.0 sends now and
            // moves the gate to 6.2. Changes before 6.2 wait and go out together.
            if (m.IsServer && _dirty && Time.unscaledTime >= _nextBroadcast)
            {
                _dirty = false;
                _nextBroadcast = Time.unscaledTime + 1f;
                // The host fills its own Shown here because SendToOthers skips the local client.
                CopyRows(Rows, Shown);
                MemoryStream ms = new MemoryStream();
                BinaryWriter w = new BinaryWriter(ms);
                // The layout is a row count, then five Int32 values per row, for 4 + 20n bytes.
                // OnScoreMsg reads the same order.
                w.Write(Rows.Count);
                foreach (KeyValuePair<int, Row> pair in Rows)
                {
                    w.Write(pair.Key);
                    w.Write(pair.Value.Damage);
                    w.Write(pair.Value.Kills);
                    w.Write(pair.Value.Hits);
                    w.Write(pair.Value.Crits);
                }
                SendToOthers(MsgScore, ms.ToArray());
            }
        }

        private static void CopyRows(Dictionary<int, Row> from, Dictionary<int, Row> to)
        {
            to.Clear();
            foreach (KeyValuePair<int, Row> pair in from)
                to[pair.Key] = new Row { Damage = pair.Value.Damage, Kills = pair.Value.Kills, Hits = pair.Value.Hits, Crits = pair.Value.Crits };
        }

        /// <summary>
        /// A local shooter, including the host's own player, sees the marker directly with no
        /// network message.
        /// </summary>
        private static void SendMarker(PlayerControllerB shooter, int damage, bool crit, bool kill)
        {
            if (shooter == Local)
            {
                CombatOverlay.ShowHit(damage, crit, kill);
                return;
            }
            // Five bytes hold flags then damage. Bit 0 is crit and bit 1 is kill, so a crit kill
            // gives 3, followed by the damage as BitConverter's Int32 bytes.
            byte[] data = new byte[5];
            data[0] = (byte)((crit ? 1 : 0) | (kill ? 2 : 0));
            BitConverter.GetBytes(damage).CopyTo(data, 1);
            // Unreliable delivery, so a dropped marker is simply not shown.
            SendTo(MsgHit, shooter.actualClientId, data, NetworkDelivery.Unreliable);
        }

        /// <summary>Credits a crit to the local player: directly on the host, by message otherwise.</summary>
        internal static void ReportCrit()
        {
            // Crits are only tallied when the scoreboard is enabled and Patch has run.
            if (!Active || !ScoreOn.Value) return;
            PlayerControllerB self = Local;
            if (self == null) return;
            if (IsHost)
            {
                RowFor(Rows, (int)self.playerClientId).Crits++;
                _dirty = true;
                return;
            }
            NetworkManager m = NetworkManager.Singleton;
            // Client id 0 is the server in Netcode. The one-byte body only gives Read something to
            // consume.
            if (m != null) SendTo(MsgCrit, 0UL, new byte[] { 1 }, NetworkDelivery.Reliable);
        }

        private static void OnCritMsg(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Read consumes the payload. ClientPlayerList maps the sender's client id to a
                // player index, and unknown senders are ignored.
                if (!IsHost || StartOfRound.Instance == null) return;
                Read(reader);
                int idx;
                if (!StartOfRound.Instance.ClientPlayerList.TryGetValue(sender, out idx)) return;
                RowFor(Rows, idx).Crits++;
                _dirty = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Crit message failed: " + e.Message);
            }
        }

        private static void SendKill(PlayerControllerB killer, string enemy)
        {
            // The fallback name is one-based, so playerClientId 0 shows as "Player 1".
            string who = !string.IsNullOrEmpty(killer.playerUsername) ? killer.playerUsername : "Player " + (killer.playerClientId + 1UL);
            // Names are capped at 32 characters and creature names at 60 before encoding.
            if (who.Length > 32) who = who.Substring(0, 32);
            if (enemy.Length > 60) enemy = enemy.Substring(0, 60);
            // The host shows its own line locally because the send loop skips the local client.
            CombatHud.ShowKill(who, enemy);
            // The newline separates killer from creature. OnKillMsg splits on the first newline.
            byte[] data = Encoding.UTF8.GetBytes(who + "\n" + enemy);
            NetworkManager m = NetworkManager.Singleton;
            if (m == null) return;
            foreach (ulong id in m.ConnectedClientsIds)
            {
                if (id != m.LocalClientId) SendTo(MsgKill, id, data, NetworkDelivery.Reliable);
            }
        }

        private static void OnKillMsg(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Kill lines are accepted only from client id 0, the server.
                if (NetworkManager.Singleton == null || sender != 0UL) return;
                string text = Encoding.UTF8.GetString(Read(reader));
                int split = text.IndexOf('\n');
                // Without a separator, the whole text is taken as the creature and the local
                // player's name as the killer.
                if (split < 0)
                {
                    PlayerControllerB self = Local;
                    CombatHud.ShowKill(self != null ? self.playerUsername : "?", text);
                    return;
                }
                CombatHud.ShowKill(text.Substring(0, split), text.Substring(split + 1));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Kill message failed: " + e.Message);
            }
        }

        /// <summary>
        /// Frames the payload as a 4-byte length followed by the bytes, which Read expects. The
        /// buffer has 8 bytes of room beyond the data. Sending to oneself is skipped.
        /// </summary>
        private static void SendTo(string name, ulong client, byte[] data, NetworkDelivery delivery)
        {
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || m.CustomMessagingManager == null || client == m.LocalClientId) return;
            // The writer uses Allocator.Temp and the using block disposes it right after the send.
            using (FastBufferWriter w = new FastBufferWriter(data.Length + 8, Allocator.Temp))
            {
                w.WriteBytesSafe(BitConverter.GetBytes(data.Length));
                w.WriteBytesSafe(data);
                m.CustomMessagingManager.SendNamedMessage(name, client, w, delivery);
            }
        }

        private static void SendToOthers(string name, byte[] data)
        {
            NetworkManager m = NetworkManager.Singleton;
            if (m == null) return;
            foreach (ulong id in m.ConnectedClientsIds)
            {
                if (id != m.LocalClientId) SendTo(name, id, data, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Reads the 4-byte length, then that many bytes. A length below zero or above 65536
        /// returns an empty array, so a five-byte marker with length 5 passes, while length -1
        /// gives nothing.
        /// </summary>
        private static byte[] Read(FastBufferReader r)
        {
            byte[] len = new byte[4];
            r.ReadBytesSafe(ref len, 4);
            int n = BitConverter.ToInt32(len, 0);
            if (n < 0 || n > 65536) return new byte[0];
            byte[] data = new byte[n];
            r.ReadBytesSafe(ref data, n);
            return data;
        }

        // --- Client: markers, kill feed, receiving ------------------------
        private static void OnHitMsg(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Markers are trusted only from the server's client id.
                if (NetworkManager.Singleton == null || sender != 0UL) return;
                byte[] data = Read(reader);
                // Short payloads are dropped. The Hit Markers setting only applies on this path,
                // for markers received from the host.
                if (data.Length < 5 || !MarkersOn.Value) return;
                CombatOverlay.ShowHit(BitConverter.ToInt32(data, 1), (data[0] & 1) != 0, (data[0] & 2) != 0);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Hit message failed: " + e.Message);
            }
        }

        /// <summary>
        /// Replaces Shown with the host's rows, mirroring the layout Tick writes.
        /// </summary>
        private static void OnScoreMsg(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (sender != 0UL) return;
                BinaryReader br = new BinaryReader(new MemoryStream(Read(reader)));
                int count = br.ReadInt32();
                Shown.Clear();
                // At most 64 rows are read. A payload that runs short throws and is logged, and
                // Shown then holds only the rows read before the failure.
                for (int i = 0; i < count && i < 64; i++)
                {
                    int idx = br.ReadInt32();
                    Shown[idx] = new Row { Damage = br.ReadInt32(), Kills = br.ReadInt32(), Hits = br.ReadInt32(), Crits = br.ReadInt32() };
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Scoreboard message failed: " + e.Message);
            }
        }
    }
}

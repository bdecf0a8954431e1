using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace M1911Mod
{
    // Idle monsters that hear a gunshot come to look where it was fired, and
    // monsters caught in the flamethrower run away from it for a moment.
    //
    // The monster keeps its own animation and sounds. Only its AI interval is
    // taken over, by replacing the DoAIInterval call inside EnemyAI.Update, and
    // the change ends the moment the monster is let go.
    internal static class MonsterReactions
    {
        internal static ConfigEntry<bool> LureOn;
        internal static ConfigEntry<bool> ScareOn;
        internal static ConfigEntry<bool> LogReactions;
        internal static ConfigEntry<float> LureRadius;
        internal static ConfigEntry<float> LureChance;
        internal static ConfigEntry<float> LureSeconds;
        internal static ConfigEntry<float> NoiseMult;
        internal static ConfigEntry<float> ScareSeconds;
        internal static ConfigEntry<float> ScareCooldown;
        internal static ConfigEntry<string> Ignored;

        // monsters we are driving right now: where to go and for how long
        static readonly Dictionary<EnemyAI, Takeover> Active =
            new Dictionary<EnemyAI, Takeover>();

        // after running away, a monster can't be scared again until this time
        static readonly Dictionary<EnemyAI, float> ScareImmuneUntil =
            new Dictionary<EnemyAI, float>();

        class Takeover
        {
            public bool Flee;
            public Vector3 Target;
            public float Until;
            public int StartState;
        }

        /// <summary>
        /// Locked when used, since the noise prefix can't be assumed to run only on the main
        /// thread.
        /// </summary>
        static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Shared by all reaction logs, so no more than 200 lines ever get written however long the
        /// session runs.
        /// </summary>
        static int _logBudget = 200;

        // the noise id gunshots are played with
        const int GunshotNoiseId = 1840;

        internal static void Bind(ConfigFile cfg)
        {
            LureOn = cfg.Bind("Monster Reactions", "Gunshots Lure Monsters", true,
                "Idle monsters that hear a gunshot come to investigate where it was fired.");
            LureRadius = cfg.Bind("Monster Reactions", "Gunshot Lure Radius", 45f,
                "How far away (m) a monster can hear a gunshot and come looking.");
            LureChance = cfg.Bind("Monster Reactions", "Gunshot Lure Chance", 0.6f,
                "Chance (0-1) each idle monster in range comes to investigate.");
            LureSeconds = cfg.Bind("Monster Reactions", "Gunshot Lure Seconds", 12f,
                "Longest a monster spends walking to the gunshot before going back to normal.");
            NoiseMult = cfg.Bind("Monster Reactions", "Gunshot Noise Multiplier", 1.5f,
                "Multiplies how far the game's own hearing reaches for gunshots (dogs, etc.). 1 = normal.");

            ScareOn = cfg.Bind("Monster Reactions", "Flame Scares Monsters", true,
                "Monsters caught in the flamethrower run away from it for a moment.");
            ScareSeconds = cfg.Bind("Monster Reactions", "Flame Scare Seconds", 3f,
                "How long a burned monster runs away.");
            ScareCooldown = cfg.Bind("Monster Reactions", "Flame Scare Cooldown", 6f,
                "After running away, how long before the same monster can be scared again.");

            // Stationary hazards and special-behaviour monsters rely on their
            // own AI, so they are left alone.
            Ignored = cfg.Bind("Monster Reactions", "Ignored Monsters",
                "Spring,Jester,Earth Leviathan,Blob,RadMech,Girl,Lasso,RunningLasso,"
                + "Butler Bees,Red Locust Bees,Docile Locust Bees,Manticoil,Centipede,"
                + "Red pill,Clay Surgeon,Maneater,Bush Wolf,Cadaver Growths,Cadaver Bloom,"
                + "Observer,Herobrine,SlendermanEnemy",
                "Monsters (internal enemy names, comma separated) that never react. "
                + "Stationary or special-behaviour monsters are listed so they keep "
                + "working normally.");
            LogReactions = cfg.Bind("Monster Reactions", "Log Monster Reactions", false,
                "Log when a monster is lured or scared (for testing).");
        }

        internal static void Patch(Harmony harmony)
        {
            // Looked up before the Update patch goes on, so Release can already use it the first
            // time a monster is let go.
            _prevDestination = AccessTools.Field(typeof(EnemyAI), "prevDestination");

            // While a monster is taken over, its NavMeshAgent is pointed at the
            // target in place of its own AI interval.
            harmony.Patch(AccessTools.Method(typeof(EnemyAI), "Update"),
                transpiler: new HarmonyMethod(typeof(MonsterReactions)
                    .GetMethod(nameof(UpdateTranspiler), BindingFlags.Static | BindingFlags.NonPublic)));

            harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.PlayAudibleNoise)),
                prefix: new HarmonyMethod(typeof(MonsterReactions)
                    .GetMethod(nameof(NoisePrefix), BindingFlags.Static | BindingFlags.NonPublic)));

            Plugin.Log.LogInfo("Monster reactions active: gunshot lure " + (LureOn.Value ? "on" : "off")
                + ", flame scare " + (ScareOn.Value ? "on" : "off") + ".");
        }

        // Replaces the one call that lets the game pick a monster's next move.
        // When we are not driving this monster it is the original call, untouched.
        internal static int Replaced;
        /// <summary>
        /// Harmony calls this once when it patches EnemyAI.Update. Replaced counts how many call
        /// sites were swapped; 0 means the patch changed nothing.
        /// </summary>
        static IEnumerable<CodeInstruction> UpdateTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo target = AccessTools.Method(typeof(EnemyAI), "DoAIInterval");
            MethodInfo gate = typeof(MonsterReactions).GetMethod(nameof(Gate),
                BindingFlags.Static | BindingFlags.NonPublic);
            foreach (CodeInstruction ci in instructions)
            {
                // Both call opcodes are matched, since a virtual method can be called either way.
                if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call)
                    && (ci.operand as MethodInfo) == target)
                {
                    // jump targets and try/catch membership belong to the
                    // instruction being swapped out, the new one takes over both
                    var g = new CodeInstruction(OpCodes.Call, gate);
                    g.labels.AddRange(ci.labels);
                    g.blocks.AddRange(ci.blocks);
                    Replaced++;
                    yield return g;
                    continue;
                }
                yield return ci;
            }
        }

        /// <summary>
        /// Takes the place of ai.DoAIInterval(). The instance that was on the stack for that call
        /// is now the argument.
        /// </summary>
        static void Gate(EnemyAI ai)
        {
            // The Count check skips the dictionary lookup when no monster is being driven at all.
            if (ai != null && Active.Count > 0 && Active.TryGetValue(ai, out Takeover t))
            {
                bool kept;
                try   { kept = Steer(ai, t); }
                catch (Exception ex)
                {
                    // If steering throws, the monster is let go rather than stuck under our
                    // control.
                    kept = false;
                    Plugin.Log.LogWarning("Monster reaction stopped: " + ex.Message);
                }
                if (kept) return;      // the game must not steer this one
                Release(ai, t);
            }

            // Once a monster is released, it gets its own AI interval in the same tick, so it
            // skips no decision.
            ai.DoAIInterval();
        }

        // False once the monster should go back to normal
        static bool Steer(EnemyAI ai, Takeover t)
        {
            // Ends on death or timeout for both lure and flee.
            if (ai.isEnemyDead || Time.time > t.Until) return false;

            NavMeshAgent agent = ai.agent;
            // A disabled agent or one off the NavMesh can't take SetDestination, so the monster is
            // handed back.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return false;

            if (!t.Flee)
            {
                // give it back the instant it notices anyone, or stops idling,
                // or has reached where we sent it
                if (ai.currentBehaviourStateIndex != t.StartState || ai.movingTowardsTargetPlayer)
                    return false;
                // Compared flat on the ground, so a target a floor above or below still counts as
                // reached at 3 m.
                Vector3 d = ai.transform.position - t.Target;
                d.y = 0f;
                if (d.sqrMagnitude < 9f) return false;      // within 3 m
            }

            // Destinations are skipped during special animations, but the takeover still holds.
            if (!ai.inSpecialAnimation)
                agent.SetDestination(t.Target);

            // the owner drives the movement, everyone else is interpolating, so
            // without this the monster visibly jumps when it's finished
            ai.SyncPositionToClients();
            return true;
        }

        static void Release(EnemyAI ai, Takeover t)
        {
            Active.Remove(ai);

            // The cooldown only follows a flee; a lure that ends leaves no immunity.
            if (t.Flee)
                ScareImmuneUntil[ai] = Time.time + Math.Max(0f, ScareCooldown.Value);

            // make the game set its own destination again on the next check
            try
            {
                // NaN never equals any position, so the game's next destination comparison fails
                // and it sets its own path again.
                if (_prevDestination != null)
                    _prevDestination.SetValue(ai, new Vector3(float.NaN, 0f, 0f));
            }
            catch { }

            if (LogReactions.Value && _logBudget-- > 0)
                Plugin.Log.LogInfo("[Reaction] " + Name(ai) + " back to normal.");
        }

        static string Name(EnemyAI ai) => ai != null && ai.enemyType != null
            ? ai.enemyType.enemyName : "?";

        static HashSet<string> _ignored;
        static string _ignoredRaw;
        static bool IsIgnored(EnemyAI ai)
        {
            string raw = Ignored.Value ?? string.Empty;
            // The set is rebuilt only when the config text changes, so a live config edit takes
            // effect right away.
            if (_ignored == null || raw != _ignoredRaw)
            {
                _ignoredRaw = raw;
                _ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string n in raw.Split(','))
                    if (n.Trim().Length > 0) _ignored.Add(n.Trim());
            }
            return _ignored.Contains(Name(ai));
        }

        static bool Usable(EnemyAI ai)
        {
            // Only the owning instance drives a monster, since its movement is synced from the
            // owner to everyone else.
            return ai != null && ai.IsOwner && !ai.isEnemyDead && ai.agent != null
                && ai.agent.enabled && ai.enemyType != null && !IsIgnored(ai);
        }

        // drops destroyed monsters and run-out cooldowns, every 5 s at most
        static float _nextSweep;
        /// <summary>
        /// Destroyed Unity objects compare equal to null, so those keys show up here.
        /// </summary>
        static void Sweep()
        {
            if (Time.time < _nextSweep) return;
            _nextSweep = Time.time + 5f;
            // Keys are collected first because a dictionary can't be changed while it is being
            // enumerated.
            var gone = new List<EnemyAI>();
            foreach (var kv in Active)
                if (kv.Key == null) gone.Add(kv.Key);
            foreach (var kv in ScareImmuneUntil)
                if (kv.Key == null || kv.Value < Time.time) gone.Add(kv.Key);
            foreach (EnemyAI ai in gone)
            {
                Active.Remove(ai);
                ScareImmuneUntil.Remove(ai);
            }
        }

        // ------------------------------------------------------------------ lure

        static FieldInfo _prevDestination;

        // Widens how far a gunshot is heard and sends idle monsters in range
        // to look where it was fired.
        static void NoisePrefix(Vector3 noisePosition, ref float noiseRange, int noiseID)
        {
            // The range is only widened for gunshots; other noises keep their range.
            if (noiseID != GunshotNoiseId) return;       // never touch anything else
            try
            {
                // a bolder hearing for the game's own noise system, which is what
                // dogs and other monsters listen to
                float mult = Mathf.Clamp(NoiseMult.Value, 0.25f, 5f);
                // The range is passed by ref, so the wider value reaches the original
                // PlayAudibleNoise.
                noiseRange = noiseRange * mult;

                if (!LureOn.Value || RoundManager.Instance == null) return;
                Sweep();
                // A noise below y = -80 is taken to be inside the facility.
                bool inside = noisePosition.y < -80f;
                // Distances are compared squared to avoid a square root per monster.
                float r2 = LureRadius.Value * LureRadius.Value;

                foreach (EnemyAI ai in RoundManager.Instance.SpawnedEnemies)
                {
                    if (!Usable(ai) || Active.ContainsKey(ai)) continue;
                    if (ai.isOutside == inside) continue;       // nothing crosses the boundary by hearing
                    if (ai.movingTowardsTargetPlayer || ai.targetPlayer != null) continue;   // already hunting someone
                    // State 0 is stored as StartState, and any change from it ends the lure.
                    if (ai.currentBehaviourStateIndex != 0) continue;   // only ones that are idle or wandering

                    if ((ai.transform.position - noisePosition).sqrMagnitude > r2) continue;

                    double roll;
                    lock (Rng) { roll = Rng.NextDouble(); }
                    // Any LureChance at or above 1 lures every monster that qualifies; at 0 or
                    // below, none.
                    if (roll >= LureChance.Value) continue;

                    Active[ai] = new Takeover
                    {
                        Flee = false,
                        Target = noisePosition,
                        Until = Time.time + LureSeconds.Value,
                        StartState = ai.currentBehaviourStateIndex,
                    };

                    if (LogReactions.Value && _logBudget-- > 0)
                        Plugin.Log.LogInfo("[Reaction] " + Name(ai) + " heard a gunshot "
                            + Mathf.Sqrt((ai.transform.position - noisePosition).sqrMagnitude).ToString("0")
                            + " m away and is coming to look.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Gunshot lure failed: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ flame

        static FieldInfo _streamObjectField;
        static FieldInfo _streamEmittingField;

        // Monsters are checked against the stream's cone, every 0.15 s at most,
        // only while the stream is running.
        static float _nextScareCheck;

        internal static void FlameTick(object driver, float reach, float muzzleRadius, float endRadius)
        {
            if (!ScareOn.Value || RoundManager.Instance == null) return;

            // The field lookup happens once, on the first call, by the driver's runtime type.
            if (_streamObjectField == null)
            {
                Type t = driver.GetType();
                _streamObjectField = AccessTools.Field(t, "_streamObject");
                _streamEmittingField = AccessTools.Field(t, "_streamEmitting");
                if (_streamObjectField == null || _streamEmittingField == null)
                {
                    // If the fields can't be found, the scare switches itself off so the lookup
                    // doesn't repeat every frame.
                    ScareOn.Value = false;
                    Plugin.Log.LogWarning("Flame scare: stream fields not found, turning it off.");
                    return;
                }
            }

            if (!(bool)_streamEmittingField.GetValue(driver)) return;
            GameObject stream = _streamObjectField.GetValue(driver) as GameObject;
            if (stream == null || !stream.activeInHierarchy) return;

            // The throttle runs after the emitting checks, so an idle flamethrower doesn't use up
            // the 0.15 s window.
            if (Time.time < _nextScareCheck) return;
            _nextScareCheck = Time.time + 0.15f;
            Sweep();

            Vector3 muzzle = stream.transform.position;
            Vector3 dir = stream.transform.forward;

            foreach (EnemyAI ai in RoundManager.Instance.SpawnedEnemies)
            {
                if (!Usable(ai)) continue;
                // A lured monster can still be scared, and the flee replaces its lure entry.
                if (Active.TryGetValue(ai, out Takeover held) && held.Flee) continue;   // already running

                if (ScareImmuneUntil.TryGetValue(ai, out float until) && Time.time < until) continue;

                // Measured 1 m above the monster's feet, roughly at its body.
                Vector3 pos = ai.transform.position + Vector3.up * 1f;
                Vector3 rel = pos - muzzle;
                float along = Vector3.Dot(rel, dir);
                if (along < 0f || along > reach) continue;

                // The cone widens linearly from muzzle to end, with 0.6 m added for the monster's
                // size. With radii 0.3 and 2.3 and reach 10, a monster 5 m out is hit within 1.3 +
                // 0.6 = 1.9 m of the axis.
                float radius = Mathf.Lerp(muzzleRadius, endRadius, along / reach) + 0.6f;
                if ((rel - dir * along).sqrMagnitude > radius * radius) continue;

                Vector3 away = FleeTarget(ai, muzzle);
                Active[ai] = new Takeover
                {
                    Flee = true,
                    Target = away,
                    Until = Time.time + ScareSeconds.Value,
                    StartState = ai.currentBehaviourStateIndex,
                };

                if (LogReactions.Value && _logBudget-- > 0)
                    Plugin.Log.LogInfo("[Reaction] " + Name(ai) + " got burned and is running away.");
            }
        }

        // the AI node that's further from the flame than from where it stands,
        // and not so close that it is no distance at all
        static Vector3 FleeTarget(EnemyAI ai, Vector3 flame)
        {
            Vector3 self = ai.transform.position;
            float base2 = (self - flame).sqrMagnitude;
            // If no node qualifies, it falls back to a point 12 m straight away from the flame.
            Vector3 best = self + (self - flame).normalized * 12f;
            float bestScore = float.MinValue;

            if (ai.allAINodes != null)
                foreach (GameObject node in ai.allAINodes)
                {
                    if (node == null) continue;
                    Vector3 p = node.transform.position;
                    float d1 = (p - self).sqrMagnitude;
                    // Squared bounds: 16 and 900 are 4 m and 30 m.
                    if (d1 < 16f || d1 > 900f) continue;        // want 4-30 m of running
                    float d2 = (p - flame).sqrMagnitude;
                    if (d2 <= base2) continue;                   // must be away from the flame
                    // prefer somewhere far from the flame, barely any further from here
                    float score = d2 - d1 * 0.5f;
                    if (score > bestScore) { bestScore = score; best = p; }
                }

            return best;
        }
    }
}

/*
 * Draws a fading cross hit marker at the screen centre, plays a generated tick sound for each hit,
 * and can lay out a damage scoreboard from CombatStats. All state lives in static fields: ShowHit
 * records the latest hit's damage, crit, kill and time, and OnGUI reads them each frame to draw
 * the marker. Update advances CombatStats every frame. OnGUI creates the white texture that both
 * DrawHit and DrawScore draw with.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace M1911Mod
{
    /// <summary>
    /// The cross hit marker and the damage scoreboard.
    /// </summary>
    internal class CombatOverlay : MonoBehaviour
    {
        internal static float ShowScoreUntil;
        /// <summary>
        /// _hitAt starts at -10, so no marker shows until the first hit. _hitDur is how long the
        /// current marker lasts.
        /// </summary>
        static float _hitAt = -10, _hitDur;
        static bool _hitCrit, _hitKill;
        static int   _hitDamage;
        static Key _key = Key.Tab;
        static AudioClip _tick, _tickCrit, _tickKill;
        static Texture2D _white;
        static GUIStyle _style, _numStyle, _titleStyle;
        static string _keyName;
        static AudioSource _src;
        internal static float LocalCritTime = -10;   // when the gun's last critical shot landed
        void Awake()
        {
            // ShowHit plays its ticks through this source and stays silent while it is null,
            // before Awake has run.
            _src = gameObject.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.spatialBlend = 0f;            // a tick you can hear everywhere, like hitmarker sounds
            _src.volume = 1f;
            // Ticks still play while the AudioListener is paused.
            _src.ignoreListenerPause = true;
        }
        void Update()
        {
            // A failure is logged and the frame's tick is skipped; the next frame tries again.
            try { CombatStats.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("Combat stats tick failed: " + e.Message); }
        }

        internal static void ShowHit(int damage, bool crit, bool kill)
        {
            if (!CombatStats.MarkersOn.Value) return;
            // A non-kill hit within 0.6 s of the gun's crit is shown as a crit. For example, a
            // crit at 10.0 and a hit at 10.4 gives 0.4 < 0.6. The reset to -10 lets one crit shot
            // upgrade only one hit.
            if (!kill && Time.unscaledTime - LocalCritTime < 0.6f) { crit = true; LocalCritTime = -10; }   // a critical shot from the gun just landed
            if (kill)
            {
                _hitKill = true; _hitDur = 0.45f;
            }
            else
            {
                // A kill marker still on screen keeps its kill look through a following normal
                // hit. The flag clears only once the earlier marker has run out.
                if (Time.unscaledTime - _hitAt > _hitDur) _hitKill = false;
                _hitCrit = crit; _hitDamage = damage; _hitDur = crit ? 0.35f : 0.22f;
            }
            _hitAt = Time.unscaledTime;
            if (CombatStats.MarkerSound.Value && _src != null)
            {
                _src.pitch = UnityEngine.Random.Range(0.96f, 1.04f);
                // Kills use clip kind 1, crits kind 2 and other hits kind 0. Pitch varies by up to
                // 4% each way, and the volume is clamped to 0..1.
                _src.PlayOneShot(kill ? (AudioClip)Tick(ref _tickKill, 1) : (crit ? Tick(ref _tickCrit, 2) : Tick(ref _tick, 0)), Mathf.Clamp01(CombatStats.MarkerVolume.Value));
            }
        }
        // hitmarker tick: a click plus a brief tone (crit scored: up, kill: down)
        static AudioClip Tick(ref AudioClip c, int kind)
        {
            // Each kind's clip is built on first use and cached in the field passed by ref.
            if (c != null) return c;
            int rate = 44100;
            float dur = kind == 1 ? 0.16f : 0.09f;
            // 44100 × 0.09 gives 3969 samples for kinds 0 and 2; kills get 44100 × 0.16, which is
            // 7056.
            int n = (int)(rate * dur);
            var s = new float[n];
            // A fixed seed per kind makes the noise burst the same every time the clip is built.
            var rnd = new System.Random(1911 + kind);
            float f = kind == 2 ? 3200f : 2500f;
            float f2 = f * 1.47f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                // Two partials at f and 1.47·f decay as exp(−55t). At t = 0.02 s the envelope is
                // about 0.33.
                float ring = (Mathf.Sin(6.2831855f * f * t) * 0.6f + Mathf.Sin(6.2831855f * f2 * t) * 0.35f) * Mathf.Exp(-t * 55f);
                // The noise click lasts only the first 2 ms (88 samples) and fades linearly to
                // zero.
                float click = t < 0.002f ? ((float)rnd.NextDouble() * 2f - 1f) * (1 - t / 0.002f) : 0;
                // A kill adds a low tone whose frequency, 180 − 600t, slides from 180 Hz to about
                // 84 Hz by the end of the clip.
                float drop = kind == 1 ? Mathf.Sin(6.2831855f * (180 - 300 * t) * t) * Mathf.Exp(-t * 22) * 0.9f : 0;
                s[i] = Mathf.Clamp(ring * 0.9f + click * 0.7f + drop, -1f, 1f);
            }
            c = AudioClip.Create("SKG_HitTick" + kind, n, 1, rate, false);
            c.SetData(s, 0);
            return c;
        }
        internal static bool ScoreKeyHeld()
        {
            if (Keyboard.current == null) return false;
            string name = CombatStats.ScoreKey.Value;
            // The key name is parsed only when the setting changes. Parsing ignores case, and a
            // name that fails to parse falls back to Tab.
            if (name != _keyName)
            {
                _keyName = name;
                _key = Enum.TryParse(name, true, out Key k) ? k : Key.Tab;
            }
            var pc = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The board is not shown while the local player is in the terminal or typing in chat.
            if (pc != null && (pc.inTerminalMenu || pc.isTypingChat)) return false;
            return Keyboard.current[_key].isPressed;
        }

        static void DrawHit()
        {
            float age = Time.unscaledTime - _hitAt;
            // The _hitDur check also keeps the division below from dividing by zero.
            if (age > _hitDur || _hitDur <= 0) return;

            // k runs from 1 down to 0 over the marker's life. With a 0.22 s marker at age 0.11, k
            // = 0.5: alpha is 0.75 and the pop factor is 1.125.
            float k = 1f - age / _hitDur;
            // Sizes are relative to a 1080-pixel-high screen, with the user's size clamped to
            // 0.3–3.
            float s = (float)Screen.height / 1080f * Mathf.Clamp(CombatStats.MarkerSize.Value, 0.3f, 3f) * (_hitKill ? 1.35f : _hitCrit ? 1.2f : 1f);
            s *= 1f + 0.25f * k;                                  // pops out at the moment you hit
            Color tint = _hitKill ? new Color(1f, 0.2f, 0.15f) : _hitCrit ? new Color(1f, 0.82f, 0.2f) : Color.white;
            // Alpha stays at 1 for the first third of the marker's life, then fades out.
            tint.a = Mathf.Clamp01(k * 1.5f);
            Vector2 c = new(Screen.width / 2f, Screen.height / 2f);
            float gap = 7 * s, len = 10 * s, th = Mathf.Max(2f, 2.5f * s);
            Color old = GUI.color; Matrix4x4 oldM = GUI.matrix;
            GUI.color = tint;
            foreach (float rot in new[] { 45f, 135f, 225f, 315f })
            {
                // Resetting the matrix on each pass keeps the rotations from adding up. Each bar
                // starts gap pixels from the centre and is turned about it to one diagonal.
                GUI.matrix = oldM;
                GUIUtility.RotateAroundPivot(rot, c);
                GUI.DrawTexture(new Rect(c.x + gap, c.y - th / 2, len, th), _white);
            }
            // The matrix is restored first so the damage number is drawn upright.
            GUI.matrix = oldM;
            if (CombatStats.NumbersOn.Value && _hitDamage > 0 && !_hitKill)
            {
                if (_numStyle == null) _numStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                _numStyle.fontSize = Mathf.RoundToInt(20f * Screen.height / 1080f * (_hitCrit ? 1.3f : 1f));
                _numStyle.normal.textColor = tint;
                // The number rises by up to 12 px as the marker fades. Kills show no number.
                GUI.Label(new Rect(c.x + 22 * s, c.y - 34 * s - (1 - k) * 12, 200, 40), _hitDamage.ToString(), _numStyle);
            }
            GUI.color = old;
        }
        void OnGUI()
        {
            try
            {
                // A 1×1 white texture is made once and tinted through GUI.color for every filled
                // shape.
                if (_white == null)
                {
                    _white = new Texture2D(1, 1);
                    _white.SetPixel(0, 0, Color.white);
                    _white.Apply();
                }
                DrawHit();
            }
            catch { }
        }
        static void DrawScore()
        {
            float s = Screen.height / 1080f;
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft };
                _titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            }
            _style.fontSize = Mathf.RoundToInt(22f * s);
            _titleStyle.fontSize = Mathf.RoundToInt(26f * s);

            // The rows are copied before sorting, so CombatStats.Shown keeps its own order. The
            // sort puts the highest damage first.
            var rows = new List<KeyValuePair<int, CombatStats.Row>>(CombatStats.Shown);
            rows.Sort((a, b) => b.Value.Damage.CompareTo(a.Value.Damage));
            float width = 560 * s, row = 34 * s;
            // 90 units of header plus 34 per row, with at least one row for the empty message. For
            // example, 3 rows give 192·s.
            float height = (90 + Math.Max(1, rows.Count) * 34) * s;
            var box = new Rect((Screen.width - width) / 2f, Screen.height * 0.22f, width, height);

            Color old = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.72f);
            GUI.DrawTexture(box, _white);
            GUI.color = new Color(1f, 0.45f, 0.1f, 0.9f);
            GUI.DrawTexture(new Rect(box.x, box.y, width, 3 * s), _white);
            GUI.color = old;

            _titleStyle.normal.textColor = new Color(1f, 0.75f, 0.35f);
            GUI.Label(new Rect(box.x, box.y + 8 * s, width, 36 * s), "DAMAGE TODAY", _titleStyle);
            float y = box.y + 50 * s;
            _style.normal.textColor = new Color(0.75f, 0.75f, 0.75f);
            GUI.Label(new Rect(box.x + 24 * s, y, 260 * s, row), "Player", _style);
            GUI.Label(new Rect(box.x + 300 * s, y, 100 * s, row), "Damage", _style);
            GUI.Label(new Rect(box.x + 400 * s, y, 70 * s, row), "Kills", _style);
            GUI.Label(new Rect(box.x + 470 * s, y, 80 * s, row), "Hits", _style);
            y += row * 0.9f;
            if (rows.Count == 0)
            {
                _style.normal.textColor = Color.white;
                GUI.Label(new Rect(box.x + 24 * s, y, width, row), "No damage dealt yet.", _style);
                return;
            }
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            foreach (var r in rows)
            {
                var pc = CombatStats.PlayerAt(r.Key);
                // Without a username, the name falls back to "Player" plus the 1-based index.
                // Names are cut to 20 characters.
                string name = pc != null && !string.IsNullOrEmpty(pc.playerUsername) ? pc.playerUsername : "Player " + (r.Key + 1);
                if (name.Length > 20) name = name.Substring(0, 20);
                // The local player's row is drawn in gold.
                _style.normal.textColor = pc != null && pc == me ? new Color(1f, 0.85f, 0.4f) : Color.white;
                GUI.Label(new Rect(box.x + 24 * s, y, 270 * s, row), name, _style);
                GUI.Label(new Rect(box.x + 300 * s, y, 100 * s, row), r.Value.Damage.ToString(), _style);
                GUI.Label(new Rect(box.x + 400 * s, y, 70 * s, row), r.Value.Kills.ToString(), _style);
                GUI.Label(new Rect(box.x + 470 * s, y, 80 * s, row), r.Value.Hits.ToString(), _style);
                y += row;
            }
        }
    }
}

/*
 * Builds a screen-space overlay with a kill feed and a damage scoreboard on one hidden object that
 * survives scene loads. ShowKill only queues formatted text; the rows themselves are created and
 * animated in Update. Each frame, Update runs Build, FindFont, UpdateFeed and UpdateScore in that
 * order. The font is borrowed from the game's HUD once that HUD exists, and is then applied to
 * text made earlier. Any exception in these steps logs a warning and disables the component, which
 * stops every later step.
 */
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace M1911Mod
{
    // Orange-on-black UI overlay: kill feed (top right) and a
    // hold-to-show damage scoreboard (centre), both built at runtime from a
    // TextMeshPro font the game already ships.
    internal class CombatHud : MonoBehaviour
    {
        internal static readonly Color Orange = new Color(0.996f, 0.427f, 0.051f);   // #FE6D0D
        internal static readonly Color OrangeDim = new Color(0.620f, 0.250f, 0.040f);
        internal static readonly Color Amber = new Color(1.000f, 0.780f, 0.320f);    // #FFC752
        /// <summary>
        /// Alpha 0.86 lets the scene show faintly through the scoreboard background.
        /// </summary>
        internal static readonly Color Panel = new Color(0.035f, 0.012f, 0.004f, 0.86f);

        /// <summary>
        /// These strings go into rich-text color tags, while the Color fields above colour
        /// components directly.
        /// </summary>
        private const string OrangeHex = "#FE6D0D";
        private const string AmberHex = "#FFC752";
        private const string DimHex = "#9E400A";
        private const string RedHex = "#FF3B2A";

        /// <summary>
        /// Stays null until Ensure runs. Unity's overloaded == makes a destroyed instance compare
        /// equal to null, so Ensure would then create a new one.
        /// </summary>
        private static CombatHud _inst;
        private Canvas _canvas;
        private TMP_FontAsset _font;

        private RectTransform _feedRoot;
        private RectTransform _scorePanel;
        private TextMeshProUGUI _scoreTitle;
        private TextMeshProUGUI _scoreBody;
        private Image _scoreBg;
        /// <summary>
        /// Newest entry sits at index 0, and an entry's index is also its row number in the feed.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Holds messages between ShowKill and the next UpdateFeed, so no UI objects are created
        /// outside Update.
        /// </summary>
        private readonly Queue<string> _pending = new Queue<string>();

        private sealed class Entry
        {
            public TextMeshProUGUI Text;
            /// <summary>
            /// Uses unscaled time, so entries still age and fade while Time.timeScale is 0.
            /// </summary>
            public float Born;
        }

        internal static void Ensure()
        {
            if (_inst != null) return;
            var go = new GameObject("WelreRix_Hud");
            DontDestroyOnLoad(go);
            // Hides the object from the hierarchy and keeps it out of saved scenes.
            go.hideFlags = HideFlags.HideAndDontSave;
            _inst = go.AddComponent<CombatHud>();
        }

        internal static void ShowKill(string killer, string victim)
        {
            // Checked before Ensure, so with the feed switched off no HUD object gets created.
            if (!CombatStats.KillFeedOn.Value) return;
            Ensure();
            string k = Escape(killer);
            string v = Escape(victim);
            // The killer is shown in amber, then a dim ">" separator, then the victim upper-cased
            // in orange.
            _inst._pending.Enqueue(
                $"<color={AmberHex}>{k}</color> <color={DimHex}>></color> <color={OrangeHex}>{v.ToUpperInvariant()}</color>");
        }

        /// <summary>
        /// Strips angle brackets so a name cannot open or close rich-text tags; for example
        /// "x&lt;b&gt;y" becomes "xby". Null or empty input gives "?".
        /// </summary>
        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "?";
            return s.Replace("<", string.Empty).Replace(">", string.Empty);
        }

        // ---------- construction ----------

        private void Build()
        {
            // Returns early once built, so calling this every frame does no further work.
            if (_canvas != null) return;
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A higher sorting order draws this canvas above overlay canvases that have a lower
            // order.
            _canvas.sortingOrder = 500;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Matching on height scales by screen height alone; at 2560x1440 every unit is scaled
            // by 1440/1080 ≈ 1.33.
            scaler.matchWidthOrHeight = 1f;

            // kill feed (top right)
            _feedRoot = NewRect("KillFeed", transform);
            _feedRoot.anchorMin = _feedRoot.anchorMax = new Vector2(1f, 1f);
            _feedRoot.pivot = new Vector2(1f, 1f);
            // Offset from the top-right corner: 40 units in from the right edge and 230 down.
            _feedRoot.anchoredPosition = new Vector2(-40f, -230f);
            _feedRoot.sizeDelta = new Vector2(700f, 400f);

            // scoreboard (centred)
            _scorePanel = NewRect("Scoreboard", transform);
            _scorePanel.anchorMin = _scorePanel.anchorMax = new Vector2(0.5f, 1f);
            _scorePanel.pivot = new Vector2(0.5f, 1f);
            _scorePanel.anchoredPosition = new Vector2(0f, -200f);
            // This height is only a starting value; UpdateScore resizes the panel on every frame
            // it is shown.
            _scorePanel.sizeDelta = new Vector2(840f, 200f);

            _scoreBg = _scorePanel.gameObject.AddComponent<Image>();
            _scoreBg.color = Panel;
            _scoreBg.raycastTarget = false;
            // Adds 4-unit orange strips along the panel's top and bottom edges.
            Line(_scorePanel, true);
            Line(_scorePanel, false);

            _scoreTitle = Text("Title", _scorePanel, 34f, TextAlignmentOptions.Center);
            _scoreTitle.rectTransform.anchorMin = new Vector2(0f, 1f);
            _scoreTitle.rectTransform.anchorMax = new Vector2(1f, 1f);
            _scoreTitle.rectTransform.pivot = new Vector2(0.5f, 1f);
            _scoreTitle.rectTransform.anchoredPosition = new Vector2(0f, -14f);
            // The anchors span the full width, so an x size of 0 makes the title exactly as wide
            // as the panel; it is 44 units high and sits 14 units below the top.
            _scoreTitle.rectTransform.sizeDelta = new Vector2(0f, 44f);
            _scoreTitle.color = Orange;

            _scoreBody = Text("Body", _scorePanel, 27f, TextAlignmentOptions.TopLeft);
            _scoreBody.rectTransform.anchorMin = new Vector2(0f, 0f);
            _scoreBody.rectTransform.anchorMax = new Vector2(1f, 1f);
            _scoreBody.rectTransform.offsetMin = new Vector2(34f, 14f);
            // The top inset of 66 clears the title, which ends at 14 + 44 = 58 units from the top.
            _scoreBody.rectTransform.offsetMax = new Vector2(-34f, -66f);
            _scoreBody.color = Orange;

            // Starts hidden; UpdateScore toggles the panel based on the key and the timer.
            _scorePanel.gameObject.SetActive(false);
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the local layout values, instead of adjusting them to hold the
            // world position.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static void Line(RectTransform parent, bool top)
        {
            var r = NewRect(top ? "Top" : "Bottom", parent);
            r.anchorMin = new Vector2(0f, top ? 1f : 0f);
            r.anchorMax = new Vector2(1f, top ? 1f : 0f);
            r.pivot = new Vector2(0.5f, top ? 1f : 0f);
            r.sizeDelta = new Vector2(0f, 4f);
            var img = r.gameObject.AddComponent<Image>();
            img.color = Orange;
            img.raycastTarget = false;
        }

        private TextMeshProUGUI Text(string name, Transform parent, float size, TextAlignmentOptions align)
        {
            var r = NewRect(name, parent);
            var t = r.gameObject.AddComponent<TextMeshProUGUI>();
            // Before FindFont succeeds, text keeps the TextMeshPro default font; FindFont replaces
            // it later.
            if (_font != null) t.font = _font;
            t.fontSize = size;
            t.alignment = align;
            // Rich text must stay on for the color, pos, size and mark tags used throughout.
            t.enableWordWrapping = false;
            t.richText = true;
            t.raycastTarget = false;
            return t;
        }

        private void FindFont()
        {
            // Runs each frame until the HUD manager exists and gives up a font; after that the
            // _font check makes it a no-op.
            if (_font != null || HUDManager.Instance == null) return;
            try
            {
                // Takes the first control-tip line if there is one, otherwise the chat text.
                TextMeshProUGUI probe = (HUDManager.Instance.controlTipLines != null && HUDManager.Instance.controlTipLines.Length > 0)
                    ? HUDManager.Instance.controlTipLines[0]
                    : HUDManager.Instance.chatText;
                if (probe == null || probe.font == null) return;
                _font = probe.font;
                // Passing true includes inactive children, so the hidden scoreboard text also gets
                // the font.
                foreach (var t in GetComponentsInChildren<TextMeshProUGUI>(true))
                    t.font = _font;
            }
            catch { }
        }

        // ---------- per-frame ----------

        private void Update()
        {
            try
            {
                // Build has to come first, because UpdateFeed and UpdateScore use _feedRoot and
                // _scorePanel, which Build creates.
                Build();
                FindFont();
                UpdateFeed();
                UpdateScore();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Combat HUD: " + e.Message);
                // Once disabled, Update is no longer called, so the feed and scoreboard freeze as
                // they are.
                enabled = false;
            }
        }

        private void UpdateFeed()
        {
            // spawn pending entries at the very top
            while (_pending.Count > 0)
            {
                var t = Text("Kill", _feedRoot, 30f, TextAlignmentOptions.Right);
                t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(1f, 1f);
                t.rectTransform.pivot = new Vector2(1f, 1f);
                t.rectTransform.sizeDelta = new Vector2(700f, 44f);
                // The mark tag draws a padded, translucent box behind the line of text.
                t.text = "<mark=#0A0300CC padding=\"14,14,4,4\">" + _pending.Dequeue() + "</mark>";
                // Inserting at 0 pushes every older entry down one row.
                _entries.Insert(0, new Entry { Text = t, Born = Time.unscaledTime });
            }

            // Lifetime is clamped to at least 1 second, so the 0.6-second fade always fits inside
            // it.
            float life = Mathf.Max(1f, CombatStats.KillFeedSeconds.Value);
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var en = _entries[i];
                float age = Time.unscaledTime - en.Born;
                // Removing every entry at index 5 or higher caps the feed at five rows.
                if (age > life || i >= 5)
                {
                    Destroy(en.Text.gameObject);
                    _entries.RemoveAt(i);
                    continue;
                }
                // slide in from the right, settle to its row, fade at the end
                float slide = Mathf.Clamp01(age / 0.15f);
                // The fade starts 0.6 seconds before the end of life. With life 4 and age 3.7,
                // (3.7 − 3.4) / 0.6 = 0.5, so alpha is 0.5.
                float fade = 1f - Mathf.Clamp01((age - (life - 0.6f)) / 0.6f);
                en.Text.alpha = fade;
                // At age 0 the target sits 120 units to the right and reaches x = 0 by 0.15
                // seconds. Each row is 50 units below the one above it.
                var target = new Vector2((1f - slide) * 120f, -i * 50f);
                // Eases towards the target; at 60 fps the step is about 0.3 of the remaining
                // distance each frame, capped at 1 on slow frames.
                en.Text.rectTransform.anchoredPosition = Vector2.Lerp(en.Text.rectTransform.anchoredPosition, target,
                    Mathf.Min(1f, Time.unscaledDeltaTime * 18f));
                // A new entry snaps straight to its target, rather than easing in from where it
                // was created.
                if (age < 0.02f) en.Text.rectTransform.anchoredPosition = target;
            }
        }

        /// <summary>
        /// Sorts by damage, highest first, and breaks ties by lower player index; for example
        /// damage 50@2, 80@0, 50@1 orders as 0, 1, 2.
        /// </summary>
        private static readonly System.Comparison<KeyValuePair<int, CombatStats.Row>> WorstDamage =
            (a, b) => b.Value.Damage != a.Value.Damage ? b.Value.Damage.CompareTo(a.Value.Damage) : a.Key.CompareTo(b.Key);

        private void UpdateScore()
        {
            // The scoreboard shows while the key is held, or until the ShowScoreUntil time passes,
            // and only when the scoreboard option is on.
            bool show = CombatStats.ScoreOn.Value && (CombatOverlay.ScoreKeyHeld() || Time.unscaledTime < CombatOverlay.ShowScoreUntil);
            if (_scorePanel.gameObject.activeSelf != show)
                _scorePanel.gameObject.SetActive(show);
            if (!show) return;

            // build the row set: everyone with combat history, plus every controlled or dead player
            var rows = new List<KeyValuePair<int, CombatStats.Row>>(CombatStats.Shown);
            var round = StartOfRound.Instance;
            if (round != null && round.allPlayerScripts != null)
            {
                for (int i = 0; i < round.allPlayerScripts.Length; i++)
                {
                    var p = round.allPlayerScripts[i];
                    // Skips empty slots and players who are neither controlled nor dead.
                    if (p == null || (!p.isPlayerControlled && !p.isPlayerDead)) continue;
                    if (CombatStats.Shown.ContainsKey(i)) continue;
                    // Adds a zeroed row, so the player appears with 0 in every column.
                    rows.Add(new KeyValuePair<int, CombatStats.Row>(i, new CombatStats.Row()));
                }
            }
            rows.Sort(WorstDamage);

            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            _scoreTitle.text = "DAMAGE REPORT";

            var sb = new StringBuilder();
            // Column headers sit at 50, 63, 76 and 89 percent of the width; the rows below use the
            // same pos stops.
            sb.Append("<color=").Append(DimHex).Append("><size=80%>EMPLOYEE<pos=50%>DMG<pos=63%>KILLS<pos=76%>CRITS<pos=89%>HITS</size></color>\n");
            // This line appears only when no recorded stats and no qualifying players exist.
            if (rows.Count == 0) sb.Append("<color=").Append(DimHex).Append(">No hostiles damaged yet.</color>");

            int rank = 0;
            foreach (var kv in rows)
            {
                rank++;
                var p = CombatStats.PlayerAt(kv.Key);
                // Falls back to a 1-based label, so index 0 shows as "Player 1".
                string name = p != null && !string.IsNullOrEmpty(p.playerUsername) ? p.playerUsername : "Player " + (kv.Key + 1);
                name = Escape(name);
                // Names are cut to 16 characters so they do not run into the DMG column at 50%.
                if (name.Length > 16) name = name.Substring(0, 16);
                // The local player's row is drawn in amber, and everyone else's in orange.
                bool isLocal = p != null && p == local;
                string col = isLocal ? AmberHex : OrangeHex;
                sb.Append("<color=").Append(col).Append('>').Append(rank).Append(". ").Append(name)
                  .Append("<pos=50%>").Append(kv.Value.Damage)
                  .Append("<pos=63%>").Append(kv.Value.Kills)
                  .Append("<pos=76%>").Append(kv.Value.Crits)
                  .Append("<pos=89%>").Append(kv.Value.Hits)
                  .Append("</color>\n");
            }
            _scoreBody.text = sb.ToString();

            // The panel height grows with the row count plus the header line, with room for at
            // least two lines. For example, 3 rows give 80 + 4 × 36 + 10 = 234, and 0 rows give 80
            // + 72 + 10 = 162.
            float height = 80f + Mathf.Max(2, rows.Count + 1) * 36f + 10f;
            _scorePanel.sizeDelta = new Vector2(840f, height);
        }
    }
}

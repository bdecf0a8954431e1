/*
 * Supports the M1911 item with helper components: part materials built from the loaded model data,
 * an on-screen crosshair with ammo readout, and removal of one inventory slot. PaintOnStart calls
 * PartMaterial.ApplyAll when an object starts, which gives every PartMaterial renderer a shared
 * material from a static per-index cache. Reticle reads the local player's held M1911Item on each
 * repaint and turns its kick, reload and crit times into crosshair spread and flash colours, then
 * draws the ammo counter. SafeSlots.Remove clears one slot's hold state, HUD icon and network
 * object, then sends the slot destroy RPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using LethalLib.Modules;
using HarmonyLib;
using GameNetcodeStuff;
using UnityEngine.InputSystem;

namespace M1911Mod
{
    /// <summary>
    /// Empty component with no members of its own; it only gives a GameObject a MonoBehaviour.
    /// </summary>
    internal class CoroutineHost : MonoBehaviour
    {
    }

    // Applies the correct per-part material (& its own texture) when each
    // pooled instance is created.
    internal class PaintOnStart : MonoBehaviour
    {
        void Start()
        {
            // A failure while painting is logged as a warning and does not stop the object's
            // Start.
            try { PartMaterial.ApplyAll(gameObject); }
            catch (Exception e) { Plugin.Log.LogWarning("M1911 mag paint: " + e.Message); }
        }
    }
    internal class PartMaterial : MonoBehaviour
    {
        /// <summary>
        /// Selects an entry of Plugin.Model.Materials; Get clamps it into range.
        /// </summary>
        public int Index;
        /// <summary>
        /// Shared across all instances, so every part with the same Index gets the very same
        /// Material object.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Material> Cache = new System.Collections.Generic.Dictionary<int, Material>();
        /// <summary>
        /// Read only when an index is first built; indices already cached keep whatever base they
        /// were built from.
        /// </summary>
        internal static Material Template;
        internal static bool Ready;

        internal static void ApplyAll(GameObject prefab)
        {
            if (prefab == null) return;
            // Passing true also finds parts on inactive children.
            var parts = prefab.GetComponentsInChildren<PartMaterial>(true);
            foreach (var pm in parts)
            {
                var mr = pm.GetComponent<MeshRenderer>();
                // Assigning sharedMaterial keeps Unity from making a per-renderer copy.
                if (mr != null) mr.sharedMaterial = Get(pm.Index, Template);
            }
        }
        private static Material Get(int index, Material template)
        {
            Material m;
            // A destroyed Unity material compares equal to null, so a cache entry that was
            // destroyed is rebuilt rather than returned.
            if (Cache.TryGetValue(index, out m) && m != null) return m;
            // Out-of-range indices fall back to the nearest end: with 3 materials, index 5 uses
            // entry 2 and index -1 uses entry 0.
            Bapm.Mat src = Plugin.Model.Materials[Mathf.Clamp(index, 0, Plugin.Model.Materials.Count - 1)];
            if (template != null)
                m = new Material(template);   // clone the working mod pistol's own HDRP material
            else
                m = new Material(Shader.Find("HDRP/Lit"));
            m.name = "M1911_" + src.Name;
            // Clears every map the cloned template may carry, so only the model's own texture, if
            // any, shows; the keywords are turned off to match.
            string[] none = new[] { "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap", "_BentNormalMap", "_BaseColorMap" };
            foreach (string pr in none) if (m.HasProperty(pr)) m.SetTexture(pr, null);
            m.DisableKeyword("_NORMALMAP"); m.DisableKeyword("_MASKMAP"); m.DisableKeyword("_DETAIL_MAP");
            // A texture index outside the model's list leaves no base map, so the part shows its
            // flat colour alone.
            if (src.Texture >= 0 && src.Texture < Plugin.Model.Textures.Count && m.HasProperty("_BaseColorMap"))
                m.SetTexture("_BaseColorMap", Plugin.Model.Textures[src.Texture]);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", src.Color);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", src.Metallic);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", src.Smoothness);
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
            // Lets HDRP bring the material's keywords in line with the changed properties; any
            // exception is ignored.
            try { HDMaterial.ValidateMaterial(m); } catch { }
            // Keeps the cached material alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(m);
            Cache[index] = m;
            Plugin.Log.LogInfo("M1911 material " + m.name + ": shader=" + m.shader.name + " color=" + (m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor").ToString() : "n/a") + " texture=" + (m.HasProperty("_BaseColorMap") && m.GetTexture("_BaseColorMap") != null));
            return m;
        }
    }
    internal class Reticle : MonoBehaviour
    {
        static Texture2D _white;
        static Texture2D _glow;
        /// <summary>
        /// Current crosshair spread in 1080p-scaled units, eased toward a target each repaint.
        /// </summary>
        float _spread;
        Vector3 _lastPos;
        static GUIStyle _big;
        static GUIStyle _small;
        void OnGUI()
        {
            try
            {
                if (!Plugin.ReticleOn.Value) return;
                PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (me == null || me.isPlayerDead || me.inTerminalMenu || me.isTypingChat ||
                    (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen)) return;
                var gun = me.currentlyHeldObjectServer as M1911Item;
                if (gun == null || gun.isPocketed) return; // tucking animation: reticle gone
                // OnGUI runs for layout and repaint events alike; returning on everything but
                // Repaint keeps the speed sample and easing to once per frame.
                if (Event.current.type != EventType.Repaint) return;
                if (_white == null) { _white = new Texture2D(1, 1); _white.SetPixel(0, 0, Color.white); _white.Apply(); }

                // Scales all sizes to a 1080-line screen: at 1440 lines and size 1, u is about
                // 1.33.
                float u = Screen.height / 1080f * Mathf.Clamp(Plugin.ReticleSize.Value, 0.3f, 3f);
                float spd = (me.transform.position - _lastPos).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
                _lastPos = me.transform.position;
                // Kick fades linearly over 0.3 s: 0.15 s after a shot it is 0.5, adding 5 to the
                // target.
                float kick = gun.KickTime >= 0 ? Mathf.Clamp01(1f - (Time.time - gun.KickTime) / 0.3f) : 0f;
                // Moving at 3 units/s adds 3 (capped at 6 from 6 units/s), kick adds up to 10, and
                // reloading adds 8; 3 + 5 + 8 gives 16.
                float target = Mathf.Clamp01(spd / 6f) * 6f + kick * 10f + (gun.ReloadK >= 0 ? 8f : 0f);
                // At 60 fps the step is about 0.23 of the remaining distance per frame.
                _spread = Mathf.Lerp(_spread, target, Time.deltaTime * 14f);
                Color col = Plugin.ReticleColorV;
                if (gun.ReloadK >= 0) col.a *= 0.4f;
                // UI Flash: bright -> orange (buildup) or -> scarlet at max mult (focused)
                float el = Mathf.Clamp01(1f - (Time.time - gun.CritTime) / 0.45f);
                bool focused = gun.CritLevel >= Plugin.MultMax.Value;
                Color focusC = focused ? new Color(1f, 0.25f, 0.10f) : new Color(1f, 0.72f, 0.18f);
                if (el > 0f) col = Color.Lerp(col, new Color(focusC.r, focusC.g, focusC.b, 1f), el);
                Vector2 m = new Vector2(Screen.width / 2f, Screen.height / 2f);
                // With spread 0 and u 1, each arm starts 5 units from centre and is 7 long and 2
                // thick; thickness never drops below 1 pixel.
                float gap = (5f + _spread) * u, len = 7f * u, th = Mathf.Max(1f, 2f * u);
                Color bk = GUI.color;
                if (el > 0f) DrawGlow(m, gap, len, th, u, focusC, el * (focused ? 1f : 0.75f));
                // Draws the bars first in translucent black, grown by 1 on every side, then the
                // coloured bars on top at their exact size, giving a dark outline.
                GUI.color = new Color(0, 0, 0, col.a * 0.55f);
                Draw(m, gap, len, th, 1f);
                GUI.color = col;
                Draw(m, gap, len, th, 0f);
                GUI.DrawTexture(new Rect(m.x - th / 2f, m.y - th / 2f, th, th), _white); // center dot
                GUI.color = bk;
                DrawAmmo(me, gun);
            }
            catch { }
        }
        static void DrawAmmo(PlayerControllerB me, M1911Item gun)
        {
            if (!Plugin.AmmoCounterOn.Value) return;
            float s = Screen.height / 1080f;
            if (_big == null)
            {
                _big = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold };
                _small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold };
            }
            _big.fontSize = Mathf.RoundToInt(46 * s);
            _small.fontSize = Mathf.RoundToInt(22 * s);
            int mags = 0;
            int res = AmmoReserve.Get(me);
            // A slot counts as a magazine when M1911Mag.RoundsIn gives zero or more, so empty
            // magazines are counted too.
            foreach (var s0 in me.ItemSlots) if (M1911Mag.RoundsIn(s0) >= 0) mags++;
            if (M1911Mag.RoundsIn(me.ItemOnlySlot) >= 0) mags++;
            Color orange = new Color(0.996f, 0.427f, 0.051f);
            Color muted = new Color(0.62f, 0.25f, 0.04f);
            // Shows e.g. "7 / 8"; negative ammo shows as 0 and the capacity never below 1.
            string main = gun.Jammed ? "JAM" : Mathf.Max(0, gun.ammo) + " / " + Mathf.Max(1, Plugin.MagSize.Value);
            // Both lines are placed from the bottom-right corner in 1080-scaled units and
            // right-aligned inside their boxes.
            Rect main0 = new Rect(Screen.width - 460 * s, Screen.height - 200 * s, 400 * s, 60 * s);
            Rect sub = new Rect(Screen.width - 460 * s, Screen.height - 146 * s, 400 * s, 30 * s);
            Shadow(main0, main, _big, (gun.ammo <= 0 || gun.Jammed) ? new Color(1f, 0.23f, 0.16f) : orange);
            // E.g. "RESERVE 24  +1 MAG", or "+2 MAGS"; with no magazines only the reserve is
            // shown.
            string line2 = "RESERVE " + res + (mags > 0 ? "  +" + mags + (mags == 1 ? " MAG" : " MAGS") : "");
            Shadow(sub, line2, _small, (res <= 0 && mags == 0) ? new Color(1f, 0.23f, 0.16f) : muted);
        }
        /// <summary>
        /// Draws black text 2 pixels down-right, then the coloured text; the style is left holding
        /// colour c.
        /// </summary>
        static void Shadow(Rect r, string text, GUIStyle st, Color c)
        {
            st.normal.textColor = new Color(0, 0, 0, 0.7f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, st);
            st.normal.textColor = c;
            GUI.Label(r, text, st);
        }
        static void DrawGlow(Vector2 m, float gap, float len, float th, float u, Color col, float k)
        {
            // Four layers grown by 8.8u, 6.6u, 4.4u and 2.2u, each at alpha 0.13×k, so the overlap
            // brightens toward the bars.
            for (int i = 4; i >= 1; i--)
            {
                float o = i * 2.2f * u;
                GUI.color = new Color(col.r, col.g, col.b, 0.13f * k);
                Draw(m, gap, len, th, o);
            }
            if (_glow == null)
            {
                // Built once: a radial falloff whose alpha is (1 − distance/32)², opaque at the
                // centre and clear at the edge.
                _glow = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                    {
                        float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32f, 32f)) / 32f;
                        float a = Mathf.Clamp01(1f - d);
                        a = a * a;
                        _glow.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                _glow.Apply();
            }
            // Sizes the soft halo to 1.6 times the crosshair's reach (gap plus arm length).
            float R = (gap + len) * 1.6f;
            GUI.color = new Color(col.r, col.g, col.b, 0.45f * k);
            GUI.DrawTexture(new Rect(m.x - R, m.y - R, R * 2, R * 2), _glow);
        }
        /// <summary>
        /// Draws the right, left, lower and upper arms, each grown by o on every side.
        /// </summary>
        static void Draw(Vector2 m, float gap, float len, float th, float o)
        {
            GUI.DrawTexture(new Rect(m.x + gap - o, m.y - th / 2f - o, len + 2 * o, th + 2 * o), _white);
            GUI.DrawTexture(new Rect(m.x - gap - len - o, m.y - th / 2f - o, len + 2 * o, th + 2 * o), _white);
            GUI.DrawTexture(new Rect(m.x - th / 2f - o, m.y + gap - o, th + 2 * o, len + 2 * o), _white);
            GUI.DrawTexture(new Rect(m.x - th / 2f - o, m.y - gap - len - o, th + 2 * o, len + 2 * o), _white);
        }
    }
    // Removes a slot without disturbing other slots (stock DestroyItemInSlot
    // shifts every later slot's items down).
    internal static class SafeSlots
    {
        internal static void Remove(PlayerControllerB p, int slot)
        {
            // A null player, missing slot array, out-of-range slot or empty slot leaves everything
            // untouched.
            if (p == null || p.ItemSlots == null || slot < 0 || slot >= p.ItemSlots.Length) return;
            GrabbableObject item = p.ItemSlots[slot];
            if (item == null) return;
            // Takes back the item's weight above 1, the base value, and keeps the result within 1
            // to 10: a weight of 1.05 subtracts 0.05.
            try { if (item.itemProperties != null) p.carryWeight = Mathf.Clamp(p.carryWeight - (item.itemProperties.weight - 1f), 1f, 10f); } catch { }
            // displacing the held item clears hold state;
            // without this the body stays wedged in "holding item" anims
            if (p.isHoldingObject && p.currentItemSlot == slot)
            {
                p.isHoldingObject = false;
                p.twoHanded = false;
                p.activatingItem = false;
                try { p.playerBodyAnimator.SetBool("cancelHolding", true); p.playerBodyAnimator.SetTrigger("Throw"); } catch { }
                try
                {
                    ((Behaviour)HUDManager.Instance.holdingTwoHandedItem).enabled = false;
                    HUDManager.Instance.ClearControlTips();
                }
                catch { }
            }
            // turn the empty slot's HUD icon off;
            // without this a slot holding a mag keeps a stale ghost icon
            try
            {
                Image[] icons = HUDManager.Instance != null ? HUDManager.Instance.itemSlotIcons : null;
                if (icons != null && slot < icons.Length && icons[slot] != null) icons[slot].enabled = false;
            }
            catch { }
            // For the held item, the grab-animation flag is cleared through a method looked up by
            // name, which is skipped if not found, and the item is discarded on this client.
            if (p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer == item)
            {
                try { AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool")?.Invoke(p, new object[] { false, item }); } catch { }
                try { item.DiscardItemOnClient(); } catch { }
                p.currentlyHeldObjectServer = null;
            }
            // The slot is emptied locally before the despawn and RPC.
            p.ItemSlots[slot] = null;
            try
            {
                // Only the server despawns, passing true so the object is destroyed as well.
                if (p.IsServer && item.NetworkObject != null && item.NetworkObject.IsSpawned) item.NetworkObject.Despawn(true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mag despawn: " + e.Message); }
            // Called from any client or server; a failure is logged rather than thrown.
            try { p.DestroyItemInSlotServerRpc(slot); }
            catch (Exception e) { Plugin.Log.LogWarning("Mag sync: " + e.Message); }
        }
    }
}

/*
 * Tracks which player avatars are protected and, for the local player, turns that into HUD
 * feedback and HP restoration. SetProtected records a per-avatar expiry 1.5 seconds ahead, keyed
 * by instance ID, and lazily creates one persistent overlay object whose Update drives the rest.
 * Each frame, RestoreOwnHp heals back HP the local protected avatar lost since the previous frame.
 * While the local player counts as protected, ApplyHud re-tints the HUD health graphics and places
 * a shield badge at most every 0.1 seconds, and RestoreHud puts the original colors back once
 * protection lapses. DefenseGuard reads IsProtectedAvatar to cap incoming damage.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace DronesMod
{
    /// <summary>
    /// Client-side overlay: while the local player is protected, the HUD health display
    /// is tinted blue with a shield icon beside the HP number, and HP lost meanwhile
    /// is healed back. Lives on its own persistent game object.
    /// </summary>
    public class DefenseHudOverlay : MonoBehaviour
    {
        public static float ShieldOffsetX = 8f;   // shield center X offset from the right edge of HP text, px (>0 = right)
        public static float ShieldOffsetY = 0f;   // shield vertical offset from the HP text center, px
        public static float ShieldScale = 0.7f;   // shield icon scale (1 = 64px)
        /// <summary>
        /// Expiry times are in Time.time seconds, and an entry counts only until its time has
        /// passed. SetProtected(p, true) must therefore be repeated within 1.5 seconds to keep p
        /// protected.
        /// </summary>
        private static readonly Dictionary<int, float> protectedUntil = new Dictionary<int, float>();
        private static DefenseHudOverlay instance;
        private struct GraphicState { public Graphic graphic; public Color origColor; }
        private static Texture2D shieldTex;

        private readonly List<GraphicState> tintedGraphics = new List<GraphicState>();
        private GameObject shieldBadgeGo;
        private RawImage shieldBadgeImg;
        private int lastHp = -1;
        private bool hudApplied;
        private float nextScan;

        public static bool IsProtectedAvatar(PlayerAvatar p)
        {
            if (p == null) return false;
            float until;
            return protectedUntil.TryGetValue(p.GetInstanceID(), out until) && until >= Time.time;
        }

        public static void SetProtected(PlayerAvatar p, bool active)
        {
            if (p == null) return;
            int key = p.GetInstanceID();
            if (active) protectedUntil[key] = Time.time + 1.5f;
            else protectedUntil.Remove(key);
            EnsureInstance();
        }

        private static void EnsureInstance()
        {
            if (instance != null) return;
            GameObject go = new GameObject("DefenseDroneHudOverlay");
            // DontDestroyOnLoad keeps the overlay alive across scene loads, so the static instance
            // stays valid.
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<DefenseHudOverlay>();
        }

        private static bool IsLocalPlayerProtected()
        {
            // Expired entries are removed first; then the method looks for a protected avatar that
            // IsLocalAvatar accepts.
            if (protectedUntil.Count == 0) return false;
            float now = Time.time;
            List<int> expired = new List<int>();
            foreach (KeyValuePair<int, float> kv in protectedUntil)
                if (kv.Value < now) expired.Add(kv.Key);
            for (int i = 0; i < expired.Count; i++) protectedUntil.Remove(expired[i]);
            if (protectedUntil.Count == 0) return false;
            bool hasLocal = false;
            PlayerAvatar[] avatars = UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None);
            for (int i = 0; i < avatars.Length; i++)
            {
                PlayerAvatar p = avatars[i];
                if (p == null) continue;
                if (!protectedUntil.ContainsKey(p.GetInstanceID())) continue;
                if (IsLocalAvatar(p)) { hasLocal = true; break; }
            }
            if (!hasLocal)
            {
                // Outside a Photon room, any remaining protected entry is taken to mean the local
                // player. If the Photon check throws, singlePlayer stays false.
                bool singlePlayer = false;
                try { singlePlayer = !Photon.Pun.PhotonNetwork.InRoom; } catch { }
                if (singlePlayer && protectedUntil.Count > 0) hasLocal = true;
            }
            return hasLocal;
        }

        /// <summary>
        /// Asks MpNet.ViewOf for the avatar's PhotonView first, then falls back to a photonView
        /// field read by reflection. IsMine on whichever view is found decides, and an avatar with
        /// neither is treated as not local.
        /// </summary>
        private static bool IsLocalAvatar(PlayerAvatar p)
        {
            if (p == null) return false;
            try
            {
                Photon.Pun.PhotonView pv = MpNet.ViewOf(p);
                if (pv != null) return pv.IsMine;
            }
            catch { }
            try
            {
                FieldInfo pvField = p.GetType().GetField("photonView", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pvField != null)
                {
                    Photon.Pun.PhotonView pv = pvField.GetValue(p) as Photon.Pun.PhotonView;
                    if (pv != null) return pv.IsMine;
                }
            }
            catch { }
            return false;
        }

        private static Texture2D GetShieldTexture()
        {
            // The texture is built once and cached in the static field, the fallback included.
            if (shieldTex != null) return shieldTex;
            try
            {
                // Loads the embedded def_shield.png resource; LoadImage resizes the 2x2
                // placeholder to the image's real size.
                using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("def_shield.png"))
                {
                    if (s != null)
                    {
                        byte[] b = new byte[s.Length];
                        s.Read(b, 0, b.Length);
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (ImageConversion.LoadImage(tex, b))
                        {
                            shieldTex = tex;
                            return shieldTex;
                        }
                    }
                }
            }
            catch { }
            // If the resource is missing or fails to decode, a fully transparent 32x32 texture is
            // used, so the badge takes up space but shows nothing.
            Texture2D fb = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                    fb.SetPixel(x, y, Color.clear);
            fb.Apply();
            shieldTex = fb;
            return shieldTex;
        }

        // Whenever the local protected player's HP is seen to drop, heal the loss back
        // through PlayerHealth.Heal so the HP returns to its previous value.
        private void RestoreOwnHp()
        {
            int hp;
            PlayerAvatar local = null;
            PlayerAvatar[] avs = UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None);
            for (int k = 0; k < avs.Length; k++)
            {
                PlayerAvatar p = avs[k];
                // Unlike IsLocalPlayerProtected, there is no offline fallback here: an avatar is
                // chosen only when IsLocalAvatar finds a PhotonView that IsMine.
                if (p == null || !IsProtectedAvatar(p) || !IsLocalAvatar(p)) continue;
                local = p;
                break;
            }
            // With no local protected avatar, lastHp resets to -1, so HP lost before the next
            // protection window is never healed.
            if (local == null) { lastHp = -1; return; }
            Component h = StunDroneLogic.FindHealthPublic(local);
            if (h == null || !StunDroneLogic.IntMemberPublic(h, "health", out hp)) return;
            // Example: lastHp 80 and hp 65 calls Heal(15, false), then rereads health so lastHp
            // holds the healed value. A drop to 0 is not healed, and the first reading after a
            // reset only records the value.
            if (lastHp >= 0 && hp < lastHp && hp > 0)
            {
                StunDroneLogic.CallMethodPublic(h, "Heal", lastHp - hp, false);
                StunDroneLogic.IntMemberPublic(h, "health", out hp);
            }
            lastHp = hp;
        }

        private void Update()
        {
            // RestoreOwnHp runs before the protection check on every frame, so lastHp keeps
            // tracking or gets reset even while the HUD is left alone.
            RestoreOwnHp();
            bool protectedNow = IsLocalPlayerProtected();
            if (!protectedNow)
            {
                if (hudApplied) RestoreHud();
                return;
            }
            // Rescanning every 0.1 seconds picks up HUD graphics created after the first pass and
            // moves the badge as the HP text changes width.
            if (!hudApplied || Time.time >= nextScan)
            {
                nextScan = Time.time + 0.1f;
                ApplyHud();
            }
        }

        /// <summary>
        /// Returns true when t or an ancestor is named Health. The walk stops at the Game Hud node,
        /// so Health objects above the HUD root are never matched.
        /// </summary>
        private static bool IsInsideHealth(Transform t)
        {
            Transform p = t;
            while (p != null)
            {
                if (p.name == "Health") return true;
                if (p.name == "Game Hud") break; // per-player HUD HP UI
                p = p.parent;
            }
            return false;
        }

        /// <summary>
        /// Matches the name only between t and the nearest Health or Game Hud ancestor, so
        /// HealthMax counts only when it sits inside the health display.
        /// </summary>
        private static bool IsInsideNamed(Transform t, string name)
        {
            Transform p = t;
            while (p != null)
            {
                if (p.name == name) return true;
                if (p.name == "Health" || p.name == "Game Hud") break;
                p = p.parent;
            }
            return false;
        }

        /// <summary>
        /// Uses any public, Bounds-typed textBounds property on the graphic, which is in the rect's
        /// local space, and converts its corners to world space. It returns false for a missing,
        /// throwing or near-empty bound, so the caller falls back to the rect corners.
        /// </summary>
        private static bool GetTextWorldBounds(Graphic g, RectTransform rt, out Vector3 a, out Vector3 b)
        {
            a = Vector3.zero; b = Vector3.zero;
            try
            {
                PropertyInfo pi = g.GetType().GetProperty("textBounds", BindingFlags.Public | BindingFlags.Instance);
                if (pi == null || pi.PropertyType != typeof(Bounds)) return false;
                Bounds bd = (Bounds)pi.GetValue(g, null);
                if (bd.size.x < 0.01f || bd.size.y < 0.01f) return false;
                a = rt.TransformPoint(bd.min);
                b = rt.TransformPoint(bd.max);
                return true;
            }
            catch { return false; }
        }

        private static RectTransform FindHealthRoot()
        {
            // Only Health objects under a Game Hud node qualify. The first match is kept unless a
            // later active one replaces an inactive candidate.
            RectTransform candidate = null;
            RectTransform[] rects = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None);
            for (int i = 0; i < rects.Length; i++)
            {
                RectTransform rt = rects[i];
                if (rt == null || rt.gameObject.name != "Health") continue;
                if (!IsUnderGameHud(rt)) continue;
                // Prefer an active one.
                if (candidate == null || (rt.gameObject.activeInHierarchy && !candidate.gameObject.activeInHierarchy))
                    candidate = rt;
            }
            return candidate;
        }

        private static bool IsUnderGameHud(Transform t)
        {
            Transform p = t;
            while (p != null) { if (p.name == "Game Hud") return true; p = p.parent; }
            return false;
        }

        private void ApplyHud()
        {
            hudApplied = true;
            Color hpTint = new Color(0.14f, 0.66f, 1.0f, 1f);
            RectTransform hpRoot = FindHealthRoot();
            bool haveText = false;
            bool maxStopped = false;
            float minX = 0f, maxX = 0f, minY = 0f, maxY = 0f;
            Vector3[] corners = new Vector3[4];

            Graphic[] graphics = UnityEngine.Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic g = graphics[i];
                if (g == null) continue;
                // The badge is a child of the health root, so it is excluded here to keep it from
                // being tinted and measured.
                if (shieldBadgeGo != null && g.transform.IsChildOf(shieldBadgeGo.transform)) continue;
                if (!IsInsideHealth(g.transform)) continue;

                bool known = false;
                for (int k = 0; k < tintedGraphics.Count; k++)
                    if (tintedGraphics[k].graphic == g) { known = true; break; }
                // The original color is stored only the first time a graphic is seen, so repeated
                // passes never record the tint as the original.
                if (!known) tintedGraphics.Add(new GraphicState { graphic = g, origColor = g.color });

                Color tint = hpTint;
                // The graphic's own alpha is kept, except that a fully transparent graphic is made
                // opaque.
                tint.a = g.color.a > 0f ? g.color.a : 1f;
                g.color = tint;

                // Every graphic above gets tinted, but only active, enabled graphics are measured,
                // and only when a health root was found.
                if (hpRoot == null || !g.gameObject.activeInHierarchy || !g.enabled) continue;
                bool isMax = IsInsideNamed(g.transform, "HealthMax");
                if (!isMax && maxStopped) continue;

                // From the first "HealthMax" graphic on, the bounds are measured on "HealthMax" only.
                if (isMax && !maxStopped)
                {
                    // Graphics measured before this point are discarded and later non-HealthMax
                    // ones are skipped. If any HealthMax graphic exists, the bounds therefore
                    // cover only those, whatever order FindObjectsByType returns.
                    haveText = false; maxStopped = true;
                }

                RectTransform rt = g.rectTransform;
                if (rt == null) continue;
                Vector3 wa, wb;
                // Text glyph ink bounds (tight around the actual digits, not the FontSize heights).
                if (!GetTextWorldBounds(g, rt, out wa, out wb))
                {
                    rt.GetWorldCorners(corners);
                    // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
                    // indices 0 and 2 are opposite corners.
                    wa = corners[0]; wb = corners[2];
                }
                // Bounds are taken in the health root's local space, the same space the badge's
                // localPosition uses later.
                Vector3 la = hpRoot.InverseTransformPoint(wa), lb = hpRoot.InverseTransformPoint(wb);
                float x0 = Mathf.Min(la.x, lb.x), x1 = Mathf.Max(la.x, lb.x);
                float y0 = Mathf.Min(la.y, lb.y), y1 = Mathf.Max(la.y, lb.y);
                if (x1 - x0 < 0.01f || y1 - y0 < 0.01f) continue;
                if (!haveText)
                {
                    minX = x0; maxX = x1; minY = y0; maxY = y1; haveText = true;
                }
                else
                {
                    if (x0 < minX) minX = x0;
                    if (x1 > maxX) maxX = x1;
                    if (y0 < minY) minY = y0;
                    if (y1 > maxY) maxY = y1;
                }
            }

            if (hpRoot == null) return;
            // Badge sits just right of the measured text; X/Y offsets are set in one place.
            Vector2 badgeLocal = haveText
                ? new Vector2(maxX + ShieldOffsetX, (minY + maxY) * 0.5f + ShieldOffsetY)
                : new Vector2(ShieldOffsetX, ShieldOffsetY);
            // Example: text reaching x 50 and spanning y -10 to 10 puts the badge at (58, 0), with
            // a size of 64 × 0.7 = 44.8 px.
            EnsureShieldBadge(hpRoot, badgeLocal, 64f * ShieldScale);
        }

        private void EnsureShieldBadge(RectTransform healthRoot, Vector2 localPos, float size)
        {
            if (shieldBadgeGo == null)
            {
                shieldBadgeGo = new GameObject("DefenseDroneShieldIcon", typeof(RectTransform));
                shieldBadgeImg = shieldBadgeGo.AddComponent<RawImage>();
                shieldBadgeImg.raycastTarget = false;
            }
            RectTransform srt = shieldBadgeGo.GetComponent<RectTransform>();
            if (srt.parent != healthRoot)
            {
                srt.SetParent(healthRoot, false);
                // The badge takes the health root's layer, so layer-based culling treats it like
                // the rest of the health display.
                shieldBadgeGo.layer = healthRoot.gameObject.layer;
            }
            shieldBadgeGo.SetActive(true);
            shieldBadgeImg.enabled = true;
            shieldBadgeImg.texture = GetShieldTexture();
            shieldBadgeImg.color = Color.white;
            srt.anchorMin = new Vector2(0.5f, 0.5f);
            srt.anchorMax = new Vector2(0.5f, 0.5f);
            // The left-middle pivot makes localPos the badge's left edge at its vertical center,
            // so the badge starts just right of the text.
            srt.pivot = new Vector2(0f, 0.5f);
            srt.localScale = Vector3.one;
            srt.localRotation = Quaternion.identity;
            srt.sizeDelta = new Vector2(size, size);
            srt.localPosition = new Vector3(localPos.x, localPos.y, 0);
            // Being the last sibling draws the badge above the other health graphics.
            srt.SetAsLastSibling();
        }

        private void RestoreHud()
        {
            // Colors go back to those recorded on first sight, and the list is cleared so the next
            // ApplyHud records fresh originals. The badge is only hidden and is reused later.
            hudApplied = false;
            for (int i = 0; i < tintedGraphics.Count; i++)
            {
                GraphicState s = tintedGraphics[i];
                if (s.graphic != null) s.graphic.color = s.origColor;
            }
            tintedGraphics.Clear();
            if (shieldBadgeGo != null) shieldBadgeGo.SetActive(false);
        }

        private void OnDisable() { RestoreHud(); }
        private void OnDestroy() { RestoreHud(); }
    }
}

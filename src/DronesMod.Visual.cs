/*
 * Draws the in-world feedback for drone effects and keeps the feather effect ticking.
 * LuckFloatText is a camera-facing money text that either rises and fades, or stays hidden while
 * the icon spins. In that second mode it then counts up with an ease-out, flashes a point light,
 * plays a sound and flies away. LuckIconPopup is a framed icon that alternates between cash and
 * fire at slowing intervals, then settles on plus or minus, timed so the text starts counting as
 * the icon lands. FeatherEnforcer is one persistent object that calls FeatherNet.Tick in both
 * FixedUpdate and LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DronesMod
{
    /// <summary>Всплывающий текст над золотом</summary>
    public class LuckFloatText : MonoBehaviour
    {
        /// <summary>
        /// Phase lengths in seconds for counting mode: count-up, fly-away after the pop hold, and
        /// flash fade-out.
        /// </summary>
        const float CountTime = 0.9f, FlyTime = 1.5f, FlashTime = 0.9f;
        /// <summary>
        /// Whole life of a static text, which rises and fades over this time.
        /// </summary>
        const float StaticLife = 2.4f;
        /// <summary>
        /// Must equal LuckIconPopup's SpinTime and LandTime: the counting text stays hidden for
        /// their sum, 2.25 s, so the count starts when the icon has landed.
        /// </summary>
        const float SpinTime = 1.5f, LandTime = 0.75f;

        /// <summary>
        /// Two meshes with the same text; shadow is a black copy set slightly offset behind main.
        /// </summary>
        TextMesh main, shadow;
        Light flash;
        Vector3 startPos;
        float t0;
        Color baseColor;
        /// <summary>
        /// counting selects the mode for the whole life of the object; soundPlayed makes the sound
        /// play only once.
        /// </summary>
        bool counting, soundPlayed;
        /// <summary>
        /// lastShown caches the displayed string so SetText skips updates that change nothing.
        /// </summary>
        string prefix, lastShown;
        /// <summary>
        /// Final count; never negative, because SpawnCount clamps amount at 0.
        /// </summary>
        int target;
        string soundName;
        bool win;

        /// <summary>Статичный текст - потом улетает</summary>
        public static void Spawn(Vector3 pos, string text, Color col, int layer)
        {
            // Static mode: no light and no sound; LateUpdate only lifts and fades it.
            LuckFloatText f = Make(pos, text, col, layer);
            f.counting = false;
        }
        /// <summary>Цифра считается с замедлением, затем вспышка и звук</summary>
        public static void SpawnCount(Vector3 pos, string prefix, int amount, Color col, int layer, string sound)
        {
            // Begins by showing the prefix plus 0; the light starts at intensity 0 and LateUpdate
            // drives it from there.
            LuckFloatText f = Make(pos, prefix + "0", col, layer);
            f.counting = true; f.prefix = prefix; f.target = Mathf.Max(0, amount); f.soundName = sound;
            GameObject fl = new GameObject("LuckFlash");
            fl.layer = layer;
            // The light is a child, so it moves with the text and is destroyed together with it.
            fl.transform.SetParent(f.transform, false);
            f.flash = fl.AddComponent<Light>();
            f.flash.type = LightType.Point;
            f.flash.color = col;
            f.flash.range = 6f;
            f.flash.intensity = 0f;
            f.flash.shadows = LightShadows.None;
        }

        private static LuckFloatText Make(Vector3 pos, string text, Color col, int layer)
        {
            GameObject go = new GameObject("LuckFloatText");
            go.layer = layer;
            go.transform.position = pos;
            LuckFloatText f = go.AddComponent<LuckFloatText>();
            f.startPos = pos;
            f.t0 = Time.time;
            f.baseColor = col;
            Font font = null;
            // Each font lookup is wrapped, so a missing built-in font moves on to the next option
            // and finally to an OS Arial.
            try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            if (font == null) { try { font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { } }
            if (font == null) font = Font.CreateDynamicFontFromOSFont("Arial", 64);
            // Shadow is created first and sits slightly right, below and behind the main text,
            // because the root faces the camera.
            f.shadow = MakeText(go.transform, font, text, Color.black, new Vector3(0.012f, -0.012f, 0.01f), layer);
            f.main = MakeText(go.transform, font, text, col, Vector3.zero, layer);
            f.lastShown = text;
            return f;
        }

        private static TextMesh MakeText(Transform parent, Font font, string text, Color col, Vector3 offset, int layer)
        {
            GameObject go = new GameObject("t");
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = offset;
            TextMesh tm = go.AddComponent<TextMesh>();
            // Font size 64 with character size 0.05 sets the glyphs' world size; both meshes share
            // these settings.
            tm.font = font; tm.text = text; tm.fontSize = 64; tm.characterSize = 0.05f;
            tm.fontStyle = FontStyle.Bold;
            tm.anchor = TextAnchor.MiddleCenter; tm.alignment = TextAlignment.Center;
            tm.color = col;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            // Uses the font's own material so the glyphs render; this step is skipped when no font
            // was found.
            if (mr != null && font != null) mr.sharedMaterial = font.material;
            return tm;
        }

        void SetText(string t)
        {
            // Unchanged text is not assigned again, so the per-frame calls during counting only
            // write when the number changes.
            if (t == lastShown) return;
            lastShown = t;
            if (main != null) main.text = t;
            if (shadow != null) shadow.text = t;
        }

        void SetAlpha(float a)
        {
            // Alpha goes onto the base color for main and onto black for shadow, so both fade
            // together.
            if (main != null) { Color c = baseColor; c.a = a; main.color = c; }
            if (shadow != null) shadow.color = new Color(0f, 0f, 0f, a);
        }

        /// <summary>Пока крутится значок - текст скрыт</summary>
        bool SpinPhase(float el, float distScale)
        {
            // Only in counting mode and only during the first SpinTime+LandTime seconds: keeps the
            // text invisible and still at its start while the icon spins.
            if (!(counting && el < SpinTime + LandTime)) return false;
            SetAlpha(0f);
            transform.position = startPos;
            transform.localScale = Vector3.one * distScale;
            return true;
        }

        private void LateUpdate()
        {
            float el = Time.time - t0;
            Camera cam = Camera.main;
            float distScale = 1f;
            if (cam != null)
            {
                transform.rotation = cam.transform.rotation;
                // Scales with camera distance so the on-screen size stays near constant: at 10 m
                // the factor is 2, clamped to 0.7..4, which are reached at 3.5 m and 20 m.
                distScale = Mathf.Clamp(Vector3.Distance(cam.transform.position, transform.position) * 0.2f, 0.7f, 4f);
            }
            if (!counting)
            {
                // Static mode: rises 1.3 units in all; the fade starts at k=0.65 (about 1.56 s)
                // and reaches 0 at k=1, when the object is destroyed.
                float k = el / StaticLife;
                if (k >= 1f) { UnityEngine.Object.Destroy(gameObject); return; }
                transform.position = startPos + Vector3.up * (k * 1.3f);
                transform.localScale = Vector3.one * distScale;
                SetAlpha(k < 0.65f ? 1f : 1f - (k - 0.65f) / 0.35f);
                return;
            }
            if (SpinPhase(el, distScale)) return;
            // From here on, el is measured from the end of the icon's landing.
            if (counting) el -= SpinTime + LandTime;
            if (el < CountTime)
            {
                float k = el / CountTime;
                // Quadratic ease-out, fast at first and slowing near the target: at k=0.5, e=0.75,
                // so a target of 200 shows 150.
                float e = 1f - (1f - k) * (1f - k);
                int cur = Mathf.RoundToInt(target * e);
                // N0 with the invariant culture groups thousands with commas, so 12345 shows as
                // 12,345.
                SetText(prefix + cur.ToString("N0", CultureInfo.InvariantCulture));
                float s = Mathf.Lerp(0.8f, 1.25f, e);
                transform.localScale = Vector3.one * distScale * s;
                // Small sideways jitter while the number counts.
                transform.position = startPos + new Vector3(Mathf.Sin(el * 90f) * 0.015f, 0f, 0f);
                SetAlpha(1f);
                // The light brightens along with the count, up to 1.5.
                if (flash != null) flash.intensity = Mathf.Lerp(0f, 1.5f, e);
                return;
            }
            // The last counting frame can stop short of the end, so the exact target is set here.
            SetText(prefix + target.ToString("N0", CultureInfo.InvariantCulture));
            if (!soundPlayed) { soundPlayed = true; StunDroneLogic.PlayLuckSoundPublic(soundName, transform.position); }
            float f = el - CountTime;
            if (flash != null)
            {
                float fk = Mathf.Clamp01(f / FlashTime);
                // The flash spikes from 1.5 to 9 within 0.08 s, then falls back toward 0 over the
                // rest of FlashTime, and is forced to 0 once FlashTime has passed.
                flash.intensity = f < 0.08f ? Mathf.Lerp(1.5f, 9f, f / 0.08f) : Mathf.Lerp(9f, 0f, (fk - 0.09f) / 0.91f);
                if (fk >= 1f) flash.intensity = 0f;
            }
            const float hold = 0.35f;
            // For 0.35 s the text stays in place and pops: scale rises from 1.25 to 1.6 within
            // 0.12 s, then returns to 1.25.
            if (f < hold)
            {
                float pop = f < 0.12f ? Mathf.Lerp(1.25f, 1.6f, f / 0.12f) : Mathf.Lerp(1.6f, 1.25f, (f - 0.12f) / (hold - 0.12f));
                transform.localScale = Vector3.one * distScale * pop;
                transform.position = startPos;
                SetAlpha(1f);
                return;
            }
            // g runs from 0 to 1 over FlyTime once the hold ends.
            float g = (f - hold) / FlyTime;
            // The object is destroyed only when the fly-away is over and the flash has faded.
            if (g >= 1f && (flash == null || flash.intensity <= 0.01f)) { UnityEngine.Object.Destroy(gameObject); return; }
            g = Mathf.Clamp01(g);
            // Accelerating rise that reaches 2.2 units at g=1; the fade starts at g=0.55.
            transform.position = startPos + Vector3.up * (g * g * 1.8f + g * 0.4f);
            transform.localScale = Vector3.one * distScale * 1.25f;
            SetAlpha(g < 0.55f ? 1f : 1f - (g - 0.55f) / 0.45f);
        }
    }

    /// <summary>Значок в рамке: сначала чередуются деньги и огонь, потом плюс или минус</summary>
    public class LuckIconPopup : MonoBehaviour
    {
        /// <summary>
        /// SpinTime and LandTime must match LuckFloatText's. FadeTime splits the landing window and
        /// also sets the length of the final fade.
        /// </summary>
        const float SpinTime = 1.5f, LandTime = 0.75f, HoldTime = 1.5f, FadeTime = 0.4f;

        /// <summary>
        /// Sprites are loaded once and shared by every popup.
        /// </summary>
        static Sprite sFrame, sCash, sFire, sPlus, sMinus;
        SpriteRenderer frame, icon;
        Transform follow;
        Vector3 fallback;
        bool win;
        bool resultShown;
        /// <summary>
        /// Flip times in seconds since spawn; startIdx picks the first sprite so that the last flip
        /// shows cash for a win and fire for a loss.
        /// </summary>
        float[] flipT;
        int startIdx;
        int flipIdx;
        float lastFlip;

        float t0;

        private static Sprite Load(string res, float size)
        {
            try
            {
                Texture2D tex = StunDroneLogic.LoadEmbeddedPublic(res);
                if (tex == null) return null;
                tex.filterMode = FilterMode.Bilinear;
                // Pixels per unit is width divided by size, so the sprite is size world units
                // wide: 0.66 for the frame, 0.4 for the icons. Any failure returns null.
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width / size);
            }
            catch { return null; }
        }

        /// <summary>следует за дроном</summary>
        public static void Spawn(Transform follow, Vector3 fallback, bool win, int layer)
        {
            if (sFrame == null) sFrame = Load("lk_frame.png", 0.66f);
            if (sCash == null) sCash = Load("lk_cash.png", 0.4f);
            if (sFire == null) sFire = Load("lk_fire.png", 0.4f);
            if (sPlus == null) sPlus = Load("lk_plus.png", 0.4f);
            if (sMinus == null) sMinus = Load("lk_minus.png", 0.4f);
            // Without all four icons no popup is made; only the frame is optional.
            if (sCash == null || sFire == null || sPlus == null || sMinus == null) return;
            GameObject go = new GameObject("LuckIconPopup");
            go.layer = layer;
            LuckIconPopup p = go.AddComponent<LuckIconPopup>();
            p.follow = follow;
            p.fallback = fallback;
            p.win = win;
            p.t0 = Time.time;
            if (sFrame != null)
            {
                GameObject fo = new GameObject("frame");
                fo.layer = layer;
                fo.transform.SetParent(go.transform, false);
                p.frame = fo.AddComponent<SpriteRenderer>();
                p.frame.sprite = sFrame;
                p.frame.sortingOrder = 99;
            }
            GameObject go2 = new GameObject("icon");
            go2.layer = layer;
            go2.transform.SetParent(go.transform, false);
            go2.transform.localPosition = new Vector3(0f, 0f, -0.01f);
            p.icon = go2.AddComponent<SpriteRenderer>();
            p.icon.sortingOrder = 100;
            // интервалы смены растут - вращение замедляется
            List<float> flips = new List<float>();
            float tt = 0f, step = 0.06f;
            // Intervals start at 0.06 s and grow by 18% each time, giving flips at about 0.06,
            // 0.131 and 0.214 s, until the running time reaches SpinTime.
            while (true) { tt += step; if (tt >= SpinTime) break; flips.Add(tt); step *= 1.18f; }
            p.flipT = flips.ToArray();
            // The double modulo keeps the result at 0 or 1 even when the left side is negative,
            // since C# % keeps the sign: for a loss with 12 flips, (1-12)%2 = -1, then +2 and %2
            // give 1.
            p.startIdx = ((((win ? 0 : 1) - p.flipT.Length) % 2) + 2) % 2;
            p.icon.sprite = (p.startIdx == 0 ? sCash : sFire);
        }

        private void LateUpdate()
        {
            float el = Time.time - t0;
            Camera cam = Camera.main;
            float distScale = 1f;
            // Floats 0.6 above the drone; if the drone is gone, it stays above the fallback point.
            Vector3 tgt = (follow != null ? follow.position + Vector3.up * 0.6f : fallback + Vector3.up * 0.6f);
            if (cam != null)
            {
                transform.rotation = cam.transform.rotation;
                distScale = Mathf.Clamp(Vector3.Distance(cam.transform.position, tgt) * 0.2f, 0.7f, 4f);
            }
            float pop = 1f, alpha = 1f;
            if (el < SpinTime)
            {
                // Applies every flip time passed since the last frame, so a slow frame cannot
                // throw the cash/fire order out of step.
                while (flipIdx < flipT.Length && el >= flipT[flipIdx])
                {
                    lastFlip = flipT[flipIdx];
                    flipIdx++;
                    icon.sprite = ((startIdx + flipIdx) % 2 == 0 ? sCash : sFire);
                }
                // Each flip pops the scale to 1.3 and eases it back to 1 over 0.1 s.
                pop = Mathf.Lerp(1.3f, 1f, Mathf.Clamp01((el - lastFlip) / 0.1f));
            }
            else if (el < SpinTime + LandTime)
            {
                float lt = el - SpinTime;
                // Landing: a 0.3 bump over the first 0.4 s, then the result icon appears with a
                // 0.4 bump over the remaining 0.35 s.
                if (lt < FadeTime) pop = 1f + 0.3f * Mathf.Sin(Mathf.Clamp01(lt / FadeTime) * Mathf.PI);
                else
                {
                    if (!resultShown) { resultShown = true; icon.sprite = win ? sPlus : sMinus; }
                    pop = 1f + 0.4f * Mathf.Sin(Mathf.Clamp01((lt - FadeTime) / (LandTime - FadeTime)) * Mathf.PI);
                }
            }
            else
            {
                // Also sets the result here, for the case where one long frame jumped past the
                // whole landing window.
                if (!resultShown) { resultShown = true; icon.sprite = win ? sPlus : sMinus; }
                float hold = el - SpinTime - LandTime;
                if (hold > HoldTime + FadeTime) { UnityEngine.Object.Destroy(gameObject); return; }
                // After 1.5 s of hold, alpha falls to 0 over 0.4 s, and then the object is
                // destroyed.
                if (hold > HoldTime) alpha = 1f - (hold - HoldTime) / FadeTime;
            }
            transform.position = tgt;
            transform.localScale = Vector3.one * distScale * pop;
            Color col = new Color(1f, 1f, 1f, alpha);
            if (icon != null) icon.color = col;
            if (frame != null) frame.color = col;
        }
    }

    /// <summary>Выполняется после остальных скриптов</summary>
    [DefaultExecutionOrder(32000)]
    public class FeatherEnforcer : MonoBehaviour
    {
        /// <summary>
        /// The one persistent instance that Ensure creates.
        /// </summary>
        static FeatherEnforcer inst;

        public static void Ensure()
        {
            // Creates the object only once and keeps it across scene loads; later calls return at
            // once.
            if (inst != null) return;
            GameObject go = new GameObject("FeatherEnforcer");
            UnityEngine.Object.DontDestroyOnLoad(go);
            inst = go.AddComponent<FeatherEnforcer>();
        }

        /// <summary>
        /// Ticks after every physics step and again after every frame's Update; the execution order
        /// of 32000 runs it after scripts with a lower order in the same phase.
        /// </summary>
        private void FixedUpdate() { FeatherNet.Tick(); }
        private void LateUpdate() { FeatherNet.Tick(); }
    }
}

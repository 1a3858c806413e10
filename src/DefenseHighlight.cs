/*
 * Shows a blue shield effect around the object it is attached to: a point light and a translucent,
 * pulsing sphere. Callers are expected to call SetActive(true) repeatedly while the effect should
 * show. SetActive re-enables the light and sphere at most every quarter second, and Update
 * switches everything off once a second passes without such a call. Restore hides the light and
 * sphere rather than destroying them, so they are reused on the next activation, and OnDestroy
 * frees the material EnsureBubble created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DronesMod
{
    public class DefenseHighlight : MonoBehaviour
    {
        private static readonly Color GlowColor = new Color(0.06f, 0.22f, 1.0f, 1f);
        private static readonly Color TintColor = new Color(0.28f, 0.48f, 1.0f, 1f);
        private static readonly Vector3 BubbleScale = new Vector3(1.7f, 2.2f, 1.7f); // shield bubble around the player
        private static readonly Color BubbleColor = new Color(0.12f, 0.40f, 1.0f, 0.22f);

        private Light auraLight;
        private GameObject bubble;
        private Material bubbleMat;
        private bool isHighlighted;
        private float nextRefresh;
        private float lastActive;
        private readonly List<MatState> states = new List<MatState>();

        private struct MatState
        {
            public Material mat;
            public bool hadEmission;
            public Color origColor;
            public bool hasColor;
            public Color origBaseColor;
            public bool hasBaseColor;
            public Color origEmission;
            public bool hasEmission;
        }

        /// <summary>
        /// Example: calls at t=10.0 and t=10.1 run Apply once, and the next Apply happens on the
        /// first call after t=10.25. Every true call still moves lastActive forward, which is what
        /// keeps Update from switching the effect off.
        /// </summary>
        public void SetActive(bool active)
        {
            if (active)
            {
                lastActive = Time.time;
                if (!(isHighlighted && Time.time <= nextRefresh))
                {
                    nextRefresh = Time.time + 0.25f;
                    Apply();
                }
                isHighlighted = true;
            }
            else if (isHighlighted)
            {
                Restore();
                isHighlighted = false;
            }
        }

        private void EnsureBubble()
        {
            if (bubble != null) return;
            // The primitive's collider is removed below, so the bubble is only visual and does not
            // block movement or raycasts.
            bubble = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            bubble.name = "DefenseDroneShieldBubble";
            Collider col = bubble.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            bubble.transform.SetParent(transform, false);
            bubble.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            bubble.transform.localScale = BubbleScale;
            Renderer r = bubble.GetComponent<Renderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Falls back through two other shaders when the built-in one is absent. The blend,
            // cull and depth-write properties are set only for the built-in shader, and ZWrite 0
            // stops the translucent sphere from writing depth over what is drawn after it.
            Shader sh = Shader.Find("Hidden/Internal-Colored");
            bool builtin = sh != null;
            if (sh == null) sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("UI/Default");
            Material m = new Material(sh);
            m.color = BubbleColor;
            if (builtin)
            {
                m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                m.SetInt("_Cull", (int)CullMode.Back);
                m.SetInt("_ZWrite", 0);
            }
            // The Transparent queue is drawn after opaque geometry, so the 0.22 alpha shows the
            // player inside.
            m.renderQueue = (int)RenderQueue.Transparent;
            r.material = m;
            bubbleMat = m;
        }

        private void Update()
        {
            // Safety: if repeated calls stop (holder changed/disconnected), clear the highlight.
            if (isHighlighted && Time.time > lastActive + 1.0f) SetActive(false);
            // The pulse swings the scale between 0.975 and 1.025 of BubbleScale, one cycle about
            // every 2.1 seconds (2π/3).
            if (bubble != null && bubble.activeSelf)
            {
                float p = 1f + 0.025f * Mathf.Sin(Time.time * 3f);
                bubble.transform.localScale = BubbleScale * p;
            }
        }

        private void Apply()
        {
            // The light is created once, as a child one unit above the pivot; after that it is
            // only enabled or disabled.
            if (auraLight == null)
            {
                GameObject lightObj = new GameObject("DefenseDroneAuraLight");
                lightObj.transform.SetParent(transform, false);
                lightObj.transform.localPosition = new Vector3(0f, 1f, 0f);
                auraLight = lightObj.AddComponent<Light>();
                auraLight.type = LightType.Point;
                auraLight.color = GlowColor;
                auraLight.range = 4.5f;
                auraLight.intensity = 2.6f;
            }
            auraLight.enabled = true;
            EnsureBubble();
            bubble.SetActive(true);
        }

        private void Restore()
        {
            if (auraLight != null) auraLight.enabled = false;
            if (bubble != null) bubble.SetActive(false);
            for (int i = 0; i < states.Count; i++)
            {
                MatState s = states[i];
                if (s.mat == null) continue;
                if (s.hasColor) s.mat.SetColor("_Color", s.origColor);
                if (s.hasBaseColor) s.mat.SetColor("_BaseColor", s.origBaseColor);
                if (s.hasEmission) s.mat.SetColor("_EmissionColor", s.origEmission);
                if (!s.hadEmission) s.mat.DisableKeyword("_EMISSION");
            }
            states.Clear();
        }

        private void OnDisable() { if (isHighlighted) { Restore(); isHighlighted = false; } }
        /// <summary>
        /// The bubble object is a child and is destroyed along with this object, but the Material
        /// made with new Material has to be destroyed explicitly.
        /// </summary>
        private void OnDestroy() { if (isHighlighted) { Restore(); isHighlighted = false; } if (bubbleMat != null) Object.Destroy(bubbleMat); }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace DronesMod
{
    // =============== STUN DRONE: grip logic ===============
    public class StunDroneLogic : MonoBehaviour
    {
        /// <summary>
        /// mode picks the stun drone's fallback skin colour and is logged. Targets come from
        /// ApplyTargeting and the beam scan.
        /// </summary>
        public enum Mode { Player, Monster }
        enum Part { Skip, Main, Other }
        const float Range=6f, MonsterStunSeconds=1.5f, PlayerStunSeconds=3f, AutoCooldown=6f;
        const BindingFlags RB=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
        public Mode mode;
        public int charge=1;
        /// <summary>
        /// Battery sizes per variant; Cap picks one. These statics are shared by every drone.
        /// </summary>
        public static int StunCharges=6, HealCharges=10, DefCharges=6;
        public static float DefBarSeconds=10f, FeatherBarSeconds=5f, DefDamageScale=0.25f;
        public static int FeatherCharges=6;
        public static float FeatherMassScale=0.1f, FeatherMaxSpeed=5f, FeatherDamping=3f;
        public static bool FeatherAlsoStun=false, FeatherFreeMonster=false;
        public static int LuckCharges=6;
        public static int LuckLossSmall=200,LuckLossBig=500;
        public static float LuckWinChance=0.3f,LuckBigThreshold=3000f,LuckMinValue=100f;
        public static bool LuckOncePerValuable=false;
        public static float LuckGainPercent=0.5f;
        public static string LuckWinSound="extraction point surplus done ding lvl4";
        public static string LuckLoseSound="extraction point alarm";
        public static float LuckSoundVolume=1f;
        static readonly Color OrangeC=new Color(1f,0.5f,0.05f,1f);
        static readonly Color GreenC=new Color(0.15f,1f,0.3f,1f);
        static readonly Color DarkBlueC=new Color(0.08f,0.28f,1f,1f);
        static readonly Color GoldC=new Color(1f,0.82f,0.1f,1f);
        static readonly Color SkyC=new Color(0.75f,1f,0.1f,1f);
        public static bool StrictBeam=true;
        public static bool ReleaseOnDetach=false;
        public static float BarSeconds=3f;
        /// <summary>
        /// Static, so shared by all lucky drones on this client.
        /// </summary>
        static readonly HashSet<int> luckRolled=new HashSet<int>();
        static readonly Dictionary<string,AudioClip> luckClips=new Dictionary<string,AudioClip>();
        public static int HealAmount=5;
        public static float HealInterval=1f;
        static HashSet<string> noStunLogged=new HashSet<string>();
        object target; float stickUntil,awakeTime; ItemAttributes[] attrs;
        float gravTimer; bool gravLogged,batLogged,torqueLogged,scriptsDone;
        Texture2D iconTex; bool iconPending; int bornFrame; bool iconLogged;
        static bool logged;
        float nextAuto, reapplyTimer; bool targetingDone; ItemDrone droneComp; bool wasAttached;
        object attachedObj, stunned; float attachStart; bool capped;
        float nextBeamLog, nextBeamFind;
        Component tumbleCache; PlayerAvatar cachedFor; bool tumbleWarned;
        float nextUnstun; bool stunWarned, stunWarned2, stunOk;
        PlayerAvatar lastDefPlayer;
        /// <summary>
        /// Never below 1, so the divisions by Cap in SyncBattery cannot divide by zero even if a
        /// charge setting is 0 or negative. The variant comes from the concrete subclass, in the
        /// order feather, luck, defense, heal, stun.
        /// </summary>
        int Cap { get { return Math.Max(1,Feather?FeatherCharges:(Luck?LuckCharges:(Defense?DefCharges:(Heal?HealCharges:StunCharges)))); } }

        void Awake()
        {
            awakeTime=Time.time;
            charge=Cap; // a new drone starts full
            CollectBatteryRenderers();
            foreach(var c in GetComponentsInChildren<MonoBehaviour>(true))
                if(c!=null && c.GetType().Name=="ItemBattery") SetNum(c,"batteryBars",Cap);
            // Feather is always Monster and heal, defense and luck are always Player. Only the
            // plain stun drone picks at random, about half each way.
            mode = Feather?Mode.Monster:((Heal||Defense||Luck) || UnityEngine.Random.value<0.5f?Mode.Player:Mode.Monster);
            Retexture(); ApplyIcon(); bornFrame=Time.frameCount; ApplyTargeting(); attrs=GetComponentsInChildren<ItemAttributes>(true); ForceName();
            Debug.Log("[StunDrone] spawned, mode="+mode+", name="+DumpName());
        }
        // display name for each variant
        string DisplayName { get { return Feather?"Feather Monster Drone":(Luck?"Lucky Drone":(Defense?"Defense Drone":(Heal?"Heal Drone":"Stun Drone"))); } }
        bool Heal { get { return this is HealDroneLogic; } }
        bool Defense { get { return this is DefenseDroneLogic; } }
        bool Luck { get { return this is LuckDroneLogic; } }
        bool Feather { get { return this is FeatherDroneLogic; } }
        void ForceName()
        {
            if(attrs==null) return;
            foreach(var a in attrs)
            {
                if(a==null) continue;
                SetStr(a,"itemName",DisplayName);
                SetStr(a,"instanceName",DisplayName);
                SetStr(a,"cachedItemName",DisplayName);
            }
        }
        /// <summary>
        /// GetStr yields "?" when a field is missing.
        /// </summary>
        string DumpName() { if(attrs==null||attrs.Length==0) return "<no ItemAttributes>"; var a=attrs[0]; return GetStr(a,"itemName")+" / "+GetStr(a,"cachedItemName"); }
        static void SetStr(object o,string name,string v) { var f=o.GetType().GetField(name,RB); if(f!=null && f.FieldType==typeof(string)) f.SetValue(o,v); }
        static string GetStr(object o,string name) { var f=o.GetType().GetField(name,RB); return f!=null?f.GetValue(o) as string:"?"; }

        // every customGravity field on the drone's scripts is set to a fixed value
        const float NormalGravity=30f;
        void ApplyGravity()
        {
            foreach(var m in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if(m==null) continue;
                for(var t=m.GetType(); t!=null && t!=typeof(MonoBehaviour); t=t.BaseType)
                    foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly))
                    {
                        // Any float field named customGravity, in any case, on any script in the
                        // drone counts.
                        if(f.FieldType!=typeof(float) || f.Name.ToLower()!="customgravity") continue;
                        float old=(float)f.GetValue(m);
                        if(!gravLogged) Debug.Log("[StunDrone] "+t.Name+"."+f.Name+": "+old+" -> "+NormalGravity);
                        // Written only when different. The log lines appear on the first pass
                        // only.
                        if(old!=NormalGravity) f.SetValue(m,NormalGravity);
                    }
            }
            gravLogged=true;
        }
        // each drone variant has its own color
        Color DroneColor { get { return Feather?SkyC:(Luck?GoldC:(Defense?DarkBlueC:(Heal?GreenC:OrangeC))); } }
        void ApplyColors()
        {
            // emission color on the non-main parts
            foreach(var r in GetComponentsInChildren<Renderer>(true))
            {
                if(r is ParticleSystemRenderer) continue;
                if(Classify(r.transform)!=Part.Other) continue;
                if(IsBatteryRenderer(r)) continue;
                // Renderer.material gives this renderer its own material instance, so tinting one
                // drone leaves others sharing the material unchanged.
                var mat=r.material;
                if(mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor",DroneColor);
            }
            // lines, lights and particles - same color everywhere
            foreach(var l in GetComponentsInChildren<Light>(true)) l.color=DroneColor;
            foreach(var lr in GetComponentsInChildren<LineRenderer>(true)) { lr.startColor=DroneColor; lr.endColor=DroneColor; }
            foreach(var ps in GetComponentsInChildren<ParticleSystem>(true)) { var m=ps.main; m.startColor=DroneColor; }
        }
        void ApplyBatteryColor()
        {
            System.Text.StringBuilder sb=new System.Text.StringBuilder("[StunDrone] battery members: ");
            foreach(var c in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if(c==null) continue;
                if(c.GetType().Name.IndexOf("Battery",StringComparison.OrdinalIgnoreCase)<0) continue;
                for(var t=c.GetType(); t!=null && t!=typeof(MonoBehaviour); t=t.BaseType)
                    foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly))
                    {
                        if(!batLogged) { object v=null; try { v=f.GetValue(c); } catch {} sb.Append(t.Name).Append('.').Append(f.Name).Append('=').Append(v).Append("; "); }
                        if(f.FieldType!=typeof(Color)) continue;
                        // Only these three Color fields on Battery* scripts are recoloured.
                        if(!( f.Name.Equals("batteryColor",StringComparison.OrdinalIgnoreCase)
                           || f.Name.Equals("batteryColorMain",StringComparison.OrdinalIgnoreCase)
                           || f.Name.Equals("batteryColorMedium",StringComparison.OrdinalIgnoreCase))) continue;
                        f.SetValue(c,DroneColor);
                    }
            }
            if(!batLogged) { batLogged=true; Debug.Log(sb.ToString()); }
        }
        // remove the constant torque - dump once so it can be verified
        void RemoveTorque()
        {
            System.Text.StringBuilder sb=new System.Text.StringBuilder("[StunDrone] torque members: ");
            foreach(var m in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if(m==null || m==this) continue; // own torqueLogged flag would be cleared too
                for(var t=m.GetType();t!=null && t!=typeof(MonoBehaviour);t=t.BaseType)
                    foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly))
                    {
                        string n=f.Name.ToLower();
                        // A field counts if "torque" or "spin" appears anywhere in its name. Only
                        // float, bool and Vector3 fields are cleared; other types are left as they
                        // are.
                        if(!n.Contains("torque") && !n.Contains("spin")) continue;
                        object v=null; try { v=f.GetValue(m); } catch {}
                        if(!torqueLogged) sb.Append(t.Name).Append('.').Append(f.Name).Append('=').Append(v).Append("; ");
                        if(f.FieldType==typeof(float)) f.SetValue(m,0f);
                        else if(f.FieldType==typeof(bool)) f.SetValue(m,false);
                        else if(f.FieldType==typeof(Vector3)) f.SetValue(m,Vector3.zero);
                    }
            }
            if(!torqueLogged) { torqueLogged=true; Debug.Log(sb.ToString()); }
        }
        // torque and spin script components themselves (not just fields) - once, shortly after spawn
        void RemoveTorqueScripts()
        {
            // The flag is set first, so this runs once even if the loop below throws.
            if(scriptsDone) return; scriptsDone=true;
            var sb=new System.Text.StringBuilder("[StunDrone] scripts on drone: ");
            foreach(var m in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if(m==null) continue;
                string typeName=m.GetType().Name;
                sb.Append(m.gameObject.name).Append(':').Append(typeName).Append("; ");
                if(m==this || typeName=="ItemDrone") continue; // the drone's own state machine - never touch
                string n=typeName.ToLower();
                // Destroy takes effect at the end of the frame.
                if(n.Contains("torque") || n.Contains("spin")) { Debug.Log("[StunDrone] removing script "+typeName+" on "+m.gameObject.name); UnityEngine.Object.Destroy(m); }
            }
            Debug.Log(sb.ToString());
        }
        /// <summary>
        /// LateUpdate runs after every Update, so the name and battery values written here override
        /// anything set earlier in the frame. The reflection passes run at most every 0.5 s. Torque
        /// scripts go after 5 frames, and icon materials are re-applied from the fourth frame on.
        /// </summary>
        void LateUpdate() { ForceName(); SyncBattery(); TintBeams(); if(Time.frameCount>bornFrame+5) RemoveTorqueScripts(); if(Time.time>gravTimer){gravTimer=Time.time+.5f;ApplyGravity();ApplyColors();ApplyBatteryColor();ApplyDroneFieldColors();RemoveTorque();if(iconTex!=null && Time.frameCount>bornFrame+3)ApplyIconMaterial();} } // every 0.5s

        // battery renderers are kept out of retexturing and recoloring
        readonly HashSet<Renderer> batRend=new HashSet<Renderer>();
        void AddBatteryRefs(object v)
        {
            if(v==null) return;
            var ie=v as System.Collections.IEnumerable;
            // Transform enumerates its children and string its characters, so only non-Unity
            // collections are walked. Each element is followed recursively.
            if(ie!=null && !(v is string) && !(v is UnityEngine.Object)) { foreach(var o in ie) AddBatteryRefs(o); return; }
            var o2=v as UnityEngine.Object; if(o2==null) return;
            Transform tr=null;
            var rr=o2 as Renderer; if(rr!=null) { batRend.Add(rr); return; }
            var cc=o2 as Component; if(cc!=null) tr=cc.transform;
            var go=o2 as GameObject; if(go!=null) tr=go.transform;
            // never grab the drone's own parts
            if(tr==null || tr==transform || transform.IsChildOf(tr) || IsDronePartName(tr.name)) return;
            foreach(var r in tr.GetComponentsInChildren<Renderer>(true)) batRend.Add(r);
        }
        void CollectBatteryRenderers()
        {
            foreach(var m in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if(m==null || m==this) continue;
                string n=m.GetType().Name;
                if(n.IndexOf("Battery",StringComparison.OrdinalIgnoreCase)<0) continue;
                // A Battery*Visual component's renderers are excluded unless it sits on the drone
                // root or on a named drone part.
                if(n.IndexOf("Visual",StringComparison.OrdinalIgnoreCase)>=0 && m.transform!=transform && !IsDronePartName(m.transform.name))
                    foreach(var r in m.GetComponentsInChildren<Renderer>(true)) batRend.Add(r);
                for(var t=m.GetType(); t!=null && t!=typeof(MonoBehaviour); t=t.BaseType)
                    foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly))
                    {
                        // Primitive and string fields cannot reference renderers.
                        if(f.FieldType.IsPrimitive || f.FieldType==typeof(string)) continue;
                        object val=null; try { val=f.GetValue(m); } catch {}
                        AddBatteryRefs(val);
                    }
            }
            Debug.Log("[StunDrone] battery renderers excluded from retexture: "+batRend.Count);
        }
        /// <summary>
        /// Positive results are cached in batRend. The name checks cover every ancestor, even above
        /// the drone, and ignore case, so any ancestor with "bar" anywhere in its name counts. The
        /// component walk stops at the drone root.
        /// </summary>
        bool IsBatteryRenderer(Renderer r)
        {
            if(batRend.Contains(r)) return true;
            if(IsUnder(r.transform,"Battery")) return true;
            if(IsUnder(r.transform,"Bar")) return true;
            for(var t=r.transform; t!=null && t!=transform; t=t.parent)
                foreach(var c in t.GetComponents<MonoBehaviour>())
                    if(c!=null && c!=this && c.GetType().Name.IndexOf("Battery",StringComparison.OrdinalIgnoreCase)>=0)
                    { batRend.Add(r); return true; }
            return false;
        }
        static bool IsUnder(Transform t,string part)
        {
            for(var x=t; x!=null; x=x.parent) if(x.name.IndexOf(part,StringComparison.OrdinalIgnoreCase)>=0) return true;
            return false;
        }
        // color properties of a material by their type, so any property name is found
        static int[] ColorProps(Material m)
        {
            var list=new List<int>();
            var shader=m!=null?m.shader:null;
            if(shader==null) return list.ToArray();
            int n=shader.GetPropertyCount();
            // Colours are collected by property type, so every colour property is tinted whatever
            // name the shader gives it.
            for(int i=0;i<n;i++) if(shader.GetPropertyType(i)==UnityEngine.Rendering.ShaderPropertyType.Color) list.Add(Shader.PropertyToID(shader.GetPropertyName(i)));
            return list.ToArray();
        }
        static Gradient SolidGradient(Color c)
        { var g=new Gradient(); g.SetKeys(new[]{new GradientColorKey(c,0f),new GradientColorKey(c,1f)},new[]{new GradientAlphaKey(1f,0f),new GradientAlphaKey(1f,1f)}); return g; }
        // beams change color: every line, particle, trail and unclassified part on the drone
        readonly List<Renderer> beamList=new List<Renderer>();
        readonly Dictionary<Renderer,int[]> beamProps=new Dictionary<Renderer,int[]>();
        void TintBeams()
        {
            // The renderer list is rebuilt at most once a second, while tinting runs every frame.
            if(Time.time>nextBeamFind)
            {
                nextBeamFind=Time.time+1f;
                beamList.Clear();
                foreach(var r in GetComponentsInChildren<Renderer>(true))
                {
                    if(r==null) continue;
                    if(IsUnder(r.transform,"Drone Icon") || IsBatteryRenderer(r)) continue;
                    // Lines, particles, trails and any renderer not under "Drone" are tinted; icon
                    // and battery renderers never are.
                    if(r is LineRenderer || r is ParticleSystemRenderer || r is TrailRenderer || Classify(r.transform)==Part.Skip) beamList.Add(r);
                }
            }
            var c=DroneColor;
            foreach(var r in beamList)
            {
                if(r==null) continue;
                var lr=r as LineRenderer;
                // colorGradient is written as well because on a LineRenderer it replaces the start
                // and end colours.
                if(lr!=null) { lr.startColor=c; lr.endColor=c; lr.colorGradient=SolidGradient(c); }
                var mat=r.material;
                int[] props;
                // Property IDs are looked up once per renderer. Each colour keeps its previous
                // alpha.
                if(!beamProps.TryGetValue(r,out props)) { props=ColorProps(mat); beamProps[r]=props; }
                foreach(var id in props) { var prev=mat.GetColor(id); mat.SetColor(id,new Color(c.r,c.g,c.b,prev.a)); }
            }
        }
        // every Color/Gradient color field on the drone's other scripts gets the drone color
        bool fieldColorLogged;
        void ApplyDroneFieldColors()
        {
            var sb=new System.Text.StringBuilder("[StunDrone] drone color fields: ");
            foreach(var m in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if(m==null || m==this) continue;
                string typeName=m.GetType().Name;
                // ItemAttributes and battery scripts are left alone; battery colours are handled
                // in ApplyBatteryColor.
                if(typeName=="ItemAttributes" || typeName.IndexOf("Battery",StringComparison.OrdinalIgnoreCase)>=0) continue;
                if(m is UnityEngine.UI.Graphic) continue; // icon, battery text etc. keep their own colors
                for(var t=m.GetType(); t!=null && t!=typeof(MonoBehaviour); t=t.BaseType)
                    foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly))
                    {
                        string n=f.Name.ToLower();
                        if(f.FieldType==typeof(Color) && n.Contains("color")) { f.SetValue(m,DroneColor); if(!fieldColorLogged) sb.Append(typeName).Append('.').Append(f.Name).Append("; "); }
                        else if(f.FieldType==typeof(Gradient) && (n.Contains("color")||n.Contains("gradient"))) { f.SetValue(m,SolidGradient(DroneColor)); if(!fieldColorLogged) sb.Append(typeName).Append('.').Append(f.Name).Append("(gradient); "); }
                    }
            }
            if(!fieldColorLogged) { fieldColorLogged=true; Debug.Log(sb.ToString()); }
        }
        static void SetNum(object o,string name,float v)
        {
            for(var t=o.GetType(); t!=null && t!=typeof(MonoBehaviour); t=t.BaseType)
            { var f=t.GetField(name,RB|BindingFlags.DeclaredOnly); if(f==null) continue; if(f.FieldType==typeof(float)) f.SetValue(o,v); else if(f.FieldType==typeof(int)) f.SetValue(o,Mathf.RoundToInt(v)); return; }
        }
        static bool GetNum(object o,string name,out float v)
        {
            v=0f;
            for(var t=o.GetType(); t!=null && t!=typeof(MonoBehaviour); t=t.BaseType)
            { var f=t.GetField(name,RB|BindingFlags.DeclaredOnly); if(f==null) continue; if(f.FieldType==typeof(float)){v=(float)f.GetValue(o);return true;} if(f.FieldType==typeof(int)){v=(int)f.GetValue(o);return true;} return false; }
            return false;
        }
        // keeps the game's ItemBattery in step with the drone's charge
        Component batteryComp; float nextBatFind,lifeVal=-1f; int lastCharge;
        bool batteryLogged,uiDumped; int dumpedCharge=-1; float nextBatDump;
        void SyncBattery()
        {
            if(batteryComp==null)
            {
                // Searched at most once a second until found.
                if(Time.time<nextBatFind) return; nextBatFind=Time.time+1f;
                foreach(var m in GetComponentsInChildren<MonoBehaviour>(true))
                    if(m!=null && m.GetType().Name=="ItemBattery") { batteryComp=m; break; }
                if(batteryComp==null) return;
            }
            if(!batteryLogged){batteryLogged=true; Debug.Log("[StunDrone] ItemBattery found, bars="+Cap);}
            SetNum(batteryComp,"batteryBars",Cap);
            // The UI dump runs once, about 3 s after the last battery search.
            if(!uiDumped && Time.time>nextBatFind+3f && batteryLogged)
            { uiDumped=true; var sbUi=new System.Text.StringBuilder("[StunDrone] battery UI dump: ");
              foreach(var g in batteryComp.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
              { string path=g.name; var p=g.transform.parent; while(p!=null && p!=batteryComp.transform){path=p.name+"/"+path;p=p.parent;}
                sbUi.Append(path).Append(" [").Append(g.GetType().Name).Append(g.gameObject.activeInHierarchy?"":",off").Append(", ").Append(g.color).Append("]; ");} Debug.Log(sbUi.ToString()); }
            if(lifeVal<0f && Time.time<awakeTime+2f) return; // give the battery script time to initialise
            // First pass after the 2 s wait: an existing batteryLife between 0 and 100 becomes the
            // starting charge. Anything else is replaced by the life implied by the current
            // charge.
            if(lifeVal<0f)
            {
                if(GetNum(batteryComp,"batteryLife",out lifeVal) && lifeVal>=0f && lifeVal<=100f)
                {
                    // Converts the stored percentage back into bars. With Cap 6, a life of 100*5/6
                    // is 83.333, and 83.333*6/100 lands just under 5 in float maths; the added
                    // 0.001 keeps it from flooring to 4.
                    charge=Mathf.Clamp(Mathf.FloorToInt(lifeVal*Cap/100f+0.001f),0,Cap);
                    Debug.Log("[StunDrone] restored charge "+charge+"/"+Cap+" from batteryLife="+lifeVal);
                } else lifeVal=100f*charge/Cap;
                lastCharge=charge;
            }
            // A batteryLife higher than the value this script last wrote means something else
            // raised it, so the higher value is adopted and the bars are recomputed from it. The
            // 0.01 margin ignores float noise.
            if(GetNum(batteryComp,"batteryLife",out float lf) && lf>lifeVal+.01f) { lifeVal=Mathf.Min(100f,lf); charge=Mathf.Clamp(Mathf.FloorToInt(lifeVal*Cap/100f+.001f),0,Cap); }
            else if(charge<lastCharge) lifeVal=100f*charge/Cap; // drained
            else if(charge>lastCharge) lifeVal=Mathf.Max(lifeVal,100f*charge/Cap); // filled up
            // Anything from 99.5 up snaps to full, so a refill that lands a hair under 100 still
            // shows every bar.
            if(lifeVal>=99.5f) { lifeVal=100f; charge=Cap; }
            lastCharge=charge;
            // batteryLife is rewritten every frame, so a value written elsewhere only survives if
            // it is higher than this script's value.
            SetNum(batteryComp,"batteryLife",lifeVal);
            // batteryLifeInt is forced only when full.
            if(charge>=Cap) SetNum(batteryComp,"batteryLifeInt",Cap);
            // Dumps only when the charge changed, at most every 2 s.
            if(Time.time>nextBatDump && charge!=dumpedCharge) { nextBatDump=Time.time+2f; dumpedCharge=charge;
                var sb=new System.Text.StringBuilder("[StunDrone] ItemBattery dump (charge="+charge+"/"+Cap+"): ");
                for(var t=batteryComp.GetType(); t!=null && t!=typeof(MonoBehaviour); t=t.BaseType)
                    foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly)) if(f.FieldType==typeof(float)||f.FieldType==typeof(int)||f.FieldType==typeof(bool)) sb.Append(f.Name).Append('=').Append(f.GetValue(batteryComp)).Append("; ");
                Debug.Log(sb.ToString());
            }
            // the game's own drain is switched off
            for(var t=batteryComp.GetType(); t!=null && t!=typeof(MonoBehaviour); t=t.BaseType)
                foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly))
                    if(f.FieldType==typeof(float) && f.Name.ToLower().Contains("drain")) f.SetValue(batteryComp,0f);
        }

        // ----- lucky drone -----
        void LuckTick()
        { if(charge<=0 || !ToggleOn()) { luckPrev=null; return; } if(Time.time<luckLockUntil) return;
          // Reached only while charged, switched on and past the 2.5 s lock after the last roll.
          // luckPrev makes each contact roll once; it is cleared only when the drone is off, empty
          // or has no valuable. Clients without authority record the target but never roll.
          var vo=GetValuableTarget(); if(vo==null){luckPrev=null;return;} if(ReferenceEquals(vo,luckPrev)) return;
          luckPrev=vo; if(!IsAuthority()) return; LuckRoll(vo); }

        object luckPrev; float luckLockUntil;
        Component GetValuableTarget()
        {
            if(droneComp==null) return null;
            var tt=Registrar.FindType("ValuableObject"); if(tt==null) return null;
            for(var t=droneComp.GetType();t!=null && t!=typeof(MonoBehaviour);t=t.BaseType)
            {
                var tgt=t.GetField("magnetTargetPhysGrabObject",RB|BindingFlags.DeclaredOnly); if(tgt==null) continue;
                var c=tgt.GetValue(droneComp) as Component; if(c==null) return null;
                var act=t.GetField("magnetActive",RB|BindingFlags.DeclaredOnly); if(act!=null && act.FieldType==typeof(bool) && !(bool)act.GetValue(droneComp)) return null;
                return c.GetComponentInParent(tt);
            }
            return null;
        }
        void LuckRoll(Component vo)
        {
            try
            {
                int id=vo.GetInstanceID();
                // luckRolled is static and keyed by instance ID, so with LuckOncePerValuable a
                // valuable counts as played for every lucky drone on this client. IDs are added
                // even while the option is off, so switching it on also blocks valuables rolled
                // earlier.
                if(LuckOncePerValuable && luckRolled.Contains(id))
                { LuckFloatText.Spawn(FloatPos(vo),"already played",new Color(0.8f,0.8f,0.8f,1f),vo.gameObject.layer); DetachDrone(); return; }
                var f=vo.GetType().GetField("dollarValueCurrent",RB);
                if(f==null || f.FieldType!=typeof(float)) { Debug.LogWarning("[LuckyDrone] dollarValueCurrent not found"); return; }
                // A worthless valuable is skipped without spending a charge or starting the lock.
                // Because luckPrev stays set, it is not retried until the drone loses and regains
                // it.
                float old=(float)f.GetValue(vo); if(old<=0f) return;
                // The valuable is marked and locked before the outcome, so a failure further down
                // still counts as played.
                luckRolled.Add(id); luckLockUntil=Time.time+2.5f;
                bool win=UnityEngine.Random.value<LuckWinChance;
                float v;
                // Example: 1000 with LuckGainPercent 0.5 becomes 1500. A negative percent counts
                // as 0, so a win never lowers the value.
                if(win) v=old+old*Mathf.Max(0f,LuckGainPercent);
                else
                {
                    // Loss is LuckLossSmall (200) below LuckBigThreshold (3000) and LuckLossBig
                    // (500) from 3000 up.
                    int loss=old<LuckBigThreshold?LuckLossSmall:LuckLossBig;
                    // The loss never takes the value below LuckMinValue (100), and a value already
                    // under 100 stays as it was. Examples: 250 -> 100, 80 -> 80, 5000 -> 4500.
                    v=Mathf.Max(old-loss,Mathf.Min(old,LuckMinValue));
                }
                // round the result to a whole number before sending
                v=Mathf.Round(v);
                MpNet.SetValuableValue(vo,v);
                // Besides MpNet, the value also goes out through DollarValueSetRPC on the
                // valuable's PhotonView, but only when in a room.
                try { var pv=vo.GetComponentInParent<Photon.Pun.PhotonView>(); if(pv!=null && Photon.Pun.PhotonNetwork.InRoom) pv.RPC("DollarValueSetRPC",Photon.Pun.RpcTarget.All,v); } // everyone's local copy too
                catch(Exception ex) { Debug.LogWarning("[LuckyDrone] RPC: "+ex.Message); }
                // The charge is spent only after the new value has been sent; every earlier return
                // costs nothing.
                charge--;
                MpNet.BroadcastLuck(vo,this,v,Mathf.RoundToInt(Mathf.Abs(v-old)),win);
                // Detaching lets the valuable go. A later contact can roll again, subject to the
                // lock and LuckOncePerValuable.
                DetachDrone(); Debug.Log("[LuckyDrone] "+vo.name+": "+old+" -> "+v+" ("+(win?"win":"lose")+"), charge="+charge);
            }
            catch(Exception ex) { Debug.LogWarning("[LuckyDrone] roll failed: "+ex.Message); }
        }
        // floating text spawns above the real top of the valuable, not its origin point
        public static Vector3 FloatPos(Component vo)
        {
            // With no usable renderer the bounds collapse to the object's position, so the text
            // appears 0.3 m above its origin.
            var b=new Bounds(vo.transform.position,Vector3.zero); bool any=false;
            foreach(var r in vo.GetComponentsInChildren<Renderer>())
            { if(r==null || r is ParticleSystemRenderer) continue;
              if(!any){b=r.bounds;any=true;} else b.Encapsulate(r.bounds); }
            return new Vector3(b.center.x,b.max.y+0.3f,b.center.z);
        }
        public static void PlayLuckSoundPublic(string clipName,Vector3 pos) { PlayLuckSound(clipName,pos); }
        static void PlayLuckSound(string clipName,Vector3 pos)
        {
            if(string.IsNullOrEmpty(clipName) || LuckSoundVolume<=0f) return;
            try
            {
                // A missing clip is cached as null and searched for again on every call, so its
                // warning repeats. Names are matched ignoring case.
                if(!luckClips.TryGetValue(clipName,out var clip) || clip==null)
                {
                    clip=null;
                    foreach(var c in Resources.FindObjectsOfTypeAll<AudioClip>())
                        if(c!=null && string.Equals(c.name,clipName,StringComparison.OrdinalIgnoreCase)) { clip=c; break; }
                    luckClips[clipName]=clip;
                    if(clip==null) Debug.LogWarning("[LuckyDrone] audio clip not found: "+clipName);
                }
                if(clip==null) return;
                if(clip.loadState!=AudioDataLoadState.Loaded) clip.LoadAudioData(); // a clip taken from Resources may not be loaded yet
                // Volume is clamped to 0..1; zero or below returned early.
                AudioSource.PlayClipAtPoint(clip,pos,Mathf.Clamp01(LuckSoundVolume));
            }
            catch(Exception ex) { Debug.LogWarning("[LuckyDrone] sound: "+ex.Message); }
        }
        void DetachDrone()
        {
            try
            {
                var tt=Registrar.FindType("ItemToggle"); if(tt==null) return;
                var toggle=GetComponentInChildren(tt,true); if(toggle==null) toggle=GetComponentInParent(tt); if(toggle==null) return;
                // ToggleItem gets false and -1. toggleState is also written directly, so the drone
                // reads as off even when no ToggleItem method ran.
                bool ok=CallMethod(toggle,"ToggleItem",false,-1);
                for(var t=toggle.GetType();t!=null;t=t.BaseType)
                { var f=t.GetField("toggleState",RB|BindingFlags.DeclaredOnly); if(f!=null && f.FieldType==typeof(bool)) { f.SetValue(toggle,false); break; } }
                luckPrev=null; // valuable is now free - can be picked up again
                if(!ok) Debug.Log("[LuckyDrone] ToggleItem method not found, toggleState set directly");
            }
            catch(Exception ex) { Debug.LogWarning("[LuckyDrone] detach: "+ex.Message); }
        }
        static bool IsAuthority()
        {
            // Offline play, or the master client in a room, is the authority. If Photon throws,
            // this client acts as the authority.
            try { return !Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.IsMasterClient; } catch { return true; }
        }

        // ----- heal drone -----
        public static bool IntMemberPublic(object o,string name,out int v) { return IntMember(o,name,out v); }
        public static Component FindHealthPublic(PlayerAvatar p) { return FindHealth(p); }
        public static bool CallMethodPublic(object o,string name,params object[] args) { return CallMethod(o,name,args); }
        static bool IntMember(object o,string name,out int v)
        {
            v=0;
            for(var t=o.GetType();t!=null;t=t.BaseType)
            {
                var f=t.GetField(name,RB|BindingFlags.DeclaredOnly); if(f!=null && f.FieldType==typeof(int)) { v=(int)f.GetValue(o); return true; }
                var p=t.GetProperty(name,RB|BindingFlags.DeclaredOnly); if(p!=null && p.PropertyType==typeof(int) && p.CanRead && p.GetIndexParameters().Length==0)
                { try { v=(int)p.GetValue(o,null); return true; } catch { return false; } }
            }
            return false;
        }
        // the player's PlayerHealth component
        static Component FindHealth(PlayerAvatar p)
        {
            for(var t=p.GetType();t!=null && t!=typeof(MonoBehaviour);t=t.BaseType)
                foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly))
                { if(f.FieldType.Name!="PlayerHealth") continue; var c=f.GetValue(p) as Component; if(c!=null) return c; }
            return FindComp(p,"PlayerHealth");
        }
        bool NeedsHeal(PlayerAvatar p)
        {
            if(p==null) return false;
            if(BoolMember(p,"isDisabled") || BoolMember(p,"deadSet")) return false;
            var comp=FindHealth(p);
            if(comp==null) return true; // comp==null means we don't know, so never stop early
            // Healing stops once health reaches maxHealth. If either value cannot be read, it
            // continues.
            int hp,mx; if(IntMember(comp,"health",out hp) && IntMember(comp,"maxHealth",out mx)) return hp<mx;
            return true;
        }
        float nextHeal; bool healWarned;
        void HealTick()
        {
            var p=stunned as PlayerAvatar; if(p==null) return;
            // The heal timer advances before the authority check, so every client keeps the same
            // pace, but only the authority heals and spends charge.
            if(Time.time<nextHeal) return; nextHeal=Time.time+HealInterval;
            if(!IsAuthority()) return;
            if(!NeedsHeal(p)) return;
            var comp=FindHealth(p);
            if(comp==null) { if(!healWarned){healWarned=true;Debug.LogWarning("[HealDrone] PlayerHealth not found");} return; }
            // True when either overload ran without throwing: first any Heal with at least two
            // parameters, given (amount, true), then any with at least one.
            if(CallMethod(comp,"Heal",HealAmount,true) || CallMethod(comp,"Heal",HealAmount))
            {
                charge--; // a charge is used only when a heal actually happened
                Debug.Log("[HealDrone] healed "+HealAmount+" HP, charge="+charge);
            }
            else if(!healWarned) { healWarned=true; Debug.LogWarning("[HealDrone] PlayerHealth.Heal call failed"); }
        }

        // ----- targeting -----
        void ApplyTargeting()
        {
            var d=GetComponentInChildren<ItemDrone>(true); if(d==null) return;
            if(Luck) { SetBool(d,"targetValuables",true); SetBool(d,"targetNonValuables",false); SetBool(d,"targetPlayers",false); SetBool(d,"targetEnemies",false); } // lucky drone only takes valuables
            else if(Feather) // monster net: monsters only
            {
                // the drone's other behaviour components are switched off
                foreach(var m in GetComponentsInChildren<MonoBehaviour>(true))
                    if(m != null && (m.GetType().Name=="ItemDroneTorque" || m.GetType().Name=="ItemDroneZeroGravity" || m.GetType().Name=="ItemDroneFeather" || m.GetType().Name=="ItemDroneIndestructible" || m.GetType().Name=="ItemDroneBattery" || m.GetType().Name=="ItemDroneHeal"))
                        m.enabled = false;
                // The listed behaviours are disabled on the feather drone; nothing here enables
                // them again.
                SetBool(d,"targetValuables",false); SetBool(d,"targetNonValuables",false); SetBool(d,"targetPlayers",false); SetBool(d,"targetEnemies",true);
            }
            else { SetBool(d,"targetValuables",false); SetBool(d,"targetNonValuables",false); SetBool(d,"targetPlayers",true); SetBool(d,"targetEnemies",!Heal && !Defense); }
        }
        static void SetBool(object o,string name,bool v)
        {
            var f=o.GetType().GetField(name,RB); if(f!=null && f.FieldType==typeof(bool)) f.SetValue(o,v); else Debug.LogWarning("[StunDrone] field "+name+" not found");
        }

        // ----- drone icon -----
        void ApplyIcon()
        {
            iconTex = Feather?LoadEmbedded("fe_icon.png"):(Luck?LoadEmbedded("luck_icon.png"):LoadEmbedded(Defense?"def_icon.png":(Heal?"heal_icon.png":"icon.png")));
            Debug.Log("[StunDrone] icon.png embedded in DLL: "+(iconTex!=null)+(iconTex==null?"  (put tex\\3.png next to build.bat and rebuild)":""));
            if(iconTex==null) return;
            var d=GetComponentInChildren<ItemDrone>(true);
            if(d!=null) { var f=typeof(ItemDrone).GetField("droneIcon",RB); if(f!=null) f.SetValue(d,iconTex); else Debug.LogWarning("[StunDrone] field droneIcon not found"); }
            else Debug.LogWarning("[StunDrone] ItemDrone not found on prefab");
            // The ItemDrone field only holds the texture. Renderers under "Drone Icon" get it
            // three frames later from Update, and again from LateUpdate every 0.5 s.
            iconPending=true; bornFrame=Time.frameCount; // applied to the materials a few frames later
        }
        void ApplyIconMaterial()
        {
            int done=0;
            foreach(var r in GetComponentsInChildren<Renderer>(true))
            {
                bool under=false;
                for(var t=r.transform;t!=null;t=t.parent)
                    if(t.name.Replace('_',' ').Trim().StartsWith("Drone Icon")) { under=true;break; }
                if(!under) continue;
                var m=r.material;
                m.EnableKeyword("_EMISSION"); m.SetTexture("_EmissionMap",iconTex);
                if(m.HasProperty("_MainTex")) m.SetTexture("_MainTex",iconTex);
                if(m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap",iconTex);
                if(m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor",Color.white);
                if(m.HasProperty("_Color")) m.SetColor("_Color",Color.white);
                if(m.HasProperty("_BaseColor")) m.SetColor("_BaseColor",Color.white);
                done++;
            }
            if(!iconLogged) { iconLogged=true; Debug.Log("[StunDrone] icon applied to "+done+" renderer(s) named 'Drone Icon'"); }
        }

        // ----- skins -----
        void Retexture()
        {
            // Fallback order per variant: its own embedded albedo, then the shared albedo.png for
            // heal and defense, then a generated checker in the variant colour. The plain stun
            // drone's checker colour follows its random mode.
            Texture2D albedo = Feather?(LoadEmbedded("fe_albedo.png")??Procedural(new Color(0.45f,0.85f,0.95f))):(Luck?(LoadEmbedded("luck_albedo.png")??Procedural(new Color(0.95f,0.75f,0.1f))):(Defense?(LoadEmbedded("def_albedo.png")??LoadEmbedded("albedo.png")??Procedural(new Color(0.08f,0.25f,0.95f))):(Heal?(LoadEmbedded("heal_albedo.png")??LoadEmbedded("albedo.png")??Procedural(new Color(0.2f,0.8f,0.3f))):(LoadEmbedded("albedo.png")??Procedural(mode==Mode.Player?new Color(0.9f,0.55f,0.1f):new Color(0.1f,0.6f,0.8f))))));
            Texture2D glow = Feather?LoadEmbedded("fe_emission.png"):(Luck?LoadEmbedded("luck_emission.png"):(Defense?(LoadEmbedded("def_emission.png")??LoadEmbedded("emission.png")):(Heal?(LoadEmbedded("heal_emission.png")??LoadEmbedded("emission.png")):LoadEmbedded("emission.png"))));
            foreach(var r in GetComponentsInChildren<Renderer>(true))
            {
                if(IsBatteryRenderer(r)) continue; // battery keeps its own look
                var part=Classify(r.transform);
                if(!logged) Debug.Log("[StunDrone] renderer '"+r.name+"' -> "+part);
                if(part==Part.Skip) continue;
                // As with the colours, r.material gives each renderer its own copy, so the skin
                // applies to this drone only.
                var m=r.material;
                if(m.HasProperty("_MainTex")) m.SetTexture("_MainTex",albedo);
                if(m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap",albedo);
                if(part==Part.Main)
                {
                    if(m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap",null); // main part does not glow
                    m.DisableKeyword("_EMISSION");
                }
                else if(glow!=null && m.HasProperty("_EmissionMap"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetTexture("_EmissionMap",glow);
                    m.SetColor("_EmissionColor",Color.white);
                }
            }
            logged = true;
        }

        /// <summary>
        /// Walks up from the renderer, and the nearest matching ancestor wins, so an icon inside a
        /// triangle is Skip. Anything not under "Drone" is Skip: it is never retextured but is
        /// tinted as a beam.
        /// </summary>
        static Part Classify(Transform t)
        {
            for(var x=t; x!=null; x=x.parent)
            {
                string n=x.name.Replace('_',' ').Trim();
                if(n.StartsWith("Drone Icon")) return Part.Skip;       // icon stripe
                if(n.Contains("Drone Triangle") || n.Contains("Drone Pyramid")) return Part.Other;
                if(n=="Drone") return Part.Main;
            }
            return Part.Skip;
        }

        // textures embedded in the DLL as manifest resources
        static Texture2D LoadEmbedded(string name)
        {
            // The name must match the manifest resource name exactly, and a missing resource
            // returns null. LoadImage resizes the 2x2 texture to the image.
            using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if(s==null) return null;
                using(var ms=new MemoryStream())
                {
                    s.CopyTo(ms);
                    var tex=new Texture2D(2,2);
                    ImageConversion.LoadImage(tex,ms.ToArray());
                    return tex;
                }
            }
        }
        public static Texture2D LoadEmbeddedPublic(string name) { return LoadEmbedded(name); }

        static Texture2D Procedural(Color c)
        {
            var t=new Texture2D(64,64);
            // A 64x64 checker of 8-pixel squares. Every other square is the colour times 0.6,
            // which scales its alpha too.
            for(int y=0;y<64;y++) for(int x=0;x<64;x++) t.SetPixel(x,y,(x/8+y/8)%2==0?c:c*0.6f);
            t.Apply(); return t;
        }
        int lastDefHp=-1;
        void Update()
        {
            if(!targetingDone && Time.frameCount>bornFrame+2) { targetingDone=true; ApplyTargeting(); }
            if(iconPending && Time.frameCount>=bornFrame+3) { iconPending=false; ApplyIconMaterial(); }
            KeepReleasing(); // keep pushing until the player really lets go (can take more than one frame)
            if(droneComp==null) droneComp=GetComponentInChildren<ItemDrone>(true);
            // Luck returns before the grip code, so a lucky drone never holds a target, drains by
            // time or releases anything.
            if(Luck) { LuckTick(); return; } // lucky drone never stuns a monster or player
            var t=charge>0?DetectAttached():null;
            // With ReleaseOnDetach off, a gripped target stays the target after the beam moves
            // away, as long as it still exists, charge remains and the drone is on. Heal and
            // defense always follow the live scan.
            if(stunned!=null && !ReleaseOnDetach && !Heal && !Defense)
            { var sc=stunned as Component; t=(sc!=null && sc.gameObject!=null && charge>0 && ToggleOn())?stunned:null; } // keep the grip after the beam lets go
            if(capped && t==null) capped=false;
            if(capped) t=null;
            // A changed or lost target is released first, so at most one target is held at a time.
            if(stunned!=null && !ReferenceEquals(stunned,t)) { Release(stunned); stunned=null; }
            // Grabbing the target that is still being un-tumbled cancels that release, so
            // KeepReleasing does not undo the new stun.
            if(t!=null && stunned==null) { if(ReferenceEquals(relTarget,t)) relTarget=null; stunned=t; attachStart=Time.time; holdTimer=0f; drainTimer=0f; Debug.Log("[StunDrone] attached to "+t+", charge="+charge); }
            attachedObj = stunned;
            if(stunned==null) return;
            bool netHeld=Feather && FeatherNet.IsHeld(stunned as Enemy);
            var barSec=Feather?FeatherBarSeconds:(Defense?DefBarSeconds:BarSeconds);
            if(!(Heal || (Feather && !netHeld))) drainTimer+=Time.deltaTime; // time-based drain for every drone but heal; feather only while held
            // Example: the stun drone with 6 charges and 3 s bars holds for 18 s, defense with 6
            // and 10 s lasts 60 s, and feather with 6 and 5 s gives 30 s of net time.
            if((!Heal && (!Feather || netHeld)) && drainTimer>=barSec)
            {
                drainTimer=0f; charge--; Debug.Log("[StunDrone] charge="+charge);
                // At zero the target is released at once and the rest of this frame's work is
                // skipped.
                if(charge<=0) { Debug.Log("[StunDrone] charge empty, releasing "+stunned); Release(stunned); stunned=null; attachedObj=null; return; }
            }
            if(Heal) { HealTick(); return; }
            if(Defense) { var p=stunned as PlayerAvatar; if(p!=null) DefenseTick(p); return; } // skips the beam/stun machinery entirely
            var player=stunned as PlayerAvatar;
            // Players skip the 0.2 s refresh below. StunPlayer runs every frame and resets the
            // tumble override to PlayerStunSeconds each time.
            if(player!=null) { StunPlayer(player); return; }
            // Feather without stun: while the monster is outside the net, its stun timer is cut to
            // 0.05 s every 0.05 s, so the drone's grip does not leave it stunned.
            if(Feather && !FeatherAlsoStun && !netHeld && Time.time>=nextUnstun) { nextUnstun=Time.time+.05f; var en2=stunned as Enemy; if(en2!=null) ClearEnemyStun(en2); }
            // The 0.2 s refresh is well under MonsterStunSeconds (1.5 s), so the stun is renewed
            // before it can run out.
            holdTimer-=Time.deltaTime; if(holdTimer>0f) return; holdTimer=.2f; // keep the stun alive while the grip holds
            var en=stunned as Enemy;
            if(en!=null) { if(Feather){ if(netHeld || FeatherAlsoStun) FeatherNet.Lighten(en,IsAuthority()); if(FeatherAlsoStun || netHeld) StunEnemy(en); else { if(FeatherFreeMonster) FreeMonster(en); } } else StunEnemy(en); }
        }

        // hand the held monster back to the game so the drone lets go of it
        void FreeMonster(Enemy en)
        {
            try
            {
                var root=EnemyRoot(en); var tP=typeof(StatsManager).Assembly.GetType("PhysGrabObject");
                if(root!=null && tP!=null)
                    foreach(var comp in root.GetComponentsInChildren(tP,true)) CallMethod(comp,"OverrideDroneTargetDisable",MonsterStunSeconds);
                // The magnet is deactivated and its flag cleared, so the drone stops pulling the
                // monster right away.
                if(droneComp!=null && BoolMember(droneComp,"magnetActive")) { CallMethod(droneComp,"DeactivateMagnet"); SetBool(droneComp,"magnetActive",false); }
            } catch {}
        }
        public void DumpState(ManualLogSource log)
        {
            var sb=new StringBuilder();
            sb.AppendLine("==== "+DateTime.Now.ToString("HH:mm:ss")+"  mode="+mode+" charge="+charge+" stunned="+stunned+" toggleOn="+ToggleOn());
            if(droneComp==null) droneComp=GetComponentInChildren<ItemDrone>(true);
            if(droneComp!=null)
                for(var t=droneComp.GetType();t!=null && t!=typeof(MonoBehaviour);t=t.BaseType)
                    foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly))
                    { object v=null; try{v=f.GetValue(droneComp);}catch{} sb.AppendLine("  ItemDrone."+f.Name+" ("+f.FieldType.Name+") = "+(v==null?"null":v.ToString())); }
            foreach(var l in GetComponentsInChildren<LineRenderer>(true))
                sb.AppendLine("  LineRenderer "+l.name+" enabled="+l.enabled+" active="+l.gameObject.activeInHierarchy+" points="+l.positionCount+((l.positionCount>=2)?(" p0="+l.GetPosition(0)+" pN="+l.GetPosition(l.positionCount-1)+" worldSpace="+l.useWorldSpace):""));
            foreach(var tr in GetComponentsInChildren<MonoBehaviour>(true))
                if(tr!=null && tr!=this && tr!=droneComp)
                {
                    var tn=tr.GetType().Name;
                    if(tn.IndexOf("Line",StringComparison.OrdinalIgnoreCase)<0 && tn.IndexOf("Magnet",StringComparison.OrdinalIgnoreCase)<0 && tn.IndexOf("Drone",StringComparison.OrdinalIgnoreCase)<0) continue;
                    for(var t=tr.GetType();t!=null && t!=typeof(MonoBehaviour);t=t.BaseType)
                        foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly))
                        { object v=null; try{v=f.GetValue(tr);}catch{} sb.AppendLine("  "+tn+"."+f.Name+" ("+f.FieldType.Name+") = "+(v==null?"null":v.ToString())); }
                }
            // The file is appended to, so every dump adds another block.
            try { string p=Path.Combine(Paths.BepInExRootPath,"StunDrone_state.txt"); File.AppendAllText(p,sb.ToString()); log.LogInfo("State dumped: "+p);}
            catch(Exception ex) { log.LogError("State dump failed: "+ex.Message); }
        }

        object relTarget; float relUntil,relNext;
        void KeepReleasing()
        {
            // Ends 1.2 s after the release and sends at most every 0.2 s; only players are handled
            // here.
            if(relTarget==null) return; if(Time.time>relUntil) { relTarget=null; return; }
            if(Time.time<relNext) return; relNext=Time.time+0.2f;
            var p=relTarget as PlayerAvatar; if(p==null) return;
            var tm=FindTumble(p); if(tm!=null) { CallMethod(tm,"TumbleOverrideTime",0f); CallMethod(tm,"TumbleRequest",false,false); }
        }
        void OnDisable() { if(stunned!=null) { Release(stunned); stunned=null; } }
        void OnDestroy() { if(stunned!=null) { Release(stunned); stunned=null; } }

        /// <summary>
        /// Heal, luck and feather return at once, and defense only clears the shield. For the rest,
        /// the target is remembered for 1.2 s, and KeepReleasing repeats the un-tumble every 0.2 s
        /// during that time.
        /// </summary>
        void Release(object target)
        {
            if(Heal || Luck) return; // heal and luck drones never took hold of anything
            if(Feather) return; // nothing to undo for the feather drone
            if(Defense) { ClearDefense(target); return; } // just take the shield off
            relTarget=target; relUntil=Time.time+1.2f; relNext=Time.time+0.2f;
            try
            {
                var p=target as PlayerAvatar;
                if(p!=null)
                {
                    var tm=FindTumble(p);
                    if(tm!=null)
                    {
                        // undo the tumble
                        CallMethod(tm,"TumbleOverrideTime",0f); CallMethod(tm,"TumbleRequest",false,false);
                    }
                    Debug.Log("[StunDrone] released player");
                }
                var en=target as Enemy;
                if(en!=null)
                {
                    // shorten the stun timer and clear the Stunned flags so the monster wakes up
                    var st=FindStun(en);
                    if(st!=null)
                        for(var t=st.GetType();t!=null && t!=typeof(MonoBehaviour);t=t.BaseType)
                        { var f=t.GetField("stunTimer",RB|BindingFlags.DeclaredOnly); if(f!=null && f.FieldType==typeof(float)) f.SetValue(st,0.05f); }
                    foreach(var m in EnemyRoot(en).GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if(m==null) continue;
                        for(var t=m.GetType();t!=null && t!=typeof(MonoBehaviour);t=t.BaseType)
                        {
                            // Both a bool field and a writable bool property named Stunned are
                            // cleared, on every script under the enemy root.
                            var f=t.GetField("Stunned",RB|BindingFlags.DeclaredOnly); if(f!=null && f.FieldType==typeof(bool)) f.SetValue(m,false);
                            var pr=t.GetProperty("Stunned",RB|BindingFlags.DeclaredOnly); if(pr!=null && pr.PropertyType==typeof(bool) && pr.CanWrite) { try{pr.SetValue(m,false,null);}catch{} }
                        }
                    }
                    Debug.Log("[StunDrone] released enemy");
                }
            } catch(Exception ex) { Debug.LogWarning("[StunDrone] Release: "+ex.Message); }
        }
        object DetectAttached()
        {
            object target=null;
            // if the drone was switched off, nothing counts, no matter what the tracking lines still point at
            if(!ToggleOn()) return null;
            // A player who is already the target stays the target even while holding the drone.
            // The scan below skips holders, so a holder is never newly picked.
            var hp0=stunned as PlayerAvatar; if(hp0!=null && IsHolder(hp0)) return hp0;
            if(droneComp!=null)
                for(var t=droneComp.GetType();t!=null && t!=typeof(MonoBehaviour) && target==null;t=t.BaseType)
                    foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly))
                    {
                        object v=null;
                        try { v=f.GetValue(droneComp); } catch { continue; }
                        var o=v as UnityEngine.Object;
                        var list=v as IList;
                        if(o==null && list!=null) foreach(var item in list) { o=item as UnityEngine.Object; if(o!=null)break; }
                        if(o==null) continue;
                        if(o==droneComp || o==gameObject) continue;
                        Component c=(o as Component)??(o as GameObject)?.transform;
                        if(c==null) continue;
                        var pl=c.GetComponentInParent<PlayerAvatar>();
                        // If the PlayerTumble type is missing, the lookup falls back to Transform
                        // and finds no new player.
                        if(pl==null) { var tm=c.GetComponentInParent(Registrar.FindType("PlayerTumble")??typeof(Transform)); if(tm!=null) pl=tm.GetComponentInParent<PlayerAvatar>(); }
                        if(pl!=null && !IsHolder(pl)) { target=pl; if(!loggedScan){loggedScan=true;Debug.Log("[StunDrone] target field (player): ItemDrone."+f.Name);} break; }
                        var en=(Heal||Defense)?null:EnemyFrom(c);
                        if(en!=null) { target=en; if(!loggedScan){loggedScan=true;Debug.Log("[StunDrone] target field (enemy): ItemDrone."+f.Name);} break; }
                    }
            // With StrictBeam, a field reference alone is not enough: one of the drone's own lines
            // must end near the target. Defense skips this check.
            if(target!=null && StrictBeam && !Defense && !BeamOnTarget(target)) // defense drone has no beam
            {
                if(Time.time>nextBeamLog){nextBeamLog=Time.time+2f;Debug.Log("[StunDrone] ItemDrone still references "+target+" but the beam is not on it -> not attached");}
                target=null;
            }
            if(target!=null) return target;
            // Diagnostic at most every 3 s, and only while a "Line" child is active and the drone
            // is on.
            if(droneComp!=null && Time.time>nextDiag && LineOn() && ToggleOn())
            {
                nextDiag=Time.time+3f;
                var sb=new StringBuilder("[StunDrone] no target found; ItemDrone fields: ");
                for(var t=droneComp.GetType();t!=null && t!=typeof(MonoBehaviour);t=t.BaseType)
                    foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly))
                    { object v=null; try{v=f.GetValue(droneComp);}catch{} sb.Append(f.Name).Append('=').Append(v==null?"null":v.ToString()).Append("; "); }
                Debug.Log(sb.ToString());
            }
            return null;
        }
        bool loggedScan;
        float nextDiag;
        float holdTimer, drainTimer; // stun refresh timer / time toward the next charge drain

        // turning the drone off must count as an immediate release, not wait for the target to move out of range
        bool ToggleOn()
        {
            // A missing type, component or field counts as switched on.
            var tt=Registrar.FindType("ItemToggle"); if(tt==null) return true;
            var c=GetComponentInChildren(tt,true); if(c==null) c=GetComponentInParent(tt); if(c==null) return true;
            for(var t=c.GetType();t!=null;t=t.BaseType)
            { var f=t.GetField("toggleState",RB|BindingFlags.DeclaredOnly); if(f!=null && f.FieldType==typeof(bool)) return (bool)f.GetValue(c); }
            return true; // field not found - never force the drone off if we cannot tell
        }

        // true if p is holding this drone (PhysGrabObject.playerGrabbing)
        bool IsHolder(PlayerAvatar p)
        {
            try {
                var t=Registrar.FindType("PhysGrabObject"); if(t==null) return false;
                // PhysGrabObject is looked up on parents first, then children. Any failure counts
                // as not holding.
                var phys=GetComponentInParent(t); if(phys==null) phys=GetComponentInChildren(t,true); if(phys==null) return false;
                var f=phys.GetType().GetField("playerGrabbing",RB);
                var list=f!=null?f.GetValue(phys) as IList:null; if(list==null) return false;
                foreach(var o in list)
                {
                    if(o==null) continue;
                    var c=o as Component; if(c==null) continue;
                    var pp=c.GetComponentInParent<PlayerAvatar>();
                    if(pp==null) { var fi=o.GetType().GetField("playerAvatar",RB); if(fi!=null) pp=fi.GetValue(o) as PlayerAvatar; }
                    if(pp==p) return true;
                }
            } catch {}
            return false;
        }

        public static Transform EnemyRootPublic(Component e) { return EnemyRoot(e); }
        /// <summary>
        /// Prefers EnemyParent. Otherwise it takes the outermost ancestor whose name starts with
        /// "Enemy", because later matches overwrite earlier ones, and failing that the scene root.
        /// </summary>
        static Transform EnemyRoot(Component e)
        {
            var tt=Registrar.FindType("EnemyParent");
            if(tt!=null) { var parent=e.GetComponentInParent(tt); if(parent!=null) return parent.transform; }
            Transform outermost=null;
            for(var t=e.transform;t!=null;t=t.parent) if(t.name.StartsWith("Enemy")) outermost=t;
            return outermost!=null?outermost:e.transform.root;
        }
        // root of a target: the enemy root for monsters, the scene root otherwise
        static Transform TargetRoot(Component c) { return c is Enemy ? EnemyRoot(c) : c.transform.root; }

        static bool stunLogged;
        /// <summary>
        /// Picks the first EnemyState* component whose name contains "stun" in any case. The list
        /// of state components is logged only once for all drones, since the flag is static.
        /// </summary>
        static Component FindStun(Component e)
        {
            Component best=null;
            var names=stunLogged?null:new StringBuilder("[StunDrone] enemy state components: ");
            foreach(var m in EnemyRoot(e).GetComponentsInChildren<MonoBehaviour>(true))
            {
                if(m==null) continue;
                var n=m.GetType().Name;
                if(names!=null && n.StartsWith("EnemyState")) names.Append(n).Append("; ");
                if(best==null && n.StartsWith("EnemyState") && n.ToLower().Contains("stun")) best=m;
            }
            if(names!=null) { stunLogged=true; Debug.Log(names.ToString()+" -> stun: "+(best!=null?best.GetType().Name:"NOT FOUND")); }
            return best;
        }
        /// <summary>
        /// Tries an Enemy on an ancestor, then the Enemy under an EnemyParent, then any Enemy-typed
        /// field on scripts along the parent chain.
        /// </summary>
        static Enemy EnemyFrom(Component c)
        {
            var en=c.GetComponentInParent<Enemy>(); if(en!=null) return en;
            var parentType=Registrar.FindType("EnemyParent");
            if(parentType!=null)
            {
                var parent=c.GetComponentInParent(parentType);
                if(parent!=null) { en=parent.GetComponentInChildren<Enemy>(true); if(en!=null) return en; }
            }
            for(var t=c.transform;t!=null;t=t.parent)
                foreach(var m in t.GetComponents<MonoBehaviour>())
                {
                    if(m==null) continue;
                    for(var tt=m.GetType();tt!=null && tt!=typeof(MonoBehaviour);tt=tt.BaseType)
                        foreach(var f in tt.GetFields(RB|BindingFlags.DeclaredOnly))
                            if(f.FieldType==typeof(Enemy)) { var e=f.GetValue(m) as Enemy; if(e!=null) return e; }
                }
            return null;
        }

        // true if any enabled line on the drone starts or ends near the target's bounds
        bool BeamOnTarget(object target)
        {
            var tc=target as Component; if(tc==null) return false;
            bool anyLine=false;
            // If the target root has no active renderer, a 0.5 m box at its position is used.
            // Lines and particles are left out so the drone's own beam cannot enlarge the target.
            var targetBounds=new Bounds(tc.transform.position,Vector3.one*0.5f); bool boundsIsDefault=true;
            foreach(var r in TargetRoot(tc).GetComponentsInChildren<Renderer>(false))
            {
                if(r==null || r is ParticleSystemRenderer || r is LineRenderer) continue;
                if(!boundsIsDefault) targetBounds.Encapsulate(r.bounds); else { targetBounds=r.bounds; boundsIsDefault=false; } // the first renderer replaces the default bounds
            }
            foreach(var lr in GetComponentsInChildren<LineRenderer>(false)) // own lines only
            {
                if(lr==null || !lr.enabled || !lr.gameObject.activeInHierarchy || lr.positionCount<2) continue;
                anyLine=true;
                // positions may be in the line's local space
                Vector3 p0=lr.GetPosition(0), p1=lr.GetPosition(lr.positionCount-1);
                if(!lr.useWorldSpace) { p0=lr.transform.TransformPoint(p0); p1=lr.transform.TransformPoint(p1); }
                if(Vector3.Distance(p0,p1)<0.3f) continue; // degenerate line - not aimed yet
                if(targetBounds.SqrDistance(p0)<4f || targetBounds.SqrDistance(p1)<4f) // beam starts or ends within 2 m of the target
                    return true;
            }
            if(!anyLine && Time.time>nextBeamLog)
            {
                nextBeamLog=Time.time+2f;
                Debug.Log("[StunDrone] no active LineRenderer on drone");
            }
            return false;
        }
        bool LineOn()
        {
            foreach(var t in GetComponentsInChildren<Transform>(false))
                if(t.name=="Line" && t.gameObject.activeInHierarchy) return true;
            return false;
        }

        static bool BoolMember(object o,string name)
        {
            for(var t=o.GetType();t!=null;t=t.BaseType)
            {
                var f=t.GetField(name,RB|BindingFlags.DeclaredOnly); if(f!=null && f.FieldType==typeof(bool)) return (bool)f.GetValue(o);
                var p=t.GetProperty(name,RB|BindingFlags.DeclaredOnly); if(p!=null && p.PropertyType==typeof(bool) && p.CanRead && p.GetIndexParameters().Length==0)
                { try { return (bool)p.GetValue(o,null); } catch { return false; } }
            }
            return false;
        }

        /// <summary>
        /// The root-wide step can return a component that belongs to another object under the same
        /// root.
        /// </summary>
        static Component FindComp(Component c, string typeName)
        {
            var t=Registrar.FindType(typeName); if(t==null) return null;
            // search children, then parents, then everything under the root
            var comp=c.GetComponentInChildren(t,true);
            if(comp==null) comp=c.GetComponentInParent(t);
            if(comp==null) comp=c.transform.root.GetComponentInChildren(t,true);
            return comp;
        }
        // invokes the first instance method with this name that accepts the given arguments; missing ones get their defaults
        static bool CallMethod(object o, string name, params object[] args)
        {
            for(var t=o.GetType(); t!=null; t=t.BaseType)
                foreach(var m in t.GetMethods(RB|BindingFlags.DeclaredOnly))
                {
                    if(m.Name!=name) continue;
                    // Overloads with fewer parameters than args are skipped, and extra parameters
                    // get their default or null. If an invoke throws, including on mismatched
                    // argument types, a warning is logged and the next candidate is tried. true
                    // means one call completed.
                    var ps=m.GetParameters(); if(ps.Length<args.Length) continue;
                    var invoke=new object[ps.Length];
                    for(int i=0;i<ps.Length;i++) invoke[i]=i<args.Length?args[i]:(ps[i].IsOptional?ps[i].DefaultValue:null);
                    try { m.Invoke(o,invoke); return true; }
                    catch(Exception ex) { Debug.LogWarning("[StunDrone] "+name+" threw: "+(ex.InnerException?.Message??ex.Message)); }
                }
            return false;
        }
        /// <summary>
        /// Order: a field, a property, a nearby component, then a scene-wide search for a
        /// PlayerTumble whose PlayerAvatar field is p. The scene-wide search is the costliest step.
        /// </summary>
        static Component FindTumble(PlayerAvatar p)
        {
            for(var t=p.GetType(); t!=null && t!=typeof(MonoBehaviour);t=t.BaseType)
            {
                foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly)) if(f.FieldType.Name=="PlayerTumble") { var c=f.GetValue(p) as Component; if(c!=null) return c; }
                foreach(var pr in t.GetProperties(RB|BindingFlags.DeclaredOnly)) if(pr.PropertyType.Name=="PlayerTumble" && pr.CanRead && pr.GetIndexParameters().Length==0) { try { var c=pr.GetValue(p,null) as Component; if(c!=null) return c; } catch {} }
            }
            var comp=FindComp(p,"PlayerTumble"); if(comp!=null) return comp;
            // last resort: search the scene for a PlayerTumble that points at this player
            var pt=Registrar.FindType("PlayerTumble"); if(pt==null) return null;
            foreach(var o in UnityEngine.Object.FindObjectsByType(pt,FindObjectsSortMode.None))
            {
                var c=o as Component; if(c==null) continue;
                for(var t=c.GetType();t!=null && t!=typeof(MonoBehaviour);t=t.BaseType)
                    foreach(var f in t.GetFields(RB|BindingFlags.DeclaredOnly))
                        if(f.FieldType==typeof(PlayerAvatar) && (f.GetValue(c) as PlayerAvatar)==p) return c;
            }
            return null;
        }
        PlayerAvatar FindNearestPlayer()
        {
            PlayerAvatar best=null; float bd=Range;
            foreach(var p in UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
                // skip disabled or dead players and those without a tumble component
                { if(BoolMember(p,"isDisabled") || BoolMember(p,"deadSet") || FindTumble(p)==null) continue; float d=Vector3.Distance(p.transform.position,transform.position); if(d<bd){bd=d;best=p;} }
            return best;
        }
        Enemy FindNearestEnemy(bool skipStunned)
        {
            Enemy best=null; float bd=Range;
            foreach(var e in UnityEngine.Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None))
            { if(skipStunned && e.IsStunned()) continue; float d=Vector3.Distance(e.transform.position,transform.position); if(d<bd){bd=d;best=e;} }
            return best;
        }

        static bool IsDronePartName(string n) { n=n.Replace('_',' ').Trim(); return n=="Drone" || n.StartsWith("Drone Triangle") || n.StartsWith("Drone Pyramid") || n.StartsWith("Drone Icon"); }

        // ----- stun -----
        void StunPlayer(PlayerAvatar p)
        {
            try
            {
                // Cached per player. It is looked up again only when the target changes or the
                // cached component is destroyed.
                if(tumbleCache==null || cachedFor!=p) { tumbleCache=FindTumble(p); cachedFor=p; }
                var tm=tumbleCache;
                if(tm==null) { if(!tumbleWarned){tumbleWarned=true;Debug.LogWarning("[StunDrone] PlayerTumble not found");} return; }
                if(!CallMethod(tm,"TumbleRequest",true,true) && !tumbleWarned) { tumbleWarned=true; Debug.LogWarning("[StunDrone] TumbleRequest call failed"); }
                CallMethod(tm,"TumbleOverrideTime",PlayerStunSeconds);
            }
            catch(Exception ex) { Debug.LogWarning("[StunDrone] StunPlayer: "+ex.Message); }
        }
        void ClearEnemyStun(Enemy e)
        {
            try
            {
                var st=FindStun(e); if(st==null) return;
                for(var t=st.GetType();t!=null && t!=typeof(MonoBehaviour);t=t.BaseType)
                { var f=t.GetField("stunTimer",RB|BindingFlags.DeclaredOnly); if(f!=null && f.FieldType==typeof(float) && (float)f.GetValue(st)>0.05f) f.SetValue(st,0.05f); }
            } catch {}
        }
        void StunEnemy(Enemy e)
        {
            try
            {
                var st=FindStun(e);
                // Set(MonsterStunSeconds) is renewed every 0.2 s from Update. If there is no stun
                // state or Set fails, the monster is frozen and its Stunned flags are raised
                // instead.
                if(st!=null && CallMethod(st,"Set",MonsterStunSeconds))
                {
                    if(!stunOk){stunOk=true;Debug.Log("[StunDrone] enemy stunned via "+st.GetType().Name+".Set on "+e.name);}
                    return;
                }
                if(st!=null && !stunWarned2)
                {
                    stunWarned2=true;
                    var sb=new StringBuilder("[StunDrone] "+st.GetType().Name+" methods: ");
                    foreach(var m in st.GetType().GetMethods(RB|BindingFlags.DeclaredOnly))
                    {
                        sb.Append(m.Name).Append('(');
                        foreach(var pi in m.GetParameters()) sb.Append(pi.ParameterType.Name).Append(' ');
                        sb.Append("); ");
                    }
                    Debug.LogWarning(sb.ToString());
                }
                // Warned once per enemy name, not per instance.
                if(st==null && !noStunLogged.Contains(e.name)) { noStunLogged.Add(e.name); Debug.LogWarning("[StunDrone] enemy '"+e.name+"' has no stun state -> freezing manually"); }
                FreezeEnemy(e);
                bool flagged=false;
                foreach(var m in EnemyRoot(e).GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if(m==null) continue;
                    for(var t=m.GetType();t!=null && t!=typeof(MonoBehaviour);t=t.BaseType)
                    {
                        var f=t.GetField("Stunned",RB|BindingFlags.DeclaredOnly); if(f!=null && f.FieldType==typeof(bool)) { f.SetValue(m,true); flagged=true; }
                        var pr=t.GetProperty("Stunned",RB|BindingFlags.DeclaredOnly); if(pr!=null && pr.PropertyType==typeof(bool) && pr.CanWrite) { try{pr.SetValue(m,true,null);flagged=true;}catch{} }
                    }
                }
                if(!flagged) Debug.LogWarning("[StunDrone] no way to stun enemy (no EnemyState*Stun*, no Stunned flag)");
                else if(!stunWarned) { stunWarned=true; Debug.LogWarning("[StunDrone] used Stunned flag fallback (state component not found) - may not actually stop the AI"); }
            }
            catch(Exception ex) { Debug.LogWarning("[StunDrone] StunEnemy: "+ex.Message); }
        }
        void FreezeEnemy(Enemy e)
        {
            foreach(var m in EnemyRoot(e).GetComponentsInChildren<MonoBehaviour>(true))
                if(m!=null && m.GetType().Name=="EnemyNavMeshAgent") CallMethod(m,"Disable",0.3f);
            foreach(var rb in EnemyRoot(e).GetComponentsInChildren<Rigidbody>(true))
                if(rb!=null && !rb.isKinematic) { rb.linearVelocity=Vector3.zero; rb.angularVelocity=Vector3.zero; }
        }

        void DefenseTick(PlayerAvatar p) { MpNet.Protect(p,IsAuthority()); }
        /// <summary>
        /// Forgets the tracked player and health, then turns off that player's highlight and HUD
        /// shield mark.
        /// </summary>
        void ClearDefense(object target) { lastDefPlayer=null; lastDefHp=-1; var p=target as PlayerAvatar;
            if(p!=null) { var h=p.GetComponent<DefenseHighlight>(); if(h!=null) h.SetActive(false); DefenseHudOverlay.SetProtected(p,false); } }
    }
}

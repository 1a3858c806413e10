/*
 * Sets up a BepInEx plugin that adds several drone items to the game shop and keeps them working
 * in single and multiplayer. Awake installs the mod's helper components, then copies each config
 * entry into static fields on Registrar, StunDroneLogic, ShopChance and DefenseHudOverlay for
 * those classes to read later. Update polls everything else on timers: item registration is
 * retried until Registrar.Done, and admin sync and purchase tracking run only once
 * Registrar.AnyDone is set. Network registration is re-checked every few seconds whatever the
 * registration state. A one-time state dump fires ten seconds after start, and F8 dumps every live
 * StunDroneLogic on demand.
 */
using BepInEx;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using BepInEx.Configuration;
using UnityEngine.UI;

namespace DronesMod
{
    /// <summary>
    /// BepInEx identifies the plugin by the first string; the second is its display name.
    /// </summary>
    [BepInPlugin("user.dronesmod", "Drones (Stun, Heal, Defense, Lucky, Feather)", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// dumpTimer counts up to the one-shot Dumper.Run, and dumped stops it from ever running a
        /// second time.
        /// </summary>
        private float dumpTimer;
        private bool dumped;

        /// <summary>
        /// The four Install calls run before any Config.Bind below, so the settings are stored only
        /// after those installs have returned.
        /// </summary>
        void Awake()
        {
            Logger.LogInfo("Drones mod loaded (Stun, Heal, Defense, Lucky, Feather). F8 = dump drone state");
            DefenseGuard.Install(Logger);
            MpNet.Install(Logger);
            ShopChance.Install(Logger);
            FeatherNet.InstallStunBlock(Logger);
            // Each binding stores .Value once, so the static fields hold what the config file had
            // at startup; editing an entry while the game runs leaves them unchanged.
            Registrar.Prefer = Config.Bind("General", "SourceDroneName", "Torque",
                "Part of the vanilla drone name to copy (Zero Gravity, Feather, Indestructible, Battery, Torque...). Empty = auto.").Value;
            Registrar.PriceMin = Config.Bind("Shop", "PriceMin", 40000f, "Minimum Stun Drone shop price, $").Value;
            Registrar.PriceMax = Config.Bind("Shop", "PriceMax", 75000f, "Maximum Stun Drone shop price, $").Value;
            StunDroneLogic.BarSeconds = Config.Bind("General", "SecondsPerCharge", 10f,
                "Seconds one Stun Drone charge lasts while it holds a target").Value;
            StunDroneLogic.StunCharges = Config.Bind("General", "Charges", 6,
                "Number of charges (bars) of the Stun Drone").Value;
            StunDroneLogic.ReleaseOnDetach = Config.Bind("General", "ReleaseOnDetach", false,
                "false = the target stays stunned while the drone is on and has charge, even if the beam detached; true = the stun ends as soon as the beam detaches").Value;
            StunDroneLogic.StrictBeam = Config.Bind("General", "StrictBeam", true,
                "true = a target counts as attached only if the beam end really lies on it (protects against a stale reference to an old target)").Value;
            ShopChance.Chance = Config.Bind("Shop", "AppearChance", 0.75f,
                "Chance (0..1) that each drone (Stun, Heal, Defense, Lucky) is offered in the shop on a visit. 0.75 = 75%").Value;
            Registrar.PriceScale = Config.Bind("Shop", "PriceScale", 0f,
                "Price multiplier: 0 = auto (from the vanilla item), 0.001 = value in thousands, 1 = price as is").Value;
            Registrar.ShopMultiplier = Config.Bind("Shop", "ShopMultiplier", 0f,
                "Game shop multiplier: 0 = auto (ShopManager.itemValueMultiplier, usually 4). The price is divided by it so the shop shows PriceMin..PriceMax").Value;

            Registrar.HealPriceMin = Config.Bind("Heal Drone", "PriceMin", 25000f, "Minimum Heal Drone shop price, $").Value;
            Registrar.HealPriceMax = Config.Bind("Heal Drone", "PriceMax", 50000f, "Maximum Heal Drone shop price, $").Value;
            StunDroneLogic.HealAmount = Config.Bind("Heal Drone", "HealAmount", 5, "HP healed per tick").Value;
            StunDroneLogic.HealInterval = Config.Bind("Heal Drone", "HealInterval", 1f, "Seconds between heal ticks").Value;
            StunDroneLogic.HealCharges = Config.Bind("Heal Drone", "Charges", 10,
                "Number of charges (bars) of the Heal Drone. One heal tick (HealAmount HP) = 1 charge").Value;

            Registrar.DefPriceMin = Config.Bind("Defense Drone", "PriceMin", 30000f, "Minimum Defense Drone shop price, $").Value;
            Registrar.DefPriceMax = Config.Bind("Defense Drone", "PriceMax", 60000f, "Maximum Defense Drone shop price, $").Value;
            StunDroneLogic.DefCharges = Config.Bind("Defense Drone", "Charges", 6,
                "Number of charges (bars) of the Defense Drone").Value;
            StunDroneLogic.DefBarSeconds = Config.Bind("Defense Drone", "SecondsPerCharge", 10f,
                "Seconds one Defense Drone charge lasts").Value;
            StunDroneLogic.DefDamageScale = Config.Bind("Defense Drone", "DamageMultiplier", 0.25f,
                "Incoming damage multiplier while protected (0.25 = -75% damage)").Value;
            DefenseHudOverlay.ShieldOffsetX = Config.Bind("Defense Drone", "ShieldOffsetX", 8f,
                "Shield icon X offset from the right edge of HealthMax (HUD units)").Value;
            DefenseHudOverlay.ShieldOffsetY = Config.Bind("Defense Drone", "ShieldOffsetY", 0f,
                "Shield icon Y offset from the center of HealthMax (HUD units), + is up").Value;
            DefenseHudOverlay.ShieldScale = Config.Bind("Defense Drone", "ShieldScale", 0.7f,
                "Shield icon scale").Value;

            Registrar.FeatherPriceMin = Config.Bind("Feather Drone", "ShopPriceMin", 60000f,
                "Minimum Feather Monster Drone shop price, $").Value;
            Registrar.FeatherPriceMax = Config.Bind("Feather Drone", "ShopPriceMax", 100000f,
                "Maximum Feather Monster Drone shop price, $").Value;
            StunDroneLogic.FeatherBarSeconds = Config.Bind("Feather Drone", "SecondsPerChargeHeld", 10f,
                "Seconds one Feather Drone charge lasts. Charge is spent ONLY while a player is holding the monster").Value;
            StunDroneLogic.FeatherMaxSpeed = Config.Bind("Feather Drone", "SpeedLimit", 5f,
                "Speed limit (m/s) of a light monster, so it does not fly away from every push").Value;
            StunDroneLogic.FeatherDamping = Config.Bind("Feather Drone", "Drag", 3f,
                "Extra air drag of a light monster (higher = it stops quicker)").Value;
            StunDroneLogic.FeatherFreeMonster = Config.Bind("Feather Drone", "ReleaseMagnet", false,
                "false (default) = the drone stays attached with its beam; true = after attaching, the magnet lets go of the monster so it can walk and attack, but the drone visibly detaches").Value;
            StunDroneLogic.FeatherCharges = Config.Bind("Feather Drone", "Charges", 6,
                "Number of charges (bars) of the Feather Drone").Value;
            // Turns a weight-loss percent into a mass multiplier: 90 gives 1 - 0.9 = 0.1. Inputs
            // are clamped to 0..100 first, so 150 acts like 100, and -20 acts like 0 for a
            // multiplier of 1. At 100 the result would be 0, so Mathf.Max keeps it at 0.001 and
            // the mass never becomes zero.
            StunDroneLogic.FeatherMassScale = Mathf.Max(0.001f,
                1f - Mathf.Clamp(Config.Bind("Feather Drone", "WeightLossPercent", 90f,
                    "How much lighter the monster becomes, % (90 = 10% of normal mass). 100 makes monsters fly away from any push").Value, 0f, 100f) / 100f);
            StunDroneLogic.FeatherAlsoStun = Config.Bind("Feather Drone", "StunMonsterAlso", false,
                "true = the monster is also stunned while light; false (default) = it keeps standing and acting, only its weight changes").Value;

            Registrar.LuckPriceMin = Config.Bind("Lucky Drone", "PriceMin", 35000f, "Minimum Lucky Drone shop price, $").Value;
            Registrar.LuckPriceMax = Config.Bind("Lucky Drone", "PriceMax", 70000f, "Maximum Lucky Drone shop price, $").Value;
            StunDroneLogic.LuckCharges = Config.Bind("Lucky Drone", "Charges", 6,
                "Number of charges (bars) of the Lucky Drone. One gamble = 1 charge").Value;
            StunDroneLogic.LuckWinChance = Config.Bind("Lucky Drone", "SuccessChance", 0.3f,
                "Success (win) chance: 0.3 = 30% success, 70% failure").Value;
            StunDroneLogic.LuckGainPercent = Config.Bind("Lucky Drone", "GainPercent", 0.5f,
                "Win: the valuable gains this fraction of its CURRENT value (0.5 = +50%: 2000 -> 3000 -> 4500)").Value;
            StunDroneLogic.LuckLossSmall = Config.Bind("Lucky Drone", "LossSmall", 200,
                "Loss for cheap valuables, $").Value;
            StunDroneLogic.LuckLossBig = Config.Bind("Lucky Drone", "LossBig", 500,
                "Loss for expensive valuables, $").Value;
            StunDroneLogic.LuckBigThreshold = Config.Bind("Lucky Drone", "BigThreshold", 3000f,
                "Valuable value from which the loss is LossBig, $").Value;
            StunDroneLogic.LuckMinValue = Config.Bind("Lucky Drone", "MinValue", 100f,
                "A valuable never drops below this value, $").Value;
            StunDroneLogic.LuckOncePerValuable = Config.Bind("Lucky Drone", "LimitOneGamblePerValuable", false,
                "true = only one gamble per valuable; false = you can gamble on the same valuable again and again").Value;
            StunDroneLogic.LuckWinSound = Config.Bind("Lucky Drone", "WinSound", "extraction point surplus done ding lvl4",
                "AudioClip name played on a win. Empty = no sound").Value;
            StunDroneLogic.LuckLoseSound = Config.Bind("Lucky Drone", "LoseSound", "extraction point alarm",
                "AudioClip name played on a loss. Empty = no sound").Value;
            StunDroneLogic.LuckSoundVolume = Config.Bind("Lucky Drone", "SoundVolume", 1f,
                "Lucky Drone sound volume (0..1)").Value;
        }

        /// <summary>
        /// Each timer adds up Time.deltaTime for its own periodic job in Update and is reset to
        /// zero when that job runs.
        /// </summary>
        private float regTimer;
        private float netTimer;
        private float adminTimer;

        /// <summary>
        /// Runs every frame, so the feather helpers run once per frame, and the other jobs are held
        /// back by their timers or flags.
        /// </summary>
        void Update()
        {
            FeatherEnforcer.Ensure();
            FeatherNet.Tick();
            // FindObjectsByType with SortMode.None returns the logic components in no guaranteed
            // order, so the dumps can appear in any order.
            if (Input.GetKeyDown(KeyCode.F8))
                foreach (var l in UnityEngine.Object.FindObjectsByType<StunDroneLogic>(FindObjectsSortMode.None))
                    l.DumpState(Logger);
            // Registration is polled only while Registrar.Done is false and Registrar.Tries is
            // below 300, so it stops either when it succeeds or when the try count reaches the
            // cap.
            if (!Registrar.Done && Registrar.Tries < 300)
            {
                regTimer += Time.deltaTime;
                // Resetting to 0 instead of subtracting 2 drops any overshoot, so calls are spaced
                // slightly more than 2 seconds apart.
                if (regTimer > 2f) { regTimer = 0f; Registrar.TryRegister(Logger); }
            }
            // Admin sync waits until at least one drone is registered, because Registrar.AnyDone
            // gates it.
            if (Registrar.AnyDone)
            {
                adminTimer += Time.deltaTime;
                if (adminTimer > 2f) { adminTimer = 0f; AdminSync.Run(Logger); }
            }

            netTimer += Time.deltaTime;
            // Unlike the jobs above, network registration is re-checked every 3 seconds with no
            // condition.
            if (netTimer > 3f) { netTimer = 0f; MpNet.EnsureRegistered(); }
            // PurchaseKeeper has no timer and is ticked every frame once any drone is registered.
            if (Registrar.AnyDone) PurchaseKeeper.Tick(Logger);
            // The diagnostic dump runs exactly once, about 10 seconds after the first Update.
            if (!dumped)
            {
                dumpTimer += Time.deltaTime;
                if (dumpTimer > 10f) { dumped = true; Dumper.Run(Logger); }
            }
        }

        /// <summary>
        /// Spawns a registered item in front of the local camera through REPOLib, which is reached
        /// by reflection. It returns early with a warning in three cases: StatsManager is missing,
        /// no item has the given name, or the REPOLib type cannot be found.
        /// </summary>
        void SpawnDrone(string itemName)
        {
            var sm = StatsManager.instance;
            if (sm == null) { Logger.LogWarning("StatsManager not ready"); return; }
            Item item = null;
            // Linear scan by exact itemName; the first match wins if two items share a name.
            foreach (var i in sm.itemDictionary.Values)
                if (i != null && i.itemName == itemName) { item = i; break; }
            if (item == null) { Logger.LogWarning(itemName + " is not registered yet (wait for the log line DONE)"); return; }
            var rl = Registrar.FindType("REPOLib.Modules.Items");
            if (rl == null) { Logger.LogWarning("REPOLib not found"); return; }
            Camera cam = Camera.main;
            // Places the item 2 units along the camera's forward axis; with no main camera it
            // falls back to the world point (0, 1, 0).
            Vector3 pos = cam != null ? cam.transform.position + cam.transform.forward * 2f : Vector3.up;
            // Passing null as the target invokes SpawnItem as a static method with the item,
            // position and identity rotation.
            var go = rl.GetMethod("SpawnItem").Invoke(null, new object[] { item, pos, Quaternion.identity });
            // A null return is treated as failure and logged as a warning, with no exception
            // thrown.
            if (go != null) Logger.LogInfo(itemName + " spawned");
            else Logger.LogWarning("SpawnItem returned null (are you the host? see REPOLib lines in the log)");
        }
    }
}

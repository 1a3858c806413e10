/*
 * Keeps a protected player from being killed by a hit. Install finds the game's PlayerHealth type
 * and adds a Harmony prefix to each Hurt overload it declares whose first parameter is an int. It
 * also caches the reflected playerAvatar and health fields. HurtPrefix then reads those fields on
 * every hit and lowers the damage before the original Hurt runs, asking
 * DefenseHudOverlay.IsProtectedAvatar whether the hit player is protected.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace DronesMod
{
    /// <summary>
    /// Damage guard for the protected player.
    /// Patches PlayerHealth.Hurt overloads whose first parameter is the int damage and,
    /// before the original method runs, adjusts the damage so the protected player
    /// never drops below 1 HP.
    /// </summary>
    public static class DefenseGuard
    {
        private static readonly BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static FieldInfo avatarField;
        private static FieldInfo healthField;

        public static void Install(ManualLogSource log)
        {
            try
            {
                Type t = typeof(StatsManager).Assembly.GetType("PlayerHealth");
                if (t == null) { log.LogWarning("[DefenseGuard] PlayerHealth not found"); return; }
                Harmony h = new Harmony("user.defensedrone.guard");
                HarmonyMethod pre = new HarmonyMethod(typeof(DefenseGuard).GetMethod("HurtPrefix", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static));
                int n = 0;
                // DeclaredOnly limits the scan to overloads declared on PlayerHealth itself, so
                // inherited Hurt methods are not patched.
                foreach (MethodInfo m in t.GetMethods(BF | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != "Hurt") continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 || ps[0].ParameterType != typeof(int)) continue;
                    h.Patch(m, prefix: pre);
                    n++;
                }
                // If either field is missing, HurtPrefix returns early on every call and damage
                // passes through unchanged.
                avatarField = t.GetField("playerAvatar", BF);
                healthField = t.GetField("health", BF);
                log.LogInfo("[DefenseGuard] patched PlayerHealth.Hurt overloads: " + n
                    + ", avatarField=" + (avatarField != null) + ", healthField=" + (healthField != null));
            }
            catch (Exception e) { log.LogWarning("[DefenseGuard] install failed: " + e.Message); }
        }

        /// <summary>
        /// Harmony binds __0 by ref to the first argument, the damage, so assigning it changes what
        /// the original Hurt receives. The method returns void, so Hurt always runs afterwards, and
        /// any exception leaves the damage as it was.
        /// </summary>
        static void HurtPrefix(object __instance, ref int __0)
        {
            try
            {
                if (__0 <= 0 || __instance == null || avatarField == null || healthField == null) return;
                PlayerAvatar avatar = avatarField.GetValue(__instance) as PlayerAvatar;
                if (avatar == null || !DefenseHudOverlay.IsProtectedAvatar(avatar)) return;
                int hp = (int)healthField.GetValue(__instance);
                // Example: hp 30 and damage 50 gives 29 damage, leaving 1 HP. At hp 1 every hit
                // becomes 0.
                if (hp <= 1) { __0 = 0; return; }
                if (__0 >= hp) __0 = hp - 1; // can't be killed by a single hit
            }
            catch { }
        }
    }
}

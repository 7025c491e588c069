/*
 * Keeps lightning from striking metal items held by a player with LightningRod. On the round
 * owner, the prefix on the storm's Update clears a protected current target and moves protected
 * items out of the storm's metal list into a shared list. The finalizer puts them back after
 * Update, so they are missing only while Update runs. On every client, the postfix cancels the
 * static-electricity effect when it sits on a protected item.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches
{
    [PatchSkills(UpgradeType.LightningRod)]
    [HarmonyPatch(typeof(StormyWeather), "Update")]
    static class LightningRodPatch
    {
        internal static bool Protected(GrabbableObject item)
        {
            return item != null && item.isHeld && item.playerHeldBy != null && RpgState.Has(item.playerHeldBy, UpgradeType.LightningRod);
        }

        /// <summary>
        /// These accessors read and write private storm fields by name. Each call returns a
        /// reference that can also be assigned, as in Target(storm) = null.
        /// </summary>
        static readonly AccessTools.FieldRef<StormyWeather, GrabbableObject> Target = AccessTools.FieldRefAccess<StormyWeather, GrabbableObject>("targetingMetalObject");
        static readonly AccessTools.FieldRef<StormyWeather, List<GrabbableObject>> MetalObjects = AccessTools.FieldRefAccess<StormyWeather, List<GrabbableObject>>("metalObjects");
        static readonly AccessTools.FieldRef<StormyWeather, UnityEngine.GameObject> StaticObject = AccessTools.FieldRefAccess<StormyWeather, UnityEngine.GameObject>("setStaticToObject");
        static readonly AccessTools.FieldRef<StormyWeather, GrabbableObject> StaticItem = AccessTools.FieldRefAccess<StormyWeather, GrabbableObject>("setStaticGrabbableObject");

        internal static void Prefix(StormyWeather __instance)
        {
            Guard.Run(Guard.LightningRod, SkipProtectedItems, __instance);
        }

        internal static void SkipProtectedItems(StormyWeather storm)
        {
            // Only the RoundManager owner picks strike targets here. On other clients nothing is
            // removed, so the finalizer has nothing to restore.
            if (RoundManager.Instance == null || !RoundManager.Instance.IsOwner) return;
            GrabbableObject target = Target(storm);
            if (Protected(target))
            {
                Target(storm) = null;
                string itemName = target.itemProperties != null ? target.itemProperties.itemName : "an item";
                Plugin.Log.LogInfo("Lightning Rod: cancelled the strike on " + itemName + " carried by " + RpgState.LogName(target.playerHeldBy));
            }
            List<GrabbableObject> metals = MetalObjects(storm);
            if (metals == null) return;
            // Walking the list backwards keeps RemoveAt from shifting items that have not been
            // checked yet.
            for (int i = metals.Count - 1; i >= 0; i--)
            {
                if (!Protected(metals[i])) continue;
                removed.Add(metals[i]);
                metals.RemoveAt(i);
            }
        }

        internal static void Postfix(StormyWeather __instance)
        {
            Guard.Run(Guard.LightningRod, StopProtectedStatic, __instance);
        }

        internal static void StopProtectedStatic(StormyWeather storm)
        {
            UnityEngine.GameObject item = StaticObject(storm);
            GrabbableObject target = StaticItem(storm);
            // Acts only when the static object is the protected item's own GameObject.
            if (item == null || target == null || target.gameObject != item || !Protected(target)) return;
            StaticObject(storm) = null;
            UnityEngine.ParticleSystem effect = storm.staticElectricityParticle;
            if (effect != null)
            {
                effect.Stop();
                UnityEngine.AudioSource sound = effect.GetComponent<UnityEngine.AudioSource>();
                if (sound != null) sound.Stop();
            }
        }

        static System.Collections.Generic.List<GrabbableObject> removed = new System.Collections.Generic.List<GrabbableObject>();
        static void Finalizer(StormyWeather __instance)
        {
            if (removed.Count > 0)
            {
                // This runs as a finalizer, so the items come back even if Update throws. They are
                // appended, so they end up at the end of the list.
                MetalObjects(__instance)?.AddRange(removed);
                removed.Clear();
            }
        }
    }
}

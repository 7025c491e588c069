/*
 * Gives back part of the battery drain of held items. A prefix records the charge before
 * GrabbableObject.Update, and a postfix hands that value to GiveBackCharge, which compares it with
 * the charge afterwards.
 */
namespace LethalRPG.Patches;

using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

[PatchSkills(UpgradeType.Electrician)]
[HarmonyPatch(typeof(GrabbableObject), "Update")]
internal static class BatteryPatch {
    private static void Prefix(GrabbableObject __instance, out float __state) {
        // -1 marks "no battery or Electrician disabled", and the postfix skips on any negative
        // state.
        __state = __instance.insertedBattery != null && !Guard.Electrician.Disabled ? __instance.insertedBattery.charge : -1f;
    }

    internal static void Postfix(GrabbableObject __instance, float __state) {
        if (__state >= 0f) { Guard.Run(Guard.Electrician, GiveBackCharge, __instance, __state); }
    }

    // A small drain in one tick is divided by the holder's battery life multiplier.
    internal static void GiveBackCharge(GrabbableObject item, float chargeBefore) {
        Battery battery = item.insertedBattery;
        PlayerControllerB holder = item.playerHeldBy;
        if (battery == null || holder == null || battery.empty) { return; }

        float drained = chargeBefore - battery.charge;
        // A tick with no drain, or with more than 0.1 drained at once, is left alone.
        if (drained <= 0f || drained > 0.1f) { return; }

        float multiplier = RpgState.BatteryLifeMultiplier(holder);
        if (multiplier > 1f) {
            // Example: the charge goes from 0.5 to 0.49, so drained is 0.01; with a multiplier of
            // 2 the charge is set to 0.5 - 0.005 = 0.495.
            battery.charge = chargeBefore - drained / multiplier;
        }
    }
}

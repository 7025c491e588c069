/*
 * After a client grabs an item, the holder's owning client sends an appraise request by network
 * object id, if RpgServer.CanAppraise allows it.
 */
namespace LethalRPG.Patches;

using GameNetcodeStuff;
using HarmonyLib;

[PatchSkills(UpgradeType.Appraiser)]
[HarmonyPatch(typeof(GrabbableObject), "GrabItemOnClient")]
internal static class AppraiserPatch {
    private static void Postfix(GrabbableObject __instance) {
        PlayerControllerB holder = __instance.playerHeldBy;
        // Only the owner sends, so a grab produces one request rather than one from every client.
        if (holder == null || !holder.IsOwner || !RpgServer.CanAppraise(__instance, holder)) { return; }
        RpgNetwork.RequestAppraise(__instance.NetworkObjectId);
    }
}

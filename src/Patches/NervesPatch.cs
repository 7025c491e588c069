/*
 * The prefix saves insanityLevel before SetPlayerSanityLevel runs and the postfix compares it with
 * the new value; only a rise reaches ScaleFearGain, which multiplies the gained amount by
 * RpgState.FearMultiplier, while a fall or no change is left as the game set it.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

/// <summary>
/// Scales any rise of insanityLevel made by SetPlayerSanityLevel by the fear multiplier.
/// </summary>
[PatchSkills(UpgradeType.Nerves)]
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class NervesPatch
{
    [HarmonyPrefix, HarmonyPatch("SetPlayerSanityLevel")]
    private static void SanityPrefix(PlayerControllerB __instance, out float __state)
        => __state = __instance.insanityLevel;

    [HarmonyPostfix, HarmonyPatch("SetPlayerSanityLevel")]
    internal static void SanityPostfix(PlayerControllerB __instance, float __state)
    {
        if (__instance.insanityLevel > __state)
            Guard.Run(Guard.Nerves, ScaleFearGain, __instance, __state);
    }

    internal static void ScaleFearGain(PlayerControllerB player, float before)
    {
        var delta = player.insanityLevel - before;
        // Example: 0.3 before, 0.5 after and a multiplier of 0.5 give 0.3 + 0.2 × 0.5 = 0.4.
        player.insanityLevel = before + delta * RpgState.FearMultiplier(player);
    }
}

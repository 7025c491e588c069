/*
 * Harmony patches on HUDManager apply RPG modifiers to the HUD. A prefix multiplies the
 * hold-to-interact fill speed by the local player's multiplier. A transpiler routes the first
 * maxRange read in the scan-node check through RpgState.AdjustScanRange.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace LethalRPG.Patches;

[HarmonyPatch(typeof(HUDManager))]
internal static class HudPatches
{
    // Scales the local player's hold-to-interact fill speed
    [HarmonyPrefix]
    [HarmonyPatch(nameof(HUDManager.HoldInteractionFill))]
    private static void HoldInteractionFill(ref float speedMultiplier)
    {
        // With no network manager or local player, the speed stays as the game passed it.
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player != null)
        {
            speedMultiplier *= RpgState.HoldInteractionMultiplier(player);
        }
    }

    private static readonly FieldInfo MaxRange =
        AccessTools.Field(typeof(ScanNodeProperties), nameof(ScanNodeProperties.maxRange));
    private static readonly MethodInfo AdjustScanRange =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.AdjustScanRange));

    // The original distance check uses maxRange; swap in the adjusted value at that point
    [HarmonyTranspiler]
    [HarmonyPatch(nameof(HUDManager.MeetsScanNodeRequirements))]
    private static IEnumerable<CodeInstruction> ScanNodeRange(IEnumerable<CodeInstruction> instructions)
    {
        bool patched = false;
        foreach (var instruction in instructions)
        {
            yield return instruction;
            if (!patched && instruction.LoadsField(MaxRange))
            {
                // The stack now holds maxRange, and argument slot 2 is pushed beside it; the
                // call's result replaces the range.
                yield return new CodeInstruction(OpCodes.Ldarg_2);
                yield return new CodeInstruction(OpCodes.Call, AdjustScanRange);
                // Only the first maxRange read is wrapped, so any later reads keep the raw value.
                patched = true;
            }
        }
        if (!patched)
        {
            Plugin.Log.LogWarning("Analyst: scan range check not found; the game may have changed.");
        }
    }
}

/*
 * Applies one shared transpiler to several PlayerControllerB methods: TargetMethods resolves each
 * listed name, reporting each as found or missing, and Harmony then runs Transpiler on each
 * resolved method, handing its twoHanded reads to IlTools.WrapFieldReads with
 * RpgState.AdjustTwoHanded.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

/// <summary>
/// Wraps the twoHanded reads in the slot switching, scrolling, interaction and grabbing
/// methods with the Packmule adjustment.
/// </summary>
[PatchSkills(UpgradeType.Packmule)]
[HarmonyPatch]
internal static class PackmulePatch
{
    /// <summary>
    /// Each name is looked up on PlayerControllerB; one that does not resolve is reported and
    /// skipped instead of failing the whole patch.
    /// </summary>
    private static readonly string[] Methods =
    {
        "SwitchToItemSlot",
        "ScrollMouse_performed",
        "UseUtilitySlot_performed",
        "Interact_performed",
        "BeginGrabObject",
        "ClickHoldInteraction",
        "SetHoverTipAndCurrentInteractTrigger",
    };

    /// <summary>
    /// Harmony calls this to choose the targets, because the class-level HarmonyPatch attribute
    /// names no type or method.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() => Find(Methods);

    internal static List<MethodBase> Find(IEnumerable<string> names)
    {
        var found = new List<MethodBase>();
        foreach (var name in names)
        {
            var method = AccessTools.Method(typeof(PlayerControllerB), name);
            var site = $"PlayerControllerB.{name}";
            if (method != null)
            {
                found.Add(method);
                IlTools.Found(UpgradeType.Packmule, site);
            }
            else
            {
                // The unresolved method is left out of the returned list, so the transpiler is
                // never applied to it.
                IlTools.Missing(UpgradeType.Packmule, site, $"{site} not found",
                    $"Packmule: PlayerControllerB.{name} not found; the game may have changed.");
            }
        }
        return found;
    }

    private static readonly FieldInfo TwoHanded = AccessTools.Field(typeof(PlayerControllerB), "twoHanded");
    private static readonly MethodInfo AdjustTwoHanded =
        AccessTools.Method(typeof(RpgState), nameof(RpgState.AdjustTwoHanded));

    /// <summary>
    /// The label includes the patched method's name so each site is reported separately.
    /// </summary>
    [HarmonyPriority(TranspilerPriority.Packmule)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        => IlTools.WrapFieldReads(instructions, TwoHanded, AdjustTwoHanded, null,
            UpgradeType.Packmule, original, $"Packmule ({original.Name})");
}

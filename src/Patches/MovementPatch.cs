using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

/// <summary>
/// Refreshes the movement speed before Update and, while terrain resistance applies,
/// softens player.hinderedMultiplier for the duration of Update; the finalizer puts the
/// original value back.
/// </summary>
[PatchSkills(UpgradeType.Agility, UpgradeType.CrouchWalk, UpgradeType.Adrenaline,
    UpgradeType.Surefooted)]
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class MovementPatch
{
    internal struct TerrainState
    {
        public bool Active;
        public float Hindered;
    }

    /// <summary>
    /// Non-local players get a default state, so their multiplier is never touched.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch("Update")]
    internal static void UpdatePrefix(PlayerControllerB __instance, out TerrainState __state)
        => __state = LocalPlayer.Is(__instance)
            ? Guard.Run(Guard.Movement, BeforeUpdate, __instance, default(TerrainState))
            : default;

    internal static TerrainState BeforeUpdate(PlayerControllerB player)
    {
        StatApplier.RefreshMovementSpeed(player);
        var resistance = RpgState.TerrainResistance(player);
        // Without resistance Active stays false, and the finalizer leaves hinderedMultiplier
        // untouched.
        if (resistance <= 0f) return default;
        // The unmodified value is saved so the finalizer can restore it even when Update throws.
        var state = new TerrainState { Active = true, Hindered = player.hinderedMultiplier };
        // Worked example: hindered 2.5 with resistance 0.5 gives (1 + 4 × 0.5) / 2 = 1.5.
        player.hinderedMultiplier = (1f + (2f * player.hinderedMultiplier - 1f) * (1f - resistance)) / 2f;
        return state;
    }

    /// <summary>Restores the hindered multiplier the prefix softened.</summary>
    [HarmonyFinalizer, HarmonyPatch("Update")]
    private static void UpdateFinalizer(PlayerControllerB __instance, TerrainState __state)
    {
        if (__state.Active) __instance.hinderedMultiplier = __state.Hindered;
    }
}

using UnityEngine;

namespace LethalRPG;

/// <summary>
/// Overcharge skill: while its holder shocks an enemy, the Zap Gun's heat rise
/// and the growth of its pull are scaled by the skill's parameters, each
/// clamped to between 0 and 1.
/// </summary>
internal static class Overcharge
{
    /// <summary>The heat rise of one step, scaled by the heat share.</summary>
    public static float HeatStep(float rise, PatcherTool gun) =>
        rise * Guard.Run(Guard.Overcharge, HeatShare, gun, 1f);

    /// <summary>The pull growth of one step, scaled by the pull share.</summary>
    public static float PullStep(float growth, PatcherTool gun) =>
        growth * Guard.Run(Guard.Overcharge, PullShare, gun, 1f);

    internal static float HeatShare(PatcherTool gun) => Share(gun, "HeatSpeed");

    internal static float PullShare(PatcherTool gun) => Share(gun, "PullGrowth");

    private static float Share(PatcherTool gun, string key)
    {
        // Any other case returns 1, which leaves the rise and growth unchanged: no holder, a
        // target that is not an enemy, or a holder without the skill.
        if (gun == null || gun.playerHeldBy == null || gun.shockedTargetScript is not EnemyAICollisionDetect ||
            !RpgState.Has(gun.playerHeldBy, UpgradeType.Overcharge)) return 1f;
        return Clamped(RpgState.Param(UpgradeType.Overcharge, key));
    }

    /// <summary>
    /// NaN would spread through every later heat value, so it counts as 1; other values are
    /// clamped, e.g. 1.5 becomes 1 and -0.2 becomes 0.
    /// </summary>
    internal static float Clamped(float share) => float.IsNaN(share) ? 1 : Mathf.Clamp01(share);
}

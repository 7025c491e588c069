/*
 * Scales the weed killer spray bottle's kill rate, tank time and heal amount for a living holder
 * who has the PestControl upgrade. Each public method applies a factor to the game's value through
 * Guard.Run under the PestControl guard, with 1 as the fallback, so the value passes through
 * unchanged when the factor yields 1. Each factor returns 1 unless Applies finds a held weed
 * killer bottle whose holder is alive and has the upgrade. ContainerChildren is a separate
 * Transform-gathering helper.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalRPG
{
    // Pest Control: the weed killer spray bottle works for everyone; Pest Control refits the mixtures.
    internal static class PestControl
    {
        internal const float GamePlantRate = 2.2f;
        internal const float GameWeedRate = 1.7f;
        internal const float GameTankSeconds = 15f;
        internal const float GameHealAmount = 0.1f;
        /// <summary>
        /// Caps the saving below 1, so TankFactor stays at or above 0.1 and never reaches zero as a
        /// divisor.
        /// </summary>
        internal const float MaxTankSaving = 0.9f;       // cap of the tank-time saving

        public static float KillRate(float rate, SprayPaintItem item)
        {
            return rate * Guard.Run<SprayPaintItem, float>(Guard.PestControl, KillFactor, item, 1f);
        }

        public static float TankSeconds(float seconds, SprayPaintItem item)
        {
            // Dividing by a factor below 1 lengthens the tank time. For example, a saving of 0.25
            // gives a factor of 0.75, so 15 seconds becomes 20. At the 0.9 cap, 15 seconds becomes
            // 150.
            return seconds / Guard.Run<SprayPaintItem, float>(Guard.PestControl, TankFactor, item, 1f);
        }

        public static float HealAmount(float amount, SprayPaintItem item)
        {
            return amount * Guard.Run<SprayPaintItem, float>(Guard.PestControl, HealFactor, item, 1f);
        }

        internal static float KillFactor(SprayPaintItem item)
        {
            if (!Applies(item))
            {
                return 1f;
            }
            // The floor of 1 means the upgrade never lowers the rate. A KillSpeed parameter of 0.5
            // or 0 still gives a factor of 1.
            return Mathf.Max(1f, RpgState.Param(UpgradeType.PestControl, "KillSpeed"));
        }

        internal static float TankFactor(SprayPaintItem item)
        {
            if (!Applies(item))
            {
                return 1f;
            }
            return 1f - Mathf.Clamp(RpgState.Param(UpgradeType.PestControl, "TankSaving"), 0f, MaxTankSaving);
        }

        internal static float HealFactor(SprayPaintItem item)
        {
            if (!Applies(item))
            {
                return 1f;
            }
            return Mathf.Max(1f, RpgState.Param(UpgradeType.PestControl, "HealSpeed"));
        }

        private static bool Applies(SprayPaintItem item)
        {
            // A bottle lying on the floor, or a spray can that is not the weed killer, has no
            // holder here, so it gets a factor of 1.
            var holder = item != null && item.isWeedKillerSprayBottle && item.isHeld
                ? item.playerHeldBy
                : null;
            return holder != null && !holder.isPlayerDead && RpgState.Has(holder, UpgradeType.PestControl);
        }

        // Every Transform under a container, the container's own included. A null container
        // clears the list rather than failing.
        public static void ContainerChildren(GameObject container, bool includeInactive, List<Transform> results)
        {
            // A null results list is also tolerated on this path, through the null-conditional
            // Clear.
            if (container == null)
            {
                results?.Clear();
                return;
            }
            container.GetComponentsInChildren(includeInactive, results);
        }
    }
}

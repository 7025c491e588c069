using GameNetcodeStuff;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>
    /// Mechanic skill: a skilled driver's car takes less crash damage, and a skilled local player
    /// refuels a car in larger steps.
    /// </summary>
    internal static class Mechanic
    {
        internal const int GameOil = 4;
        internal const int MaxOil = 1000;

        private static VehicleController carriedFor;
        private static float carried;

        /// <summary>Clears the per-car crash carry with the rest of the run's state.</summary>
        public static void ResetSession()
        {
            carriedFor = null;
            carried = 0f;
        }

        /// <summary>
        /// The crash damage dealt to <paramref name="car"/>, lowered when its driver has the skill.
        /// </summary>
        public static int CrashDamage(int amount, VehicleController car)
        {
            return Guard.Run(Guard.Mechanic, Damage, amount, car, amount);
        }

        /// <summary>
        /// The oil added by one refuelling step, raised when the local player has the skill.
        /// </summary>
        public static int OilStep(int oil, VehicleController car)
        {
            return Guard.Run(Guard.Mechanic, Oil, oil, car, oil);
        }

        internal static int Damage(int amount, VehicleController car)
        {
            if (car == null || !Skilled(car.currentDriver)) return amount;
            // The carry belongs to one car; switching cars starts over so a fraction from another
            // car never lands on this one.
            if (car != carriedFor) { carriedFor = car; carried = 0f; }
            return Lowered(amount, RpgState.Param(UpgradeType.Mechanic, "DamageTaken"), ref carried);
        }

        internal static int Oil(int oil, VehicleController car)
        {
            // Refuelling is sped up by the local player's skill, not by who drives the car.
            if (car == null || !Skilled(RpgState.LocalPlayer)) return oil;
            return Raised(oil, RpgState.Param(UpgradeType.Mechanic, "RepairSpeed"));
        }

        private static bool Skilled(PlayerControllerB player)
        {
            return player != null && !player.isPlayerDead && RpgState.Has(player, UpgradeType.Mechanic);
        }

        /// <summary>
        /// <paramref name="amount"/> scaled by <paramref name="share"/>, rounded down. The fraction
        /// lost to rounding is kept in <paramref name="carried"/> and added to the next hit, so small
        /// pieces accumulate instead of vanishing. Never returns more than <paramref name="amount"/>.
        /// </summary>
        internal static int Lowered(int amount, float share, ref float carried)
        {
            // A NaN share would make the result meaningless, so the hit is passed through whole.
            if (amount <= 0 || float.IsNaN(share)) return amount;
            float owed = amount * Mathf.Clamp01(share) + Mathf.Clamp01(carried);
            // Flooring alone could turn a product meant to be whole, such as 10 * 0.3 = 2.9999998,
            // into 2; the small nudge keeps it at 3.
            int lowered = Mathf.Min(amount, (int)System.Math.Floor(owed + 0.0001f)); // epsilon: exact dividends never float below the cut they mean
            // Only the lost fraction is kept, at most 1: 7 * 0.5 = 3.5 returns 3 and carries 0.5,
            // so the next 7 gives 4.0 and returns 4.
            carried = Mathf.Clamp01(owed - lowered);
            return lowered;
        }

        /// <summary>
        /// <paramref name="oil"/> scaled by <paramref name="speed"/> and rounded to the nearest whole
        /// unit. Only speeds above 1 apply; the result never drops below <paramref name="oil"/> and is
        /// capped at <see cref="MaxOil"/> unless <paramref name="oil"/> itself is larger.
        /// </summary>
        internal static int Raised(int oil, float speed)
        {
            if (oil <= 0 || float.IsNaN(speed) || speed <= 1f) return oil;
            // Rounds half up in double, for example 4 * 1.5 = 6 and 5 * 1.25 = 6.25 give 6, 5 *
            // 1.3 = 6.5 gives 7.
            double scaled = System.Math.Floor(oil * (double)speed + 0.5); // nearest full oil, half steps up
            // Past the cap the result is MaxOil, but an incoming step already above it is passed
            // through unchanged.
            if (scaled >= MaxOil) return System.Math.Max(oil, MaxOil);
            return System.Math.Max(oil, (int)scaled);
        }
    }
}

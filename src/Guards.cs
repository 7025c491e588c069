/*
 * Counts faults per named area and holds two upgrade hooks that run under such areas. A GuardArea
 * adds up caught errors, logs the first few distinct ones, and at its limit switches off once,
 * running an optional callback and posting a notice; Reset re-arms it. GentleCollector lowers a
 * held item's grab chance for a living holder with the upgrade and clears its pocket flag.
 * GhostStep relays crouch changes and scales the range of crouched footstep noise. Both hooks pass
 * their work through Guard.Run with an area from Guard.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG
{
    internal sealed class GuardArea
    {
        /// <summary>Named faults with a stack trace, after that only a count: an item that faults the same every
        /// tick would otherwise fill the log and the disk.</summary>
        private const int MaxLogged = 5;

        private readonly System.Action switchedOff;
        /// <summary>
        /// Distinct "type: message" keys already logged; capped at MaxLogged, so at most five
        /// faults per area get a full log line until Reset.
        /// </summary>
        private readonly HashSet<string> logged = new HashSet<string>();

        /// <param name="limit">Failures before the area switches off until the next lobby; 0 for no limit.</param>
        public GuardArea(string name, int limit = Guard.DefaultLimit, System.Action switchedOff = null)
        {
            Name = name;
            Limit = limit;
            this.switchedOff = switchedOff;
        }

        public readonly string Name;
        public readonly int Limit;
        public int Errors { get; private set; }
        public bool Disabled { get; private set; }

        /// <summary>A caught exception: logged and added up. A fault must always be visible in the log, otherwise
        /// the mod quietly does nothing.</summary>
        public void Fail(Exception error)
        {
            // Counted before the try block, so the count grows even if logging or switching off
            // throws.
            Errors++;
            try
            {
                // The size check runs first, so once five keys are stored no key is added; a
                // repeat of a stored key makes Add return false and is only counted.
                if (logged.Count < MaxLogged && logged.Add(error.GetType().FullName + ": " + error.Message))
                {
                    Plugin.Log.LogError(string.Format("Error in {0} (error {1}): {2}", Name, Errors, error));
                }

                SwitchOffAtLimit();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>An unexpected value rather than an exception: keeps to one count per event.</summary>
        public void Count()
        {
            Errors++;
            try
            {
                SwitchOffAtLimit();
            }
            catch (Exception)
            {
                // Counting a fault must not become a new fault on top of it.
            }
        }

        private void SwitchOffAtLimit()
        {
            // With Limit 3 the third fault switches off and reports; the fourth finds Disabled set
            // and does nothing more. A Limit of 0 or below never switches off.
            if (Limit > 0 && Errors >= Limit && !Disabled)
            {
                // Set before the callback and notice, so if either throws the area still stays off
                // and the report is not repeated.
                Disabled = true;
                Plugin.Log.LogError(string.Format("{0} was switched off until the next lobby after {1} errors.", Name, Errors));
                switchedOff?.Invoke();

                RpgNotices.ShowNow("LethalRPG error", Name + " was switched off after errors, the rest keeps working. See the BepInEx log; 'rpg info' lists it.");
            }
        }

        internal void Reset()
        {
            // Clearing logged lets the first five distinct faults be logged again after a reset.
            Errors = 0;
            Disabled = false;
            logged.Clear();
        }
    }

    internal static class GentleCollector
    {
        internal const int Draws = 100;

        /// <summary>
        /// The last argument to Guard.Run equals what the wrapped method returns when the upgrade
        /// does not apply.
        /// </summary>
        public static int GrabChance(int chance, AnimatedItem item) =>
            Guard.Run(Guard.GentleCollector, Chance, chance, item, chance);
        /// <summary>
        /// True only for an item that was in a pocket and whose RollsFromPocket returned false;
        /// with the upgrade this gives false.
        /// </summary>
        public static bool PocketSkipsRoll(bool wasInPocket, AnimatedItem item) =>
            wasInPocket && !Guard.Run(Guard.GentleCollector, RollsFromPocket, item, false);

        internal static int Chance(int chance, AnimatedItem item)
        {
            if (!Applies(item))
            {
                return chance;
            }

            return Lowered(chance, RpgState.Param(UpgradeType.GentleCollector, "QuietChance"));
        }

        internal static bool RollsFromPocket(AnimatedItem item)
        {
            if (!Applies(item))
            {
                return false;
            }

            // Writes the wasInPocket field through the field reference; the animator's grab bool
            // is reset to match.
            WasInPocket(item) = false;
            if (item.itemAnimator != null)
            {
                item.itemAnimator.SetBool(item.grabItemBoolString, false);
            }

            return true;
        }

        /// <summary>Math.Floor((min(chance,99) + 1) * (1 - quiet)) - 1</summary>
        internal static int Lowered(int chance, float quiet)
        {
            if (chance < 0)
            {
                return chance;
            }

            // Chance 40 with quiet 0.5 gives floor(41 * 0.5) - 1 = 19; chance 150 with quiet 0.25
            // is capped to 99 and gives 74. The 0.0001 lifts products that float rounding leaves a
            // hair below a whole number.
            return (int)System.Math.Floor((System.Math.Min(chance, Draws - 1) + 1)
                * (1f - UnityEngine.Mathf.Clamp01(quiet)) + 0.0001f) - 1;
        }

        private static bool Applies(AnimatedItem item)
        {
            PlayerControllerB holder = item != null ? item.playerHeldBy : null;
            // A null item, no holder or a dead holder leaves the chance unchanged.
            return holder != null && !holder.isPlayerDead && RpgState.Has(holder, UpgradeType.GentleCollector);
        }

        private static readonly AccessTools.FieldRef<AnimatedItem, bool> WasInPocket =
            AccessTools.FieldRefAccess<AnimatedItem, bool>("wasInPocket");
    }

    internal static class GhostStep
    {
        /// <summary>Which crouch state was relayed, and for whom.</summary>
        private static PlayerControllerB sentFor;
        private static bool sent;

        public static void ResetSession()
        {
            sentFor = null;
            sent = false;
        }

        internal static void CrouchSent(PlayerControllerB player, bool crouching)
        {
            if (player == null || !Patches.LocalPlayer.Is(player))
            {
                return;
            }

            sentFor = player;
            sent = crouching;
        }

        internal static void Tick(PlayerControllerB player)
        {
            // A different player starts from an assumed "not crouching", so a standing player
            // triggers no send.
            if (sentFor != player)
            {
                sentFor = player;
                sent = false;
            }

            // With the upgrade, crouching while sent is false relays true and standing up later
            // relays false; dead, uncontrolled or non-upgraded players keep the last recorded
            // value.
            if (player.isCrouching == sent || player.isPlayerDead || !player.isPlayerControlled
                || !RpgState.Has(player, UpgradeType.GhostStep))
            {
                return;
            }

            sent = player.isCrouching;
            SendCrouch(player, sent);
        }

        public static void FootstepNoise(RoundManager round, UnityEngine.Vector3 position, float range,
            float loudness, int timesPlayedInSameSpot, bool noiseIsInsideClosedShip, int noiseId,
            PlayerControllerB player)
        {
            float left = Guard.Run(Guard.GhostStep, NoiseLeft, player, 1f);
            // At zero or below no noise is played at all.
            if (left <= 0f)
            {
                return;
            }

            // Only the range is scaled: a share of 0.25 turns range 10 into 2.5, while loudness
            // stays as given.
            round.PlayAudibleNoise(position, range * left, loudness, timesPlayedInSameSpot, noiseIsInsideClosedShip,
                noiseId);
        }

        internal static float NoiseLeft(PlayerControllerB player)
        {
            if (player == null || !player.isCrouching || !RpgState.Has(player, UpgradeType.GhostStep))
            {
                return 1f;
            }

            return Share(RpgState.Param(UpgradeType.GhostStep, "NoiseLeft"));
        }

        /// <summary>
        /// NaN counts as full noise; other values are clamped, so 1.5 gives 1 and -0.2 gives 0,
        /// which silences the step.
        /// </summary>
        internal static float Share(float left)
            => float.IsNaN(left) ? 1f : UnityEngine.Mathf.Clamp01(left);

        /// <summary>
        /// A writable field, so assigning another delegate changes how Tick relays the state.
        /// </summary>
        internal static System.Action<PlayerControllerB, bool> SendCrouch =
            (player, crouching) => player.SyncCrouchingClientRpc(crouching);
    }
}

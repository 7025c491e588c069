/*
 * Keeps players with IronGrip from losing their items to the kidnapper fox and from being lifted
 * by tulip snakes. For the fox, a prefix and a finalizer on the fox's Update wrap each call with a
 * static reference to that fox. The item-drop prefix cancels only the drops that happen inside
 * that window and only for the fox's own target. For the snakes, Prepare first checks the lift
 * method's IL for the start of the flight and leaves the patch unapplied if it is missing;
 * otherwise the prefix skips the lift for protected players.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace LethalRPG.Patches
{
    [PatchSkills(UpgradeType.IronGrip)]
    [HarmonyPatch]
    static class IronGripFoxPatch
    {
        /// <summary>
        /// This is non-null only while a fox's Update is running. Update calls run one after
        /// another, so a single slot serves every fox.
        /// </summary>
        static BushWolfEnemy foxUpdating;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BushWolfEnemy), "Update")]
        static void UpdatePrefix(BushWolfEnemy __instance) => foxUpdating = __instance;

        /// <summary>
        /// A finalizer runs even when Update throws, so the reference cannot outlive the call and
        /// cancel drops that were caused elsewhere.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(BushWolfEnemy), "Update")]
        static void UpdateFinalizer() => foxUpdating = null;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), "DropAllHeldItemsAndSync")]
        static bool DropAllHeldItemsAndSync(PlayerControllerB __instance)
        {
            if (foxUpdating != null && foxUpdating.targetPlayer == __instance && RpgState.Has(__instance, UpgradeType.IronGrip))
            {
                Plugin.Log.LogInfo("Iron Grip: " + RpgState.LogName(__instance) + " keeps their items (kidnapper fox)");
                return false;
            }
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BushWolfEnemy), "SetEnemyStunned")]
        static void SetEnemyStunnedPostfix(BushWolfEnemy __instance)
        {
            PlayerControllerB player = __instance.targetPlayer;
            if (player == null || GameNetworkManager.Instance == null || player != GameNetworkManager.Instance.localPlayerController || player.inShockingMinigame) return;
            if ((player.currentlyHeldObjectServer as PatcherTool)?.isShocking == true) player.inShockingMinigame = true;
        }
    }

    [PatchSkills(UpgradeType.IronGrip)]
    [HarmonyPatch(typeof(FlowerSnakeEnemy), "StartLiftingClungPlayer")]
    static class IronGripSnakePatch
    {
        static readonly FieldInfo ActivatedFlight = AccessTools.Field(typeof(FlowerSnakeEnemy), "activatedFlight");
        static readonly FieldInfo JetpackControls = AccessTools.Field(typeof(PlayerControllerB), "jetpackControls");

        /// <summary>
        /// Harmony first calls Prepare with a null original, and that call must return true. For
        /// the real target, returning false stops the patch from being applied.
        /// </summary>
        static bool Prepare(MethodBase original) => original == null || CheckLift(PatchProcessor.GetOriginalInstructions(original), original);

        internal static bool CheckLift(List<CodeInstruction> code, MethodBase original)
        {
            if (!Lifts(code))
            {
                IlTools.Missing(UpgradeType.IronGrip, original, "no start of the flight (activatedFlight and jetpackControls set to true)", "Iron Grip: found no start of the tulip snakes' flight in StartLiftingClungPlayer; the game or another mod may have changed this code.");
                return false;
            }
            IlTools.Found(UpgradeType.IronGrip, original);
            return true;
        }

        internal static bool Lifts(List<CodeInstruction> code) => SetsTrue(code, ActivatedFlight) && SetsTrue(code, JetpackControls);

        /// <summary>
        /// Looks for a store into the field that directly follows loading the constant 1. Indices
        /// start at 1 so that i - 1 is always valid. Max keeps the count from going negative, so
        /// zero or one instruction gives an empty range and false. With 5 instructions, the indices
        /// checked are 1 to 4.
        /// </summary>
        static bool SetsTrue(List<CodeInstruction> code, FieldInfo field) => Enumerable.Range(1, System.Math.Max(0, code.Count - 1)).Any(i => code[i].StoresField(field) && code[i - 1].LoadsConstant(1));

        [HarmonyPrefix]
        internal static bool LiftPrefix(FlowerSnakeEnemy __instance)
        {
            PlayerControllerB player = __instance.clingingToPlayer;
            if (player == null || !RpgState.Has(player, UpgradeType.IronGrip)) return true;
            if (player == RpgState.LocalPlayer) Plugin.Log.LogInfo("Iron Grip: " + RpgState.LogName(player) + " stays on the ground (tulip snakes)");
            return false;
        }
    }
}

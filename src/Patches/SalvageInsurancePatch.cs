using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalRPG.Patches;

/// <summary>
/// After a crew wipe, a share of the scrap in the ship room is kept and the rest is
/// deactivated; allPlayersDead is reported as false while DespawnPropsAtEndOfRound runs,
/// and the finalizer restores the original value even if the original throws.
/// </summary>
[PatchSkills(UpgradeType.SalvageInsurance)]
[HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
internal static class SalvageInsurancePatch
{
    private static void Prefix(RoundManager __instance, bool despawnAllItems, out bool __state)
    {
        var round = StartOfRound.Instance;
        // Records the real flag before it is changed, so the finalizer can restore it.
        __state = round != null && round.allPlayersDead;
        // Acts only on the server, after a wipe, when not despawning everything, and if any
        // connected player has the upgrade.
        if (!__state || despawnAllItems || !__instance.IsServer
            || !RpgState.ConnectedPlayers().Any(p => RpgState.Has(p, UpgradeType.SalvageInsurance))) return;

        var keep = RpgState.Param(UpgradeType.SalvageInsurance, "KeepShare");
        int kept = 0, kept_value = 0, lost = 0;
        foreach (var item in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (item == null || item.deactivated || !item.isInShipRoom || item.isHeld
                || item.itemProperties == null || !item.itemProperties.isScrap) continue;
            // Each item is kept independently; a KeepShare of 0.3 keeps about 3 in 10.
            if (Random.value <= keep)
            {
                kept++;
                kept_value += item.scrapValue;
            }
            else
            {
                item.deactivated = true;
                lost++;
            }
        }

        // Cleared so the original treats the round as survived; the finalizer puts the recorded
        // value back.
        round.allPlayersDead = false;
        Plugin.Log.LogInfo($"Salvage Insurance: kept {kept} scrap items worth {kept_value} after a crew wipe ({lost} lost)");
        RunJournal.Salvaged(kept, kept_value, lost);
        RpgNetwork.BroadcastNotice("Salvage Insurance",
            $"The crew was wiped out, but {kept} scrap items (${kept_value}) on the ship were saved.");
    }

    /// <summary>
    /// Also runs after an early return, when it just writes back the unchanged value.
    /// </summary>
    private static void Finalizer(bool __state)
    {
        if (StartOfRound.Instance != null) StartOfRound.Instance.allPlayersDead = __state;
    }
}

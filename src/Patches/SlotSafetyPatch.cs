using GameNetcodeStuff;
using HarmonyLib;

namespace LethalRPG.Patches;

/// <summary>
/// Ensures the slot capacity before switching to a slot, so items held in slots granted by
/// the inventory upgrade stay usable. Slot 50 and negative slots are left alone.
/// </summary>
[PatchSkills(UpgradeType.Inventory)]
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class SlotSafetyPatch
{
    [HarmonyPrefix, HarmonyPatch("SwitchToItemSlot")]
    private static void SwitchToItemSlot(PlayerControllerB __instance, int slot)
    {
        if (slot == StatApplier.UtilitySlot || slot < 0 || !Compat.InventoryUpgradeAllowed) return;
        // The value is slot + 1 because capacity is a count: slot 4 needs five slots.
        StatApplier.EnsureSlotCapacity(__instance, slot + 1);
        InventoryHud.EnsureCapacity(slot + 1);
    }
}

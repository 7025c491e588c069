/*
 * Hooks the round lifecycle. StartOfRound.Start resets session state, lets the host reset its own
 * state and load server data, registers networking, and adds the StatApplier and SkillMenu
 * components. OnDestroy tears this down. The host forwards client connects and disconnects, game
 * start, ship ready and quota completion to RpgServer, and SavePatches ties RpgServer saving and
 * game over to the game's save calls. For a joining client, item slots are grown before held items
 * are placed, and worn belts are rebuilt afterwards.
 */
namespace LethalRPG.Patches;

using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using HarmonyLib;

[PatchSkills(UpgradeType.SecondWind, UpgradeType.Vitality, UpgradeType.Inventory)]
[HarmonyPatch(typeof(StartOfRound))]
internal static class StartOfRoundPatches {
    [HarmonyPostfix]
    [HarmonyPatch(nameof(StartOfRound.Start))]
    internal static void Start(StartOfRound __instance) {
        Session.Reset();
        SessionLog.OnSessionStart();
        Compat.LogSummary();
        // The reset, logging and registration run on every peer; only the host resets its own
        // state and loads saved data.
        if (RpgState.IsServer) {
            Session.ResetHost();
            RpgServer.Load();
        }
        RpgNetwork.Register();
        // Both components live on the StartOfRound object, so Unity destroys them together with
        // it.
        __instance.gameObject.AddComponent<StatApplier>();
        __instance.gameObject.AddComponent<SkillMenu>();
        if (Compat.Notice() is string notice) { RpgNotices.Show("LethalRPG", notice); }
        SessionLog.CheckGameVersion();
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(StartOfRound.OnDestroy))]
    internal static void OnDestroy() {
        // As a prefix, this runs before the game's own teardown of the round object.
        RunJournal.OnLobbyEnd();
        RpgNetwork.Unregister();
        RpgState.ResetSession();
    }

    // Host only. Runs before the game drops the client, while its player can still be found.
    [HarmonyPrefix]
    [HarmonyPatch(nameof(StartOfRound.OnClientDisconnect))]
    internal static void OnClientDisconnect(ulong clientId) {
        if (RpgState.IsServer) {
            RpgServer.OnPlayerLeft(RpgState.PlayerForClient(clientId));
            RpgServer.OnClientLeft(clientId);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(StartOfRound.OnClientConnect))]
    internal static void OnClientConnect(ulong clientId) {
        // As a postfix, this runs after the game has handled the new connection.
        if (RpgState.IsServer) { RpgServer.OnClientConnected(clientId); }
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(StartOfRound.StartGame))]
    internal static void StartGame() {
        if (RpgState.IsServer) { RpgServer.SyncOwnership(true); }
    }

    [HarmonyPostfix]
    [HarmonyPatch("SetShipReadyToLand")]
    private static void SetShipReadyToLand() {
        if (RpgState.IsServer) {
            RunJournal.OnShipReady();
            // OnBackInOrbit runs under the OrbitSwitch guard. Onboarding and DayReport below run
            // on every peer, not only on the host.
            Guard.Run(Guard.OrbitSwitch, RpgServer.OnBackInOrbit);
        }
        Onboarding.OnShipReady();
        DayReport.OnShipReady();
    }

    // Daily skills reset once the dead players are revived.
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch("ReviveDeadPlayers")]
    private static void ReviveDeadPlayers() {
        // Priority.Last places this after other postfixes on ReviveDeadPlayers.
        LocalSkills.ResetDaily();
        if (StatApplier.Instance != null) { StatApplier.Instance.OnPlayersRevived(); }
    }

    // Let the stat applier drop a leaving player's state.
    [HarmonyPostfix]
    [HarmonyPatch(nameof(StartOfRound.OnPlayerDC))]
    internal static void OnPlayerDC(StartOfRound __instance, int playerObjectNumber) {
        PlayerControllerB[] players = __instance.allPlayerScripts;
        // The index is checked against the array, so a bad player number is ignored.
        if (players != null && playerObjectNumber >= 0 && playerObjectNumber < players.Length) {
            Guard.Run(Guard.Stats, StatApplier.OnPlayerLeft, players[playerObjectNumber]);
        }
    }

    // On the joining client, grow each holder's slots before the game places the held items.
    [HarmonyPrefix]
    [HarmonyPatch("SyncAlreadyHeldObjectsClientRpc")]
    private static void SyncAlreadyHeldObjects(StartOfRound __instance, int[] playersHeldBy, int[] itemSlotNumbers, int syncWithClient) {
        // This acts only on the client the RPC targets, and only when the inventory upgrade is
        // allowed.
        if (playersHeldBy == null || itemSlotNumbers == null || !Compat.InventoryUpgradeAllowed || NetworkManager.Singleton == null || syncWithClient != (int)NetworkManager.Singleton.LocalClientId) { return; }
        // Pairs are read up to the shorter of the two arrays.
        for (int i = 0; i < Mathf.Min(playersHeldBy.Length, itemSlotNumbers.Length); i++) {
            int playerId = playersHeldBy[i];
            int itemSlot = itemSlotNumbers[i];
            // The utility slot, negative slots and unknown player ids are skipped.
            if (itemSlot == StatApplier.UtilitySlot || itemSlot < 0 || playerId < 0 || playerId >= __instance.allPlayerScripts.Length) { continue; }
            // Slots are zero-based, so an item in slot 5 needs room for 6.
            StatApplier.EnsureSlotCapacity(__instance.allPlayerScripts[playerId], itemSlot + 1);
        }
    }

    // Rebuilds worn belts for late joiners.
    [HarmonyPostfix]
    [HarmonyPatch("SyncAlreadyHeldObjectsClientRpc")]
    private static void SyncAlreadyHeldObjectsPostfix(StartOfRound __instance, int syncWithClient) {
        // Like the prefix, this runs only on the targeted client, but it does not depend on the
        // inventory setting.
        if (NetworkManager.Singleton == null || syncWithClient != (int)NetworkManager.Singleton.LocalClientId) { return; }
        Guard.Run(Guard.Stats, StatApplier.SyncWornBelts, __instance.allPlayerScripts);
    }
}

[HarmonyPatch(typeof(GameNetworkManager))]
internal static class SavePatches {
    [HarmonyPostfix]
    [HarmonyPatch("SaveGameValues")]
    internal static void SaveGameValues() {
        // The game's save path triggers an RpgServer save only when RpgServer.GameSavesNow is set.
        if (RpgServer.GameSavesNow) { RpgServer.Save(); }
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(GameNetworkManager.ResetSavedGameValues))]
    internal static void ResetSavedGameValues(GameNetworkManager __instance) {
        // Game over is handled only on the peer that is hosting the game.
        if (__instance.isHostingGame) { RpgServer.OnGameOver(); }
    }
}

[HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
internal static class QuotaPatch {
    [HarmonyPrefix]
    internal static void Prefix(TimeOfDay __instance) {
        // As a prefix on the server, this sees the TimeOfDay before SetNewProfitQuota runs.
        if (__instance.IsServer) { RpgServer.OnQuotaCompleted(__instance); }
    }
}

// Stand-in for the game's round manager: the lobby's player slots, who is connected, the ship's phases and a day from landing to orbit.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Tracks which client holds which of the four player slots. Start hooks NetworkManager's connect
/// and disconnect callbacks and seats the host and every client already connected. OnClientConnect
/// hands out the lowest free slot along with ownership, and OnPlayerDC frees that slot again.
/// EndOfGame scores the day, despawns props, revives players, and then either advances the quota on
/// TimeOfDay or resets it.
/// </summary>
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts;
    public PlayerControllerB localPlayerController;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public int connectedPlayersAmount;

    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, newGameIsLoading, beganLoadingNewLevel;
    public bool firingPlayersCutsceneRunning, allPlayersDead, isChallengeFile;
    public int collidersAndRoomMask = 2305, scrapCollectedLastRound;
    public float fearLevel;
    public SelectableLevel currentLevel;
    public EndOfGameStats gameStats = new EndOfGameStats();

    // The ship scene holds four player objects and orbits the first moon.
    private void Awake()
    {
        Instance = this;
        allPlayerScripts = new PlayerControllerB[4];
        gameStats.allPlayerStats = new PlayerStats[allPlayerScripts.Length];
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            // Awake builds the four players itself, whereas the game's ship scene already contains
            // them.
            var player = new GameObject("Player (" + i + ")").AddComponent<PlayerControllerB>();
            player.playerClientId = (ulong)i;
            player.playerUsername = "Player #" + i;
            allPlayerScripts[i] = player;
            gameStats.allPlayerStats[i] = new PlayerStats();
        }
        currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
    }

    // The host holds slot 0; everyone connected gets a slot, and later joins and leaves are followed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        var network = NetworkManager.Singleton;
        if (network == null)
        {
            return;
        }
        network.OnClientConnectedCallback += OnClientConnect;
        network.OnClientDisconnectCallback += OnClientDisconnect;
        OnClientConnect(NetworkManager.ServerClientId);
        foreach (ulong clientId in network.ConnectedClientsIds.ToList())
        {
            OnClientConnect(clientId);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        var network = NetworkManager.Singleton;
        if (network != null)
        {
            network.OnClientConnectedCallback -= OnClientConnect;
            network.OnClientDisconnectCallback -= OnClientDisconnect;
        }
        if (Instance == this)
        {
            Instance = null;
        }
    }

    // The client takes the first free player slot; its own slot becomes the local player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClientConnect(ulong clientId)
    {
        int slot = 0;
        while (slot < allPlayerScripts.Length && ClientPlayerList.ContainsValue(slot))
        {
            slot++;
        }
        if (ClientPlayerList.ContainsKey(clientId) || slot == allPlayerScripts.Length)
        {
            return;
        }
        var player = allPlayerScripts[slot];
        ClientPlayerList[clientId] = slot;
        connectedPlayersAmount = ClientPlayerList.Count - 1;
        player.actualClientId = clientId;
        player.isPlayerControlled = true;
        player.isPlayerDead = false;
        player.health = 100;
        player.NetworkObject.ChangeOwnership(clientId);
        if (NetworkManager.Singleton != null && clientId == NetworkManager.Singleton.LocalClientId)
        {
            localPlayerController = player;
            if (GameNetworkManager.Instance != null)
            {
                GameNetworkManager.Instance.localPlayerController = player;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClientDisconnect(ulong clientId)
    {
        if (ClientPlayerList.TryGetValue(clientId, out int slot))
        {
            OnPlayerDC(slot, clientId);
        }
    }

    // The leaver's slot drops its items and is free again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        var player = allPlayerScripts[playerObjectNumber];
        player.DropAllHeldItems(true, true);
        player.isPlayerControlled = false;
        player.isPlayerDead = false;
        player.actualClientId = 0;
        ClientPlayerList.Remove(clientId);
        connectedPlayersAmount = ClientPlayerList.Count - 1;
    }

    // The ship lands on the routed moon (the host pulls the lever; its clients follow).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (!inShipPhase)
        {
            return;
        }
        // StartGame here only flips the phase flags and resets stats, with no moon scene loaded as
        // in the game.
        inShipPhase = false;
        ResetStats();
        shipHasLanded = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetStats()
    {
        foreach (var stats in gameStats.allPlayerStats)
        {
            stats.profitable = 0;
        }
    }

    // The ship takes off: props are cleared, the day is scored, the dead come back, the quota's deadline moves on.
    public void EndOfGame()
    {
        shipHasLanded = false;
        inShipPhase = true;
        allPlayersDead = ClientPlayerList.Values.All(slot => allPlayerScripts[slot].isPlayerDead);
        scrapCollectedLastRound = FindObjectsOfType<GrabbableObject>().Where(item => item.isInShipRoom && item.itemProperties.isScrap).Sum(item => item.scrapValue);
        if (IsServer && RoundManager.Instance != null)
        {
            RoundManager.Instance.DespawnPropsAtEndOfRound();
        }
        if (HUDManager.Instance != null && localPlayerController != null)
        {
            HUDManager.Instance.SetPlayerLevel(localPlayerController.isPlayerDead, false, allPlayersDead);
        }
        ReviveDeadPlayers();
        gameStats.daysSpent++;
        var time = TimeOfDay.Instance;
        if (IsServer && time != null)
        {
            if (time.daysUntilDeadline > 0)
            {
                time.daysUntilDeadline--;
            }
            else if (time.quotaFulfilled >= time.profitQuota)
            {
                time.SetNewProfitQuota();
            }
            else
            {
                gameStats.daysSpent = 0;
                time.profitQuota = 130;
                time.quotaFulfilled = time.timesFulfilledQuota = 0;
                time.daysUntilDeadline = 3;
                if (GameNetworkManager.Instance != null)
                {
                    GameNetworkManager.Instance.ResetSavedGameValues();
                }
            }
        }
        allPlayersDead = false;
        SetShipReadyToLand();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        foreach (int slot in ClientPlayerList.Values)
        {
            var player = allPlayerScripts[slot];
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.health = 100;
            player.criticallyInjured = false;
            player.isInsideFactory = false;
            player.isInHangarShipRoom = true;
        }
        if (HUDManager.Instance != null && localPlayerController != null)
        {
            HUDManager.Instance.UpdateHealthUI(100, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        shipIsLeaving = false;
        beganLoadingNewLevel = false;
    }

    // A joining client puts the items the others already hold into their slots.
    [ClientRpc]
    public void SyncAlreadyHeldObjectsClientRpc(ulong[] gObjects, int[] playersHeldBy, int[] itemSlotNumbers, int syncWithClient)
    {
        if (NetworkManager.Singleton == null || syncWithClient != (int)NetworkManager.Singleton.LocalClientId)
        {
            return;
        }
        for (int i = 0; i < gObjects.Length; i++)
        {
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(gObjects[i], out var networkObject))
            {
                continue;
            }
            var item = networkObject.GetComponent<GrabbableObject>();
            var player = allPlayerScripts[playersHeldBy[i]];
            item.playerHeldBy = player;
            item.isHeld = true;
            if (itemSlotNumbers[i] == 50) player.ItemOnlySlot = item;
            else player.ItemSlots[itemSlotNumbers[i]] = item;
        }
    }
}

public class EndOfGameStats
{
    public int daysSpent;
    public PlayerStats[] allPlayerStats = new PlayerStats[0];
}

public class PlayerStats
{
    public int profitable;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "41 Experimentation", riskLevel = "Safe";
    public int levelID;
    public bool planetHasTime = true;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public enum LevelWeatherType
{
    None = -1,
    DustClouds = 0,
    Rainy = 1,
    Stormy = 2,
    Foggy = 3,
    Flooded = 4,
    Eclipsed = 5
}

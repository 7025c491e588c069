// Stand-in for the game's managers: the quota clock, the moon's round (enemies, props, noise), the save and network session, the pause menu and the start-up screen.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    public int profitQuota = 130, quotaFulfilled, timesFulfilledQuota, daysUntilDeadline = 3;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public WeatherEffect[] effects = { new WeatherEffect(), new WeatherEffect(), new WeatherEffect(), new WeatherEffect(), new WeatherEffect(), new WeatherEffect() };
    public LocalVolumetricFog foggyWeather;

    private void Awake() => Instance = this;

    // The host reads the quota from the save.
    private void Start()
    {
        var network = GameNetworkManager.Instance;
        if (IsServer && network != null)
        {
            profitQuota = ES3.Load("ProfitQuota", network.currentSaveFileName, profitQuota);
            quotaFulfilled = ES3.Load("QuotaFulfilled", network.currentSaveFileName, quotaFulfilled);
            timesFulfilledQuota = ES3.Load("QuotaTimesFulfilled", network.currentSaveFileName, timesFulfilledQuota);
        }
    }

    // A met quota is followed by a higher one, with nothing sold towards it yet and three days to go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNewProfitQuota()
    {
        if (!IsServer)
        {
            return;
        }
        timesFulfilledQuota++;
        profitQuota += Mathf.RoundToInt(100f * (1f + timesFulfilledQuota * timesFulfilledQuota / 16f));
        quotaFulfilled = 0;
        daysUntilDeadline = 3;
    }
}

public class WeatherEffect
{
    public bool effectEnabled;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public float totalScrapValueInLevel;
    public bool dungeonIsGenerating;
    public LocalVolumetricFog indoorFog;
    public SteamValveHazard[] steamValves = new SteamValveHazard[0];
    public GameObject mapPropsContainer;

    private void Awake() => Instance = this;

    // Enemies within range that listen hear the noise; inside the closed ship it carries half as far.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip)
        {
            noiseRange /= 2f;
        }
        foreach (var enemy in SpawnedEnemies.ToArray())
        {
            if (enemy is INoiseListener listener && Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange)
            {
                listener.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
            }
        }
    }

    // Scrap left outside the ship is lost, all of it after a crew wipe or when asked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        if (!IsServer)
        {
            return;
        }
        bool wiped = StartOfRound.Instance != null && StartOfRound.Instance.allPlayersDead;
        foreach (var item in FindObjectsOfType<GrabbableObject>())
        {
            if (despawnAllItems || item.deactivated || (item.itemProperties.isScrap && (wiped || !item.isInShipRoom) && !item.isHeld))
            {
                Destroy(item.gameObject);
            }
        }
        SpawnedEnemies.Clear();
        totalScrapValueInLevel = 0f;
    }
}

public interface INoiseListener
{
    void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInSameSpot = 0, int noiseID = 0);
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1", username = "Player";
    public bool isHostingGame, disableSteam;
    public int gameVersionNum = 81;

    private static readonly string[] SavedValues = { "GroupCredits", "ProfitQuota", "QuotaFulfilled", "QuotaTimesFulfilled" };

    // The game starts with its project-wide input actions: Interact on E.
    private void Awake()
    {
        Instance = this;
        if (UnityEngine.InputSystem.InputSystem.actions == null)
        {
            var actions = ScriptableObject.CreateInstance<UnityEngine.InputSystem.InputActionAsset>();
            actions.AddActionMap("Movement").AddAction("Interact", UnityEngine.InputSystem.InputActionType.Button).AddBinding("<Keyboard>/e");
            UnityEngine.InputSystem.InputSystem.actions = actions;
        }
    }

    public void SaveGame() => SaveGameValues();

    // The host writes the crew's credits and the quota into the save file.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        if (!isHostingGame)
        {
            return;
        }
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null)
        {
            ES3.Save("GroupCredits", terminal.groupCredits, currentSaveFileName);
        }
        var time = TimeOfDay.Instance;
        if (time != null)
        {
            ES3.Save("ProfitQuota", time.profitQuota, currentSaveFileName);
            ES3.Save("QuotaFulfilled", time.quotaFulfilled, currentSaveFileName);
            ES3.Save("QuotaTimesFulfilled", time.timesFulfilledQuota, currentSaveFileName);
        }
    }

    // Fired: the save starts over with the game's own values.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues()
    {
        if (!isHostingGame)
        {
            return;
        }
        foreach (string key in SavedValues)
        {
            ES3.DeleteKey(key, currentSaveFileName);
        }
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;

    // The scene's players find the pause menu.
    private void Awake()
    {
        menuContainer = new GameObject("QuickMenu");
        menuContainer.SetActive(false);
        foreach (var player in FindObjectsOfType<PlayerControllerB>())
        {
            player.quickMenuManager = this;
        }
    }

    // The flag follows the menu's container each frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => isMenuOpen = menuContainer.activeSelf;
}

public class PreInitSceneScript : MonoBehaviour
{
    public GameObject FileCorruptedPanel, FileCorruptedDialoguePanel, FileCorruptedRestartButton, restartingGameText;

    private static readonly string[] GameFiles = { "LCGeneralSaveData", "LCSaveFile1", "LCSaveFile2", "LCSaveFile3" };

    // The error screen: a dialog with its text and button, and the restarting text, all hidden.
    private void Awake()
    {
        FileCorruptedPanel = Child("FileCorruptedPanel", transform, null);
        FileCorruptedDialoguePanel = Child("DialoguePanel", FileCorruptedPanel.transform,
            "Your files could not be loaded and may be corrupted. To start the game, the files can be deleted and the game restarted.");
        FileCorruptedRestartButton = Child("RestartButton", FileCorruptedDialoguePanel.transform, null);
        Child("Label", FileCorruptedRestartButton.transform, "[ Delete files and restart ]");
        restartingGameText = Child("RestartingGameText", FileCorruptedPanel.transform, "Restarting game...");
        restartingGameText.SetActive(false);
        FileCorruptedPanel.SetActive(false);
    }

    private static GameObject Child(string name, Transform parent, string text)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        if (text != null)
        {
            child.AddComponent<TextMeshProUGUI>().text = text;
        }
        return child;
    }

    // A settings file that cannot be read brings up the error screen.
    private void Start()
    {
        try
        {
            ES3.KeyExists("SelectedFile", "LCGeneralSaveData");
        }
        catch (System.Exception)
        {
            EnableFileCorruptedScreen();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableFileCorruptedScreen()
    {
        FileCorruptedPanel.SetActive(true);
        FileCorruptedDialoguePanel.SetActive(true);
    }

    // The screen's button.
    public void EraseFileAndRestart() => StartCoroutine(restartGameDueToCorruptedFile());

    // The game's own restart erases every file, then quits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator restartGameDueToCorruptedFile()
    {
        FileCorruptedDialoguePanel.SetActive(false);
        restartingGameText.SetActive(true);
        foreach (string file in GameFiles)
        {
            if (ES3.FileExists(file))
            {
                ES3.DeleteFile(file);
            }
        }
        yield return new WaitForSeconds(1f);
        Application.Quit();
    }
}

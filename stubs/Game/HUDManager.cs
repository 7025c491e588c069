// Stand-in for the game's HUD: health, tips, the weight counter and control tips, the clock, the hold bar, scan nodes, visor filters and the rank XP.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    public TextMeshProUGUI weightCounter, tipsPanelHeader, tipsPanelBody, healthCounter;
    public TextMeshProUGUI[] controlTipLines;
    public HUDElement Tooltips, Clock;
    public Image holdInteractionFillAmount;
    public Image[] itemSlotIconFrames, itemSlotIcons;
    public CanvasGroup holdInteractionCanvasGroup;
    public GameObject holdingTwoHandedItem;
    public bool displayingNewQuota;
    public float spitOnCameraAlpha = 1f;
    public int localPlayerXP;

    // The HUD canvas: the weight counter, three control tips under the tooltips' group, the tips panel,
    // the hold bar and four item slots, each a frame with its icon inside.
    private void Awake()
    {
        Instance = this;
        weightCounter = Make<TextMeshProUGUI>("WeightCounter", transform);
        healthCounter = Make<TextMeshProUGUI>("HealthCounter", transform);
        tipsPanelHeader = Make<TextMeshProUGUI>("TipsPanelHeader", transform);
        tipsPanelBody = Make<TextMeshProUGUI>("TipsPanelBody", transform);
        Tooltips = new HUDElement { canvasGroup = Make<CanvasGroup>("Tooltips", transform) };
        var tips = Tooltips.canvasGroup.transform;
        controlTipLines = new[] { Make<TextMeshProUGUI>("ControlTip1", tips), Make<TextMeshProUGUI>("ControlTip2", tips), Make<TextMeshProUGUI>("ControlTip3", tips) };
        Clock = new HUDElement { canvasGroup = Make<CanvasGroup>("Clock", transform) };
        holdInteractionCanvasGroup = Make<CanvasGroup>("HoldInteraction", transform);
        holdInteractionFillAmount = holdInteractionCanvasGroup.gameObject.AddComponent<Image>();
        holdInteractionFillAmount.fillAmount = 0f;
        holdingTwoHandedItem = new GameObject("HoldingTwoHandedItem");
        holdingTwoHandedItem.SetActive(false);
        var inventory = new GameObject("Inventory").transform;
        inventory.SetParent(transform, false);
        itemSlotIconFrames = new Image[4];
        itemSlotIcons = new Image[4];
        for (int i = 0; i < 4; i++)
        {
            itemSlotIconFrames[i] = Make<Image>("Slot" + i, inventory);
            itemSlotIconFrames[i].rectTransform.anchoredPosition = new Vector2(-90f + 60f * i, 40f);
            itemSlotIcons[i] = Make<Image>("Icon", itemSlotIconFrames[i].transform);
            itemSlotIcons[i].enabled = false;
        }
    }

    private static T Make<T>(string name, Transform parent) where T : Component
    {
        var made = new GameObject(name).AddComponent<T>();
        made.transform.SetParent(parent, false);
        return made;
    }

    // The local player's weight in pounds, and the visor.
    private void Update()
    {
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null)
        {
            weightCounter.text = Mathf.RoundToInt(Mathf.Clamp(local.carryWeight - 1f, 0f, 100f) * 105f) + " lb";
            SetScreenFilters();
        }
    }

    // The tip shows at once; a saved tip is shown once per key.
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (useSave && ES3.Load(prefsKey, "LCGeneralSaveData", false))
        {
            return;
        }
        if (useSave)
        {
            ES3.Save(prefsKey, true, "LCGeneralSaveData");
        }
        tipsPanelHeader.text = headerText;
        tipsPanelBody.text = bodyText;
        tipsPanelHeader.color = isWarning ? Color.red : Color.white;
    }

    public void UpdateHealthUI(int health, bool hurtPlayer = true) => healthCounter.text = health.ToString();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetClockVisible(bool visible) => Clock.targetAlpha = visible ? 1f : 0f;

    // Fills the hold bar; true once it is full.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HoldInteractionFill(float timeToHold, float speedMultiplier = 1f)
    {
        if (timeToHold <= 0f)
        {
            return true;
        }
        holdInteractionFillAmount.fillAmount += Time.deltaTime * speedMultiplier / timeToHold;
        if (holdInteractionFillAmount.fillAmount < 1f)
        {
            return false;
        }
        holdInteractionFillAmount.fillAmount = 0f;
        return true;
    }

    // Spit on the visor wears off by itself: spitOnCameraAlpha climbs from 0 (just hit) back to 1 (clear).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetScreenFilters()
    {
        if (spitOnCameraAlpha < 1f)
        {
            spitOnCameraAlpha += Time.deltaTime * 0.05f;
            if (spitOnCameraAlpha > 1f)
            {
                spitOnCameraAlpha = 1f;
            }
        }
    }

    // A node shows within its range band, and, when it asks for it, with nothing in between.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MeetsScanNodeRequirements(ScanNodeProperties node, PlayerControllerB playerScript)
    {
        if (node == null)
        {
            return false;
        }
        float distance = Vector3.Distance(playerScript.transform.position, node.transform.position);
        if (distance < (float)node.maxRange && distance > (float)node.minRange)
        {
            return !node.requiresLineOfSight
                || !Physics.Linecast(playerScript.gameplayCamera.transform.position, node.transform.position, out RaycastHit _, 256, QueryTriggerInteraction.Ignore);
        }
        return false;
    }

    public void PingScan_performed(InputAction.CallbackContext context)
    {
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || player.isPlayerDead || player.inTerminalMenu)
        {
            return;
        }
        foreach (var node in FindObjectsOfType<ScanNodeProperties>())
        {
            node.scanned = MeetsScanNodeRequirements(node, player);
        }
    }

    // The day's rank XP: surviving earns, dying and a lost crew cost.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerLevel(bool isDead, bool mostProfitable, bool allPlayersDead)
    {
        int gain = isDead ? -3 : 10;
        if (mostProfitable)
        {
            gain += 15;
        }
        if (allPlayersDead)
        {
            gain -= 5;
        }
        SetPlayerLevelSmoothly(gain);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerLevelSmoothly(int XPGain) => localPlayerXP = Mathf.Max(0, localPlayerXP + XPGain);
}

public class HUDElement
{
    public CanvasGroup canvasGroup;
    public float targetAlpha = 1f;
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange = 80, minRange = 2, nodeType;
    public bool requiresLineOfSight = true, scanned;
    public string headerText = "";
}

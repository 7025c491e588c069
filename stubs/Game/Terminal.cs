// Stand-in for the game's ship terminal: typed text, keyword pages (HELP, STORE, OTHER), store purchases and the crew's credits.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;
    public int textAdded;
    public TerminalNode currentNode;
    public TerminalNodesList terminalNodes;
    public int groupCredits = 60, numberOfItemsInDropship, playerDefinedAmount = 1;
    public bool terminalInUse;
    public PlaceableShipObject placeableObject;
    private InteractTrigger terminalTrigger;
    private int totalCostOfItems;
    private TerminalNode errorNode, tooPoorNode;

    private void Awake()
    {
        screenText = gameObject.AddComponent<TMP_InputField>();
        placeableObject = gameObject.AddComponent<PlaceableShipObject>();
        terminalTrigger = gameObject.AddComponent<InteractTrigger>();
    }

    // The terminal's own pages and keywords; the host reads the crew's credits from the save.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        errorNode = Node("[There was no action supplied with the word.]\n\n");
        tooPoorNode = Node("You could not afford these items!\nYour balance is [playerCredits].\n\n");
        var flashlight = Node("Ordered [variableAmount] flashlights. Your new balance is [playerCredits].\n\n");
        flashlight.itemCost = 15;
        terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        terminalNodes.allKeywords = new[]
        {
            Keyword("help", Node(">MOONS\nTo see the list of moons the autopilot can route to.\n\n>STORE\nTo see the company store's selection of useful items.\n\n>OTHER\nTo see the list of other commands\n\n")),
            Keyword("store", Node("Welcome to the Company store.\n\n* Flashlight  //  Price: $15\n\n")),
            Keyword("other", Node("Other commands:\n\n>VIEW MONITOR\nTo toggle on AND off the main monitor's map cam\n\n>SCAN\nTo scan for the number of items left on the current planet.\n\n")),
            Keyword("flashlight", flashlight),
        };
        var network = GameNetworkManager.Instance;
        if (IsServer && network != null)
        {
            groupCredits = ES3.Load("GroupCredits", network.currentSaveFileName, groupCredits);
        }
    }

    private static TerminalNode Node(string text)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = text;
        node.clearPreviousText = true;
        return node;
    }

    private static TerminalKeyword Keyword(string word, TerminalNode result)
    {
        var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        keyword.word = word;
        keyword.specialKeywordResult = result;
        return keyword;
    }

    public void BeginUsingTerminal()
    {
        terminalInUse = placeableObject.inUse = true;
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player != null)
        {
            player.inTerminalMenu = true;
        }
        LoadNewNode(terminalNodes.allKeywords[0].specialKeywordResult);
    }

    public void QuitTerminal()
    {
        terminalInUse = placeableObject.inUse = false;
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player != null)
        {
            player.inTerminalMenu = false;
        }
    }

    // Enter: the typed sentence picks a node; a node with a price is bought first.
    public void OnSubmit()
    {
        var node = ParsePlayerSentence();
        if (node != null && node.itemCost > 0)
        {
            LoadNewNodeIfAffordable(node);
        }
        else if (node != null)
        {
            LoadNewNode(node);
        }
    }

    // The first typed word picks the keyword it begins (at least three letters); nothing typed gives no node.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - textAdded).Trim().ToLowerInvariant();
        string word = typed.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (word == null)
        {
            return null;
        }
        var keyword = terminalNodes.allKeywords.FirstOrDefault(k => k.word == word)
            ?? (word.Length >= 3 ? terminalNodes.allKeywords.FirstOrDefault(k => k.word.StartsWith(word, StringComparison.Ordinal)) : null);
        return keyword != null ? keyword.specialKeywordResult : errorNode;
    }

    // Placeholders such as [playerCredits] stay as they are.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        // Unlike the game's terminal, which fills in placeholders such as [playerCredits] before
        // showing a node, this stub puts the stored text on screen unchanged.
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + "\n\n" + node.displayText;
        textAdded = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        totalCostOfItems = node.itemCost * playerDefinedAmount;
        if (groupCredits < totalCostOfItems)
        {
            LoadNewNode(tooPoorNode);
            return;
        }
        groupCredits -= totalCostOfItems;
        numberOfItemsInDropship += playerDefinedAmount;
        SyncGroupCreditsClientRpc(groupCredits, numberOfItemsInDropship);
        LoadNewNode(node);
    }

    // -1 items leaves the dropship's count as it is.
    [ClientRpc]
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        if (numItemsInShip != -1)
        {
            numberOfItemsInDropship = numItemsInShip;
        }
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "", terminalEvent = "";
    public bool clearPreviousText, overrideOptions;
    public int maxCharactersToType = 25, itemCost, buyRerouteToMoon = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class PlaceableShipObject : MonoBehaviour
{
    public bool inUse;
}

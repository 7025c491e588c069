/*
 * Draws a scaled, framed IMGUI skill menu over the game: upgrade list or tree pages, stats, rules
 * with self-test and debug tools, a guide, and a crew and build page, chosen by a tab index.
 * Update runs first each frame: it runs the button work queued in the previous GUI passes,
 * refreshes the debug and self-test readings, and opens or closes the menu while setting the
 * player's menu flags and the cursor. OnGUI builds the styles once in EnsureLook, then calls Draw,
 * which picks the page for the current tab. Buttons never change state inside OnGUI; they queue
 * closures in deferred, and hover and detail-box size gathered during Repaint only take effect on
 * the next frame. Purchases and debug actions are text requests sent through RpgClient.Submit or
 * the TerminalCommands entry points, for the local player, one chosen player, or the whole crew.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalRPG;

// In-game skill menu, toggled with the menu key, matching the Lethal Company terminal
// style: pixel font, black and accent palette, corner brackets. Actions are applied on
// the same server command path as the terminal, so both stay in sync.
internal class SkillMenu : MonoBehaviour
{
    // Tab names are written out, never icons: the game font lacks arrows and similar symbols.
    internal static readonly string[] TabNames = ["BODY", "TOOLS", "UNIQUE", "ULTIMATE", "STATS", "CREW & BUILD", "RULES", "GUIDE"];
    /// <summary>
    /// Tab indexes into TabNames. Draw first sends any index below Upgrades.Pages.Length to an
    /// upgrade page and only then compares these constants; the crew and build tab has no constant
    /// and is reached through Draw's final else.
    /// </summary>
    private const int StatsTab = 4;
    private const int RulesTab = 6;
    internal const int GuideTab = 7;

    // The keys that select a tab, in tab order: the number row, then the numpad; Q and E
    // step back and forward.
    internal static readonly Key[] TabKeys = [.. Enumerable.Range(0, TabNames.Length).Select(i => (Key)((int)Key.Digit1 + i)),
        .. Enumerable.Range(0, TabNames.Length).Select(i => (Key)((int)Key.Numpad1 + i)), Key.Q, Key.E];

    // Digits and numpad pick a tab directly; Q and E step back and forward, wrapping around.
    internal static int TabAfterKey(Key key, int tab, int count, bool typing)
    {
        // -1 means "no change". Typing in chat or an empty tab count returns it at once, which
        // also keeps the modulo below from dividing by zero.
        if (typing || count <= 0) return -1;
        // Relies on Digit1..Digit9 and Numpad1..Numpad9 each being consecutive in the Key enum, so
        // Digit3 gives pick 2 and Numpad1 gives pick 0. Digit0 and Numpad0 fall outside both
        // ranges and give -1.
        var pick = (int)key >= (int)Key.Digit1 && (int)key <= (int)Key.Digit9 ? (int)key - (int)Key.Digit1
            : (int)key >= (int)Key.Numpad1 && (int)key <= (int)Key.Numpad9 ? (int)key - (int)Key.Numpad1 : -1;
        // A digit past the last tab is ignored, not clamped: with 8 tabs, Digit9 gives pick 8, so
        // the result is -1 and the tab stays.
        if (pick >= 0) return pick < count ? pick : -1;
        // Adding count before subtracting keeps the result non-negative. With 8 tabs, Q on tab 0
        // gives (0 + 8 - 1) % 8 = 7, and E on tab 7 gives 0.
        return key == Key.Q ? (tab + count - 1) % count
            : key == Key.E ? (tab + 1) % count : -1;
    }

    /// <summary>
    /// One shared GUIContent that WrapLabel and LineHeight reuse for CalcHeight. Each call
    /// overwrites its text, so it holds nothing from one measurement to the next.
    /// </summary>
    private static readonly GUIContent measured = new();
    /// <summary>
    /// The accent HudColor falls back to when the HUD colour is missing or too dull.
    /// </summary>
    private static readonly Color DefaultAccent = new(1f, 0.38f, 0.1f);

    // The skill tree: selected is white, needed nodes blue and nodes one upgrade away green.
    internal static readonly Color TreeSelectedColor = Color.white;
    internal static readonly Color TreeUnlockColor = new(0.30f, 0.9f, 0.38f);
    internal static readonly Color TreeNeedColor = new(0.28f, 0.74f, 1f);
    /// <summary>
    /// Set in Awake and cleared in OnDestroy. The static entry points ShowResult, IsOpen,
    /// HoldMenuFlag and CloseAfterErrors all go through it and do nothing while it is null.
    /// </summary>
    internal static SkillMenu instance;

    public static bool IsOpen => instance != null && instance.open;

    /// <summary>
    /// Read from the config on every access, so the LIST/TREE choice applies to every page that
    /// offers it and is remembered.
    /// </summary>
    internal static bool TreeView => Plugin.Cfg.SkillView.Value == SkillView.Tree;

    // Work done from a button, run at the next Update instead of inside OnGUI.
    private readonly List<Action> deferred = [];
    /// <summary>
    /// Whether the menu is showing. Only Open and Close change it, and OnGUI draws nothing while it
    /// is false.
    /// </summary>
    private bool open;
    private int tab;
    private Vector2 scroll;
    /// <summary>
    /// The footer message. Empty shows the default footer line; ShowResult fills it and statusOk
    /// picks its colour and its "&gt;&gt;" or "!!" prefix.
    /// </summary>
    internal string status = "";
    internal bool statusOk = true;
    /// <summary>
    /// Starts false and is set on the first Open, so TabOnOpen can send a newcomer to the guide
    /// only on that first open.
    /// </summary>
    private bool openedThisLobby;
    /// <summary>
    /// The id of the ConfirmButton currently armed, or null. Tab changes, view changes, Open and a
    /// new debug target all clear it, so an armed button can't be confirmed on another page.
    /// </summary>
    private string pendingConfirm;
    /// <summary>
    /// Time.unscaledTime at arming, so the ConfirmDelay wait still passes while the game's time
    /// scale is changed.
    /// </summary>
    private float confirmArmedAt;
    private const float ConfirmDelay = 0.5f;   // a confirm button must not answer a click aimed at the menu behind it
    internal int debugTarget;   // -1 all players, 0 this PC, otherwise a client id + 1
    private const int AllPlayers = -1;
    /// <summary>
    /// The text of the host's debug "crew" command. UpdateDebug refreshes it every half second
    /// while showCrewState is on and the menu is open.
    /// </summary>
    private string crewState = "";
    private bool showCrewState;
    private float crewStateAt;
    /// <summary>
    /// Self-test page text. Close empties it, and UpdateSelfTest refreshes it on the selfTestAt
    /// schedule using the two refresh intervals below.
    /// </summary>
    private string selfTestText = "";
    private bool showSelfTest;
    private float selfTestAt;
    private bool scrollToSelfTest;  // the next layout pass brings the page into view
    internal int crewSlot;  // 0 when no line is chosen; otherwise the slot whose full block is showing

    // Shown beside the crew lines until one is chosen.
    internal const string CrewDetailHint = "Click a player's line to see them in full, as 'rpg crew (slot)' shows them in the terminal.";

    /// <summary>
    /// Hover works in two steps. DrawUpgrades writes hoverThisFrame during Repaint, and Draw copies
    /// it into hovered at the end of that pass, so each event of the next frame sees the same
    /// hovered row.
    /// </summary>
    private UpgradeType? hovered;
    private UpgradeType? hoverThisFrame;
    /// <summary>
    /// The tree node whose details and buy buttons show. Clicks toggle it; tab or view changes
    /// clear it; DrawTree drops it once the node is no longer on the page.
    /// </summary>
    internal UpgradeType? treeSelected;
    /// <summary>
    /// Same two-step handoff as hovered, for tree nodes; it only decides which edges are drawn
    /// bright.
    /// </summary>
    private UpgradeType? treeHovered;
    private UpgradeType? treeHoverThisFrame;

    // ----------------------------------------------------------------------
    // Look and layout. Sizes are in GUI units, scaled to the screen by MenuScaleFor.
    // ----------------------------------------------------------------------
    private const float DesignHeight = 1080f;   // the layout below is drawn for a 1920x1080 screen
    /// <summary>
    /// Draw clamps this to the screen width less 40, and MenuScaleFor uses the same 40 margin when
    /// it works out the largest scale that fits.
    /// </summary>
    private const float PanelWidth = 1200f;
    private const float PanelHeight = 980f;
    /// <summary>
    /// Used only by MenuScaleFor: a scale is allowed only if it leaves at least this much panel
    /// height, plus margin, on the screen.
    /// </summary>
    private const float MinPanelHeight = 680f;  // never shrink below this when the window runs out of room
    internal const float MinMenuScale = 0.75f;
    internal const float MaxMenuScale = 1.5f;
    /// <summary>
    /// The tallest list row. Draw also subtracts it from the panel height to get the layout area,
    /// leaving room at the bottom for the frame.
    /// </summary>
    private const float MaxRowHeight = 44f;
    private const float MinRowHeight = 32f;
    /// <summary>
    /// The detail box's starting height. DrawProfile also uses it as the width of the PROFILE label
    /// column.
    /// </summary>
    private const float DetailsHeight = 150f;
    /// <summary>
    /// FitRows subtracts this from the area height to get what is left for rows. It covers the
    /// header, tabs, rules, details box and footer.
    /// </summary>
    private const float PageOverhead = 350f;    // room on a list page not taken by the rows

    /// <summary>
    /// FitRows sets listScrolls, listHeight and rowHeight each frame before the list or tree is
    /// drawn.
    /// </summary>
    private bool listScrolls;
    private float listHeight;
    private float rowHeight = MaxRowHeight;
    /// <summary>
    /// The height DrawDetails measured for its text on the last pass. At Repaint, Draw raises
    /// detailsHeight to it.
    /// </summary>
    private float detailsNeed;
    private float detailsScale;                  // the screen scale the box was measured at
    private float detailsHeight = DetailsHeight; // an overfull detail box grows its own box, not a screen's worth of rows
    /// <summary>
    /// -1 matches no tab, so the first upgrade page drawn always starts the detail box at
    /// DetailsHeight.
    /// </summary>
    private int detailsTab = -1;

    /// <summary>
    /// The guide's two columns plus the gap come to 560 + 10 + 540 = 1110, which fits the 1144-unit
    /// inner width of a full-size panel (1200 less 28 on each side).
    /// </summary>
    private const float GuideTextWidth = 560f;
    private const float GuideSideWidth = 540f;
    private const float GuideGap = 10f;
    private const float ShipLabelColumn = 110f;
    private const int TextMargin = 8;
    private const int BoxPadding = 14;
    private const int DetailsPaddingY = 10;
    private const int ScrollbarWidth = 8;
    private const int ScrollbarGap = 10;
    private const int TabFontSize = 21;
    private const int ButtonPadding = 14;
    private const int ButtonMargin = 10;
    private const int ViewFontSize = 18;
    private const int ViewPadding = 8;
    private const int FooterFontSize = 18;

    /// <summary>
    /// Null until EnsureLook runs. EnsureLook treats a non-null skin as "styles already built", and
    /// OnDestroy destroys it.
    /// </summary>
    private GUISkin skin;
    private Color accent;
    private Color text;
    private Color muted;
    private Color warn;
    private GUIStyle panel;
    private GUIStyle title;
    private GUIStyle subtitle;
    private GUIStyle info;
    private GUIStyle tabStyle;
    private GUIStyle tabActive;
    private GUIStyle row;
    private GUIStyle rowHover;
    private GUIStyle nameStyle;
    private GUIStyle effectStyle;
    private GUIStyle smallStyle;
    private GUIStyle blockedStyle;
    private GUIStyle priceStyle;
    private GUIStyle priceWarnStyle;
    private GUIStyle tagStyle;
    private GUIStyle mono;
    private GUIStyle monoWrap;
    private GUIStyle statusStyle;
    private GUIStyle footer;
    private GUIStyle details;
    private GUIStyle detailTitle;
    private GUIStyle detailText;
    private GUIStyle rowButton;
    private GUIStyle boxButton;
    private GUIStyle confirmButton;
    private GUIStyle crewLine;
    private GUIStyle crewLineChosen;
    private GUIStyle crewHead;
    private GUIStyle stepWord;
    private GUIStyle shipBox;
    private GUIStyle shipLabel;
    private GUIStyle shipValue;
    private GUIStyle viewStyle;      // the LIST | TREE change, drawn at the top right of a list page
    private GUIStyle viewActive;
    private GUIStyle treeOwned;
    private GUIStyle treeLearnable;
    private GUIStyle treeShort;
    private GUIStyle treeDim;
    private GUIStyle treeRoot;
    private GUIStyle treeBadge;
    private GUIStyle treeLegend;
    /// <summary>
    /// A 1x1 white texture. Fill tints it through GUI.color, so a single texture draws every solid
    /// colour.
    /// </summary>
    private Texture2D pixel;
    /// <summary>
    /// A 1x4 strip with one dark row. DrawFrameDetails tiles it over the panel.
    /// </summary>
    private Texture2D scanlines;
    /// <summary>
    /// GUIContent objects per tree node index, kept between frames. TreeFor only replaces their
    /// text, so a redraw creates no new contents.
    /// </summary>
    private readonly List<GUIContent> treeTexts = [];
    private readonly List<GUIContent> treeBadges = [];
    private readonly List<GUIContent> treeLegendTexts = [];
    /// <summary>
    /// Every texture made through Texture() is added here, so OnDestroy can destroy all of them
    /// together.
    /// </summary>
    private Texture2D[] textures = Array.Empty<Texture2D>();
    /// <summary>
    /// Static and set only when GameFont falls back to an OS font. Only that created font is
    /// destroyed in OnDestroy; a game font found by GameFont is not kept here.
    /// </summary>
    private static Font ownFont;

    internal const string PointAtHint = "Point at an upgrade for details.";
    internal const string ClickHint = "Click a skill for details.";
    /// <summary>
    /// The host refreshes the self-test page every 0.25 s while it shows; a client, whose page
    /// comes from the last run it knows, refreshes once a second.
    /// </summary>
    private const float SelfTestRefresh = 0.25f;
    private const float SelfTestClientRefresh = 1f;

    // ----------------------------------------------------------------------
    // Lifecycle
    // ----------------------------------------------------------------------
    private void Awake() => instance = this;

    /// <summary>
    /// Closes first, so the player's menu flags are cleared and the cursor is locked again before
    /// the look's assets go.
    /// </summary>
    private void OnDestroy()
    {
        if (open) Close(RpgState.LocalPlayer);
        foreach (var texture in textures) if (texture != null) Destroy(texture);
        if (skin != null) Destroy(skin);
        if (ownFont != null) { Destroy(ownFont); ownFont = null; }
        // The check leaves instance alone if another SkillMenu has already replaced this one.
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Static, so any code can report an outcome. With no menu component the message is dropped.
    /// </summary>
    public static void ShowResult(bool ok, string message)
    {
        if (instance == null) return;
        instance.status = message;
        instance.statusOk = ok;
    }

    /// <summary>
    /// Order each frame: run deferred GUI work, update the debug and self-test readings, then
    /// handle closing or opening. Clicks made in the last OnGUI therefore act before this frame's
    /// input checks.
    /// </summary>
    private void Update()
    {
        if (deferred.Count > 0)
        {
            // The queue is copied and cleared before running. Work queued by a running action
            // lands in the emptied list for the next Update, and the loop never walks a list that
            // is changing.
            var work = deferred.ToArray();
            deferred.Clear();
            foreach (var action in work)
            {
                // Each action has its own try, so one failure is logged and reported in the footer
                // while the rest of the queue still runs.
                try { action(); }
                catch (Exception e)
                {
                    Guard.Commands.Fail(e);
                    ShowResult(false, "LethalRPG error, see log (BepInEx/LogOutput.log).");
                }
            }
        }

        var local = RpgState.LocalPlayer;
        // Runs even while the menu is closed, so a debug target whose player has left is dropped
        // before the next open.
        if (debugTarget != 0 || showCrewState) UpdateDebug(local);
        if (showSelfTest) UpdateSelfTest();
        if (open)
        {
            // If the special-menu flag was cleared, or the player went to the terminal, the menu
            // closes instead of drawing over it.
            if (!StaysOpen(local)) Close(local);
            else if (!local.isTypingChat)
            {
                // The menu key is checked before the tab keys. When Q or E is also the menu key,
                // the press closes the menu and doesn't step a tab.
                if (MenuKeyPressed()) Close(local);
                else
                {
                    var key = PressedTabKey();
                    if (key != Key.None) PressKey(key, local);
                }
            }
        }
        else if (MenuKeyPressed() && CanOpen(local))
        {
            // A menu disabled after errors doesn't open; the notice points to the terminal
            // instead. The return only skips the Open below.
            if (Guard.Menu.Disabled)
            {
                RpgNotices.ShowNow("LethalRPG", "The skill menu was switched off after errors until the next lobby. The terminal offers the same: type 'rpg'.");
                return;
            }
            Open(local);
        }
    }

    // Drops a debug target that no longer holds and refreshes the crew reading while it shows.
    internal void UpdateDebug(PlayerControllerB local)
    {
        try
        {
            // && binds tighter than ||. The target resets when debug isn't available, or when a
            // single-player target no longer resolves. Example: debugTarget 3 (client id 2)
            // disconnects, Actor falls back to local, and the target becomes 0. ALL (-1) is
            // dropped only when debug stops.
            if (debugTarget != 0 && (!DebugHost || debugTarget != AllPlayers && Actor(local) == local)) debugTarget = 0;
            if (showCrewState && !DebugHost) showCrewState = false;
            else if (showCrewState && open && Time.unscaledTime >= crewStateAt)
            {
                // A half-second throttle on unscaled time, so the crew report isn't rebuilt every
                // frame while it shows.
                crewStateAt = Time.unscaledTime + 0.5f;
                crewState = TerminalCommands.DebugCommand(["crew"]).TrimEnd();
            }
        }
        catch (Exception e)
        {
            // Any failure clears both debug readings before it goes to the menu guard, so the same
            // error isn't thrown again every frame.
            debugTarget = 0;
            showCrewState = false;
            Guard.Menu.Fail(e);
        }
    }

    /// <summary>
    /// Debug tools work only on the server, and only with the DebugCommands setting on.
    /// </summary>
    private static bool DebugHost => RpgState.IsServer && RpgState.Settings.DebugCommands;

    // With debug commands on, the host can pick one player for the buttons to act for.
    // Somebody without LethalRPG cannot be acted for.
    internal PlayerControllerB Actor(PlayerControllerB local)
    {
        // debugTarget holds client id + 1, so 0 (this PC) and -1 (ALL) both act as the local
        // player here.
        if (debugTarget <= 0 || !DebugHost) return local;
        // Matches the stored target back to a connected player by client id: a target of 3 finds
        // client id 2.
        var player = RpgState.ConnectedPlayers().FirstOrDefault(p => (int)p.playerClientId == debugTarget - 1);
        // A player who has no key in RpgState falls back to local, so the pages never show or act
        // for someone without the mod.
        return player != null && RpgState.KeyOf(player) != null ? player : local;
    }

    public static void CloseAfterErrors() { if (instance != null && instance.open) instance.Close(RpgState.LocalPlayer); }

    private static bool MenuKeyPressed() => MenuInput.Pressed();

    // The first tab key pressed this frame, or None.
    private static Key PressedTabKey()
    {
        // TabKeys lists digits, then numpad, then Q and E, so with several keys held down the
        // earliest in that order wins.
        foreach (var key in TabKeys) if (MenuInput.KeyDown(key)) return key;
        return Key.None;
    }

    /// <summary>
    /// Opens only when no chat, terminal, other special menu, quick menu or new-game load is
    /// active. It also guarantees a non-null quickMenuManager, which Open relies on without
    /// checking.
    /// </summary>
    private static bool CanOpen(PlayerControllerB local) =>
        local != null && !local.isTypingChat && !local.inTerminalMenu && !local.inSpecialMenu
        && local.quickMenuManager != null && !local.quickMenuManager.isMenuOpen
        && StartOfRound.Instance != null && !StartOfRound.Instance.newGameIsLoading;

    // The menu stays open only while the game still counts the player as in a special
    // menu and not at the terminal.
    internal static bool StaysOpen(PlayerControllerB local) =>
        local != null && local.inSpecialMenu && !local.inTerminalMenu;

    // Keeps the game's quick menu flag set while this menu is open.
    internal static void HoldMenuFlag(QuickMenuManager manager)
    {
        // Sets the flag again only while this menu is open and StaysOpen holds. With the menu
        // closed, or the player at the terminal, the flag is left alone.
        if (IsOpen && manager != null && StaysOpen(RpgState.LocalPlayer)) manager.isMenuOpen = true;
    }

    // A newcomer's first open in a lobby lands on the guide.
    internal static int TabOnOpen(int tab, bool openedThisLobby, bool newcomer) =>
        !openedThisLobby && newcomer ? GuideTab : tab;

    // Change to a tab other than the open one, starting it at the top.
    internal void SelectTab(int index)
    {
        // An out-of-range index, or the open tab, is ignored, so clicking the current tab keeps
        // its scroll position.
        if (index < 0 || index >= TabNames.Length || index == tab) return;
        tab = index;
        scroll = Vector2.zero;
        hovered = null;
        // Hover, tree selection and the armed confirm are all cleared, so nothing chosen on one
        // page can act on the next.
        treeHovered = treeSelected = null;
        pendingConfirm = null;
    }

    // Whether a page carries a LIST | TREE change: the unique and ultimate pages, and only
    // while the settings have a tree to show.
    internal static bool ViewToggleShown(int tab, RpgSettings settings) =>
        tab >= 0 && tab < Upgrades.Pages.Length && Upgrades.Pages[tab] >= UpgradeCategory.Unique && Reports.HasTree(settings);

    /// <summary>
    /// Tree drawing needs both the saved preference and a page that offers the toggle; list pages
    /// use this to choose between DrawTree and DrawUpgrades.
    /// </summary>
    internal bool ShowsTree => TreeView && ViewToggleShown(tab, RpgState.Settings);

    // The switch itself. The preference is remembered in the config.
    internal void SetTreeView(bool on)
    {
        // Does nothing if the view already matches, so clicking the active LIST or TREE doesn't
        // reset the scroll.
        if (on == TreeView) return;
        Plugin.Cfg.SkillView.Value = on ? SkillView.Tree : SkillView.List;
        scroll = Vector2.zero;
        hovered = null;
        treeHovered = treeSelected = null;
        pendingConfirm = null;
    }

    internal int PressKey(Key key, PlayerControllerB local)
    {
        // A null local player is treated like typing, so no tab changes. The returned index, or
        // -1, is passed back to the caller.
        var pick = TabAfterKey(key, tab, TabNames.Length, local == null || local.isTypingChat);
        if (pick >= 0) SelectTab(pick);
        return pick;
    }

    // The step keys shown beside the tabs; one that doubles as the menu key is left out.
    internal static string TabKeysHint()
    {
        // When Q is the menu key only [E] is listed, and the other way round; Update closes the
        // menu on that key before it could step a tab.
        var first = $"[{Reports.KeyName(Key.Q).ToUpperInvariant()}]";
        var second = $"[{Reports.KeyName(Key.E).ToUpperInvariant()}]";
        var back = MenuInput.IsMenuKey(Key.Q);
        var forward = MenuInput.IsMenuKey(Key.E);
        return back ? second : forward ? first : $"{first} {second}";
    }

    private void Open(PlayerControllerB local)
    {
        // Opening marks the menu as found for onboarding, clears the last status and drops any
        // armed confirm.
        open = true;
        Onboarding.FoundMenu();
        status = "";
        pendingConfirm = null;
        // Someone new opens on the guide the first time in a lobby.
        var page = TabOnOpen(tab, openedThisLobby, Reports.IsNewcomer(RpgState.ProgressOf(local)));
        openedThisLobby = true;
        // Scroll and selection reset only when the guide redirect changed the page; otherwise the
        // last tab opens where it was left.
        if (page != tab)
        {
            tab = page;
            scroll = Vector2.zero;
            hovered = null;
            treeHovered = treeSelected = null;
        }
        // Safe without a null check because Update only calls Open after CanOpen has confirmed
        // quickMenuManager is set.
        local.quickMenuManager.isMenuOpen = true;
        local.inSpecialMenu = true;
        // Clears the crosshair target as well as the cursor tip text, so no interact prompt shows
        // under the menu.
        ClearHoverTrigger(local);
        local.cursorTip.text = "";
        // The cursor is unlocked and shown for the GUI; Close locks and hides it again.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    // An open should clear the crosshair prompt as well as its text. The previous
    // trigger is kept, as InteractRay does the same when nothing is targeted.
    internal static void ClearHoverTrigger(PlayerControllerB local)
    {
        // The previous trigger is overwritten only when there was a current one, so an earlier
        // previous trigger survives an open with nothing targeted.
        if (local.hoveringOverTrigger != null) local.previousHoveringOverTrigger = local.hoveringOverTrigger;
        local.hoveringOverTrigger = null;
    }

    private void Close(PlayerControllerB local)
    {
        // Closing always clears the self-test page, so the next open doesn't show a stale run.
        open = false;
        showSelfTest = false;   // a page carried into the next menu visit would be out of date
        scrollToSelfTest = false;
        selfTestText = "";
        ReleaseFlags(local);
        // Gives mouse control back to the game by locking and hiding the cursor.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    // Always clear: the game checks the flag even when the screen died with the player.
    internal static void ReleaseFlags(PlayerControllerB local)
    {
        // A null player returns quietly. The quick-menu manager is checked separately, since it
        // may already be gone.
        if (local == null) return;
        local.inSpecialMenu = false;
        if (local.quickMenuManager != null) local.quickMenuManager.isMenuOpen = false;
    }

    /// <summary>
    /// A dead player never counts as on the ship. Otherwise being in the hangar room, or the round
    /// being in ship phase, is enough. Buy, respec, rebuy and MAX ALL are only enabled when this
    /// holds.
    /// </summary>
    internal static bool OnShip(PlayerControllerB local) =>
        local != null && !local.isPlayerDead && (local.isInHangarShipRoom
            || (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase));

    /// <summary>
    /// The request is queued as a closure and runs in the next Update, outside the GUI pass.
    /// </summary>
    private void Send(string request) => deferred.Add(() => SendNow(request));

    // Same paths as the terminal. Host-only debug requests still go through the one
    // server path; ALL aims them at the whole crew.
    internal void SendNow(string request)
    {
        // With ALL chosen on a debug host, the request becomes "debug as all <request>" and goes
        // through RunDebug, which shows the first paragraph of the reply.
        if (debugTarget == AllPlayers && DebugHost) { RunDebug("as", "all", request); return; }

        var local = RpgState.LocalPlayer;
        var actor = Actor(local);
        // Acting for one chosen player runs the request as them through TerminalCommands.RunAs and
        // shows its reply directly.
        if (actor != local)
        {
            var reply = TerminalCommands.RunAs(actor, request, out var asOk);
            ShowResult(asOk, reply);
            return;
        }
        // The normal path submits for the local player. The footer is coloured by the submitted
        // flag, while the text is either a waiting note or the returned error.
        var sent = RpgClient.Submit(local, request, false, out var submitted, out var error);
        ShowResult(submitted, sent ? "Request sent to the Company..." : error);
    }

    // ----------------------------------------------------------------------
    // Drawing
    // ----------------------------------------------------------------------
    private void OnGUI()
    {
        var local = RpgState.LocalPlayer;
        // OnGUI runs once per IMGUI event, so this check and the draw repeat several times each
        // frame.
        if (!open || local == null) return;
        if (Guard.Menu.Disabled) return;

        // Leave with the same GUI skin and matrix we arrived with.
        var skinBefore = GUI.skin;
        var matrixBefore = GUI.matrix;
        // ExitGUIException is rethrown because Unity uses it to end the current GUI event. Any
        // other error goes to the menu guard, which can switch the menu off.
        try { Draw(local); }
        catch (ExitGUIException) { throw; }
        catch (Exception e) { Guard.Menu.Fail(e); }
        finally { GUI.matrix = matrixBefore; GUI.skin = skinBefore; }
    }

    // The pages show the player the buttons act for; header and footer stay with the local player.
    internal void Draw(PlayerControllerB local)
    {
        // Pages use the acting player, while the header, footer and ship checks use local, so a
        // debug host still buys only while standing on the ship themself.
        var player = Actor(local);
        EnsureLook();
        GUI.skin = skin;
        // A strongly negative depth draws the menu above OnGUI layers that use a larger depth.
        GUI.depth = -1000;
        var scale = MenuScaleFor(Screen.width, Screen.height, Plugin.Cfg.MenuScale.Value);
        // Everything after this line is laid out in scaled units, and the saved matrix is restored
        // in OnGUI.
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

        // Example: 1920x1080 at scale 1 gives a 1920x1080 working area and a 1200x980 panel at
        // (360, 50).
        var screenW = Screen.width / scale;     // working area in scaled GUI units
        var screenH = Screen.height / scale;
        var panelWidth = Mathf.Min(PanelWidth, screenW - 40f);
        var panelHeight = Mathf.Min(PanelHeight, screenH - 40f);
        var rect = new Rect((screenW - panelWidth) / 2f, (screenH - panelHeight) / 2f, panelWidth, panelHeight);
        GUI.Box(rect, GUIContent.none, panel);

        // The inner area is inset 28 on each side and 22 at the top, and is MaxRowHeight shorter
        // than the panel: 1144 x 936 for a full-size panel.
        GUILayout.BeginArea(new Rect(rect.x + 28f, rect.y + 22f, panelWidth - 56f, panelHeight - MaxRowHeight));
        DrawHeader(local, player);
        DrawTabs();
        Line(accent, 2f);
        GUILayout.Space(8f);

        if (tab < Upgrades.Pages.Length)
        {
            // The detail box starts at its minimum height for each page and scale, and grows
            // to fit its text from the next frame on.
            if (detailsTab != tab || detailsScale != scale) { detailsTab = tab; detailsScale = scale; detailsHeight = DetailsHeight; detailsNeed = 0f; }
            var detail = detailsHeight;
            // The list area shrinks by however much the detail box has grown past 150: a box grown
            // to 190 leaves the rows 40 units less.
            FitRows(Upgrades.Pages[tab], panelHeight - MaxRowHeight - (detail - DetailsHeight));
            if (ShowsTree) DrawTree(player);
            else
            {
                // Rows draw without a scroll view when they all fit. FitRows decided this for the
                // current frame.
                if (listScrolls) scroll = GUILayout.BeginScrollView(scroll, false, false,
                    GUIStyle.none, skin.verticalScrollbar, GUILayout.Height(listHeight));
                DrawUpgrades(player, OnShip(local), Upgrades.Pages[tab]);
                if (listScrolls) GUILayout.EndScrollView();
            }
            GUILayout.FlexibleSpace();
            // The text width is the inner width less the detail box's 14-unit padding on each
            // side: 1200 - 56 - 28 = 1116 at full size.
            DrawDetails(player, OnShip(local), detail, panelWidth - 56f - 28f);
        }
        else if (tab == StatsTab)
        {
            scroll = GUILayout.BeginScrollView(scroll, false, false,
                GUIStyle.none, skin.verticalScrollbar, GUILayout.ExpandHeight(true));
            DrawStats(local, player);
            GUILayout.EndScrollView();
        }
        else if (tab == RulesTab)
        {
            scroll = GUILayout.BeginScrollView(scroll, false, false,
                GUIStyle.none, skin.verticalScrollbar, GUILayout.ExpandHeight(true));
            DrawRules(local);
            GUILayout.EndScrollView();
        }
        else if (tab == GuideTab)
        {
            DrawGuide(player);
        }
        else
        {
            DrawCrewAndBuild(local, player);
        }

        Line(accent, 2f);
        DrawFooter(local);
        GUILayout.EndArea();
        DrawFrameDetails(rect);

        // At Repaint, the hover gathered this pass becomes the hover for the next frame, and the
        // detail box only grows. Its height stays put while the pointer moves, until the tab or
        // scale changes.
        if (Event.current.type == EventType.Repaint)
        {
            hovered = hoverThisFrame;
            hoverThisFrame = null;
            treeHovered = treeHoverThisFrame;
            treeHoverThisFrame = null;
            detailsHeight = Mathf.Max(detailsHeight, detailsNeed);
        }
    }

    // GUI scale for the screen: the configured scale, kept in its range, times the screen
    // height over the design height, and never more than lets the panel fit.
    internal static float MenuScaleFor(int width, int height, float setting)
    {
        // A zero or negative screen size skips the fitting below and returns at least 0.5.
        if (width <= 0 || height <= 0) return Mathf.Max(0.5f, height / DesignHeight);
        // A setting below 0.75 becomes 0.75, and one above 1.5 becomes 1.5.
        var limit = setting >= MinMenuScale ? Mathf.Min(setting, MaxMenuScale) : MinMenuScale;
        // The largest scale at which the panel plus a 40-unit margin fits: 1240 wide and 720 tall.
        var fitToScreen = Mathf.Min(width / (PanelWidth + 40f), height / (MinPanelHeight + 40f));
        // Example 1920x1080 with setting 1: 1 x 1 = 1, fit = min(1.548, 1.5) = 1.5, result 1. At
        // 1280x720 with setting 1.5: 0.667 x 1.5 = 1.0, fit = min(1.03, 1.0) = 1.0, result 1.0.
        // The lower bound is 0.5 unless the fit is smaller still.
        return Mathf.Clamp(Mathf.Max(0.5f, height / DesignHeight) * limit, Mathf.Min(0.5f, fitToScreen), fitToScreen);
    }

    private void DrawHeader(PlayerControllerB local, PlayerControllerB actor)
    {
        // Money and XP are those of the acting player, so a debug host sees the chosen player's
        // numbers.
        var p = RpgState.ProgressOf(actor);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        GUILayout.Label("LETHAL RPG", title);
        GUILayout.Label("EMPLOYEE ENHANCEMENT PROGRAM", subtitle);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical();
        // The right-hand line shows a debug warning while acting for someone else or for ALL, so
        // the host can see who the buttons affect.
        GUILayout.Label(actor != local ? "DEBUG: ACTING AS " + RpgState.SlotName(actor) + " (RULES TAB)"
            : debugTarget == AllPlayers && DebugHost ? "DEBUG: BUTTONS ACT FOR ALL (RULES TAB)" : "EMPLOYEE: " + local.playerUsername.ToUpperInvariant(), info);
        GUILayout.Label(Reports.MoneyLabel(p).ToUpperInvariant() + "    " + Reports.XpHeader(p), info);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.Space(10f);
    }

    private void DrawTabs()
    {
        GUILayout.BeginHorizontal();
        for (var i = 0; i < TabNames.Length; i++)
        {
            // The loop variable is copied because a for loop's variable is shared by every
            // closure; without the copy each deferred SelectTab would see TabNames.Length.
            var index = i;
            // The active tab's button does nothing; SelectTab would ignore it anyway.
            if (GUILayout.Button(TabNames[i], i == tab ? tabActive : tabStyle) && i != tab)
                deferred.Add(() => SelectTab(index));
        }
        // The LIST | TREE change sits beside the tabs, hidden where there is no tree.
        GUILayout.FlexibleSpace();
        if (ViewToggleShown(tab, RpgState.Settings))
        {
            // Each toggle button acts only when it would change the view; the active one is drawn
            // filled.
            if (GUILayout.Button("LIST", TreeView ? viewStyle : viewActive) && TreeView)
                deferred.Add(() => SetTreeView(false));
            if (GUILayout.Button("TREE", TreeView ? viewActive : viewStyle) && !TreeView)
                deferred.Add(() => SetTreeView(true));
        }
        // Given the tab buttons' fixed height, so the key hint lines up with them.
        GUILayout.Label(TabKeysHint(), footer, GUILayout.Height(tabStyle.fixedHeight));
        GUILayout.EndHorizontal();
    }

    // Two-step confirm for destructive actions: wipe, reset, game over, respec,
    // restore save. The first click arms the button; the second runs the action. The
    // second click only counts once the button has been on screen for ConfirmDelay, so
    // the click that armed it can't also confirm it.
    private void ConfirmButton(string id, string label, string confirmLabel, float width, Action action)
    {
        // ids must differ per button, since only the button matching pendingConfirm shows its
        // confirm and cancel pair.
        if (pendingConfirm != id)
        {
            if (GUILayout.Button(label, GUILayout.Width(width)))
                deferred.Add(() => { pendingConfirm = id; confirmArmedAt = Time.unscaledTime; });
            return;
        }
        var wasEnabled = GUI.enabled;
        // GUI.enabled is combined with the caller's, so a confirm the page has disabled stays
        // disabled after the delay. Example: armed at t = 10.0, the confirm becomes clickable at t
        // = 10.5.
        GUI.enabled = wasEnabled && Time.unscaledTime - confirmArmedAt >= ConfirmDelay;
        var confirmed = GUILayout.Button(confirmLabel, confirmButton, GUILayout.Width(width));
        GUI.enabled = wasEnabled;
        // Confirming disarms first, then runs the action, all in the next Update.
        if (confirmed)
            deferred.Add(() => { pendingConfirm = null; action(); });
        if (GUILayout.Button("CANCEL", GUILayout.Width(130f)))
            deferred.Add(() => pendingConfirm = null);
    }

    internal void DrawFooter(PlayerControllerB local)
    {
        GUILayout.Space(6f);
        GUILayout.BeginHorizontal();
        if (!string.IsNullOrEmpty(status))
        {
            // The colour is set on every draw because the style is shared between success and
            // error messages.
            statusStyle.normal.textColor = statusOk ? accent : warn;
            WrapLabel((statusOk ? ">> " : "!! ") + status, statusStyle, 880f);
        }
        else
        {
            // With no status, the footer tells the player whether purchases can be made where they
            // stand.
            GUILayout.Label(OnShip(local) ? "THE COMPANY THANKS YOU FOR YOUR CONTINUED DEDICATION." : "PURCHASES ARE ONLY PROCESSED ON THE SHIP.", footer);
        }
        GUILayout.FlexibleSpace();
        var menuKey = Reports.MenuKeyName();
        // The close hint leaves out the menu key when none is bound.
        GUILayout.Label(menuKey != null ? $"[{menuKey.ToUpperInvariant()}] / [ESC] CLOSE" : "[ESC] CLOSE", footer);
        GUILayout.EndHorizontal();
    }

    // CRT touches: scanlines and chunky accent corners drawn over the box, on Repaint only.
    private void DrawFrameDetails(Rect rect)
    {
        // Drawing only, so this runs on Repaint and adds no layout.
        if (Event.current.type != EventType.Repaint) return;
        // The texture coordinates repeat the 1x4 strip once per 4 GUI units of height: 245 times
        // on a 980-tall panel, one dark line each time.
        if (Plugin.Cfg.Scanlines.Value) GUI.DrawTextureWithTexCoords(rect, scanlines,
            new Rect(0f, 0f, 1f, rect.height / 4f));

        const float arm = 34f;
        const float thickness = 5f;
        foreach (var c in new (float x, float y, bool left, bool top)[]
            { (rect.xMin, rect.yMin, true, true), (rect.xMax, rect.yMin, false, true),
              (rect.xMin, rect.yMax, true, false), (rect.xMax, rect.yMax, false, false) })
        {
            // Each corner bracket is two 34x5 strips that start 5 units outside the box. Left and
            // top corners grow inward from the outer edge, while right and bottom ones start 29
            // units inside, so every bracket hangs over the frame by the same 5 units.
            var x = c.left ? c.x - thickness : c.x - (arm - thickness);
            var y = c.top ? c.y - thickness : c.y - (arm - thickness);
            Fill(new Rect(x, c.top ? c.y - thickness : c.y, arm, thickness), accent);
            Fill(new Rect(c.left ? c.x - thickness : c.x, y, thickness, arm), accent);
        }
    }

    private void Line(Color color, float thickness)
    {
        // The rectangle is reserved on every event, so Layout and Repaint see the same controls;
        // it is only painted at Repaint.
        var area = GUILayoutUtility.GetRect(1f, thickness, GUILayout.ExpandWidth(true));
        if (Event.current.type == EventType.Repaint) Fill(area, color);
    }

    // A wrapped label laid out at the height its text needs at this width; returns that height.
    private static float WrapLabel(string text, GUIStyle style, float width)
    {
        // The height is measured first and then fixed on the label, so wrapped text gets exactly
        // the room it needs. DrawDetails adds the returned heights to size its box.
        measured.text = text;
        var height = style.CalcHeight(measured, width);
        GUILayout.Label(text, style, GUILayout.Width(width), GUILayout.Height(height));
        return height;
    }

    private static float LineHeight(string text, GUIStyle style, float width)
    {
        measured.text = text;
        return style.CalcHeight(measured, width);
    }

    private void Fill(Rect area, Color color)
    {
        // GUI.color is restored afterwards, so the tint doesn't carry over to later controls.
        var before = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(area, pixel);
        GUI.color = before;
    }

    private void Outline(Rect area, Color color, float thickness)
    {
        // Four strips drawn inside the rectangle's edges, so the outline never reaches past the
        // area it is given.
        Fill(new Rect(area.x, area.y, area.width, thickness), color);
        Fill(new Rect(area.x, area.yMax - thickness, area.width, thickness), color);
        Fill(new Rect(area.x, area.y, thickness, area.height), color);
        Fill(new Rect(area.xMax - thickness, area.y, thickness, area.height), color);
    }

    private void DrawGuide(PlayerControllerB player)
    {
        // The guide is built for the acting player each draw; GuideText turns its head and steps
        // into the left column.
        var page = Reports.Guide(player, true);
        scroll = GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none, skin.verticalScrollbar,
            GUILayout.ExpandHeight(true));
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.Width(GuideTextWidth));
        GUILayout.Label("HOW LETHALRPG WORKS ON THIS SHIP", detailTitle);
        GUILayout.Label(string.Join("\n", GuideText(page)), mono, GUILayout.Width(GuideTextWidth));
        GUILayout.EndVertical();
        GUILayout.Space(GuideGap);
        GUILayout.BeginVertical(GUILayout.Width(GuideSideWidth));
        DrawNextStep(page.Next);
        GUILayout.Space(14f);
        DrawShipFacts(page.Ship);
        // Ship notes are trimmed and joined into one wrapped paragraph under the facts box.
        if (page.ShipNotes.Count > 0)
        {
            GUILayout.Space(6f);
            WrapLabel(string.Join(" ", page.ShipNotes.Select(line => line.Trim())), smallStyle, GuideSideWidth);
        }
        if (page.Footer.Count > 0)
        {
            GUILayout.Space(14f);
            WrapLabel(string.Join("\n", page.Footer), detailText, GuideSideWidth);
        }
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
    }

    // The guide's head and its steps, with a blank line between.
    internal static List<string> GuideText(GuidePage page)
    {
        // Copies Head, so the page object itself is left unchanged.
        var lines = new List<string>(page.Head);
        // The blank separator is added only when there are steps, so a page with none has no
        // trailing blank line.
        if (page.Steps.Count > 0) { lines.Add(""); lines.AddRange(page.Steps); }
        return lines;
    }

    private void DrawNextStep(GuideStep next)
    {
        // The step's tone colours both the word at the right and the 4-unit rule under the
        // heading.
        var tone = SkillBoxHud.ToneColor(next.Tone);
        GUILayout.BeginVertical(details, GUILayout.Width(GuideSideWidth));
        GUILayout.BeginHorizontal();
        GUILayout.Label("NEXT STEP", detailTitle);
        GUILayout.FlexibleSpace();
        stepWord.normal.textColor = tone;
        GUILayout.Label(next.Word, stepWord);
        GUILayout.EndHorizontal();
        GUILayout.Space(4f);
        Line(tone, 4f);
        GUILayout.Space(8f);
        WrapLabel(next.Text, detailText, 504f);
        GUILayout.EndVertical();
    }

    private void DrawShipFacts(List<ShipFact> facts)
    {
        // The box, its heading and the divider use the sign colour; the divider is drawn at half
        // opacity.
        var lamp = SkillBoxHud.Orange;
        GUILayout.BeginVertical(shipBox, GUILayout.Width(GuideSideWidth));
        GUILayout.Label("THIS SHIP", shipLabel);
        Line(new Color(lamp.r, lamp.g, lamp.b, 0.5f), 1f);
        GUILayout.Space(4f);
        foreach (var fact in facts)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(fact.Label.ToUpperInvariant(), shipLabel, GUILayout.Width(ShipLabelColumn));
            // shipValue is shared, so its colour is set again before each fact's value.
            shipValue.normal.textColor = SkillBoxHud.ToneColor(fact.Tone);
            GUILayout.Label(fact.Value.ToUpperInvariant(), shipValue);
            GUILayout.EndHorizontal();
        }
        GUILayout.EndVertical();
    }

    // ----------------------------------------------------------------------
    // Look
    // ----------------------------------------------------------------------
    /// <summary>New pixel texture, tracked so the UI assets we create all go together.</summary>
    private Texture2D Texture(int width, int height)
    {
        // HideAndDontSave keeps these textures out of scene saving and unloading; point filtering
        // keeps the pixel art sharp when the GUI is scaled.
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };
        // Makes a new, longer array each call. Textures are only created while EnsureLook builds
        // the look.
        textures = textures.Append(texture).ToArray();
        return texture;
    }

    private Texture2D Solid(Color color)
    {
        // A 1x1 texture that a GUIStyle stretches over a whole control.
        var texture = Texture(1, 1);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        return texture;
    }

    /// <summary>Solid frame around a fill, for box backgrounds.</summary>
    private Texture2D Framed(Color frame, Color fill, int border)
    {
        // border * 2 + 2 pixels a side: border 2 gives 6x6 with a 2x2 centre. Each style that uses
        // one gives it the same RectOffset border, so the frame keeps its width while the centre
        // stretches.
        var size = border * 2 + 2;
        var texture = Texture(size, size);
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            var edge = x < border || y < border || x >= size - border || y >= size - border;
            texture.SetPixel(x, y, edge ? frame : fill);
        }

        texture.Apply();
        return texture;
    }

    // The accent follows the colour of the game's HUD weight counter when that colour is
    // saturated and bright enough; otherwise it is the default orange.
    private static Color HudColor()
    {
        // Either missing HUD object leads to the default accent.
        var counter = HUDManager.Instance != null ? HUDManager.Instance.weightCounter : null;
        if (counter != null)
        {
            Color.RGBToHSV(counter.color, out _, out var saturation, out var value);
            // Dull or dark counter colours are rejected: a white counter has saturation 0 and
            // gives the default orange. A colour that passes is used at full alpha.
            if (saturation > 0.4f && value > 0.5f)
                return new Color(counter.color.r, counter.color.g, counter.color.b, 1f);
        }
        return DefaultAccent;
    }

    // The font behind the game's HUD when it is dynamic, otherwise a monospaced system font.
    private static Font GameFont()
    {
        // Takes the font file behind the HUD weight counter's font asset, if there is one.
        var asset = HUDManager.Instance != null && HUDManager.Instance.weightCounter != null ? HUDManager.Instance.weightCounter.font : null;
        var source = asset != null ? asset.sourceFontFile : null;
        // If that fails, searches every loaded Font for one whose name starts with the given
        // prefix.
        if (source == null) source = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f.name.StartsWith("3270"));
        // Only a dynamic font can be drawn at the many sizes the styles ask for, so a fixed one is
        // passed over.
        if (source != null && source.dynamic) return source;
        Plugin.Log.LogDebug($"Skill menu: game font {(source == null ? "not found" : "not dynamic")}, using a system font");
        // The OS font names are tried in order. The result is kept in ownFont, so OnDestroy
        // destroys the one font this class created.
        return ownFont = Font.CreateDynamicFontFromOSFont(["Consolas", "Lucida Console", "Courier New"], 20);
    }

    /// <summary>
    /// Rich text is off, so text such as DetailWarning's "&gt; " prefix and angle brackets in names
    /// show as written.
    /// </summary>
    private GUIStyle Text(int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft, bool wrap = false) =>
        new(skin.label)
        {
            fontSize = size,
            alignment = anchor,
            wordWrap = wrap,
            richText = false,
            padding = new RectOffset(0, 0, 2, 2),
            margin = new RectOffset(0, TextMargin, 0, 0),
            normal = { textColor = color },
        };

    private void EnsureLook()
    {
        // Runs once: the first OnGUI pass builds every texture and style, and later calls return
        // here.
        if (skin != null) return;

        // All other colours derive from the accent, so the whole menu follows the HUD colour read
        // at this point.
        accent = HudColor();
        // Secondary text: the accent lightened, so it is clearly brighter than the accent
        // yet stays the HUD's colour instead of washing to white.
        text = Color.Lerp(accent, Color.white, 0.55f);
        // The accent at 62% brightness, used for idle tabs, outlines and small print.
        muted = new Color(accent.r * 0.62f, accent.g * 0.62f, accent.b * 0.62f, 1f);
        warn = new Color(1f, 0.22f, 0.18f);
        // Near-black panel fill at 94% opacity.
        var ink = new Color(0.025f, 0.02f, 0.015f, 0.94f);
        var clear = new Color(0f, 0f, 0f, 0f);
        var font = GameFont();
        Plugin.Log.LogDebug($"Skill menu look: font {font.name}, accent {ColorUtility.ToHtmlStringRGB(accent)}");

        pixel = Solid(Color.white);
        // A 1x4 texture, tiled over the panel.
        scanlines = Texture(1, 4);
        scanlines.wrapMode = TextureWrapMode.Repeat;
        // Row 0 is black at 18% alpha and rows 1 to 3 are clear, giving one dark line every four
        // units.
        for (var i = 0; i < 4; i++) scanlines.SetPixel(0, i, i == 0
            ? new Color(0f, 0f, 0f, 0.18f) : clear);
        scanlines.Apply();

        // A copy of the skin active during this OnGUI, so replacing its styles below leaves the
        // original skin untouched.
        skin = Instantiate(GUI.skin);
        skin.font = font;
        skin.label.font = font;
        // Derived from the label so it shares the font; the three states are a frame, a filled
        // accent and a filled muted colour.
        skin.button = new GUIStyle(skin.label)
        {
            name = "button",   // GUI.Button looks this style up by name
            fontSize = 22,
            alignment = TextAnchor.MiddleCenter,
            fixedHeight = 38f,
            border = new RectOffset(2, 2, 2, 2),
            padding = new RectOffset(14, 14, 4, 4),
            margin = new RectOffset(0, ButtonMargin, 0, 0),
            normal = { background = Framed(accent, clear, 2), textColor = accent },
            hover = { background = Solid(accent), textColor = Color.black },
            active = { background = Solid(muted), textColor = Color.black },
        };
        // Styles that GUILayout.BeginScrollView looks up by name in the skin: a thin translucent
        // track with an accent thumb.
        skin.verticalScrollbar = new GUIStyle
        {
            name = "verticalscrollbar",
            normal = { background = Solid(new Color(1f, 1f, 1f, 0.06f)) },
            fixedWidth = ScrollbarWidth,
            margin = new RectOffset(ScrollbarGap, 0, 0, 0),
        };
        skin.verticalScrollbarThumb = new GUIStyle
        {
            name = "verticalscrollbarthumb",
            normal = { background = Solid(accent) },
            fixedWidth = ScrollbarWidth,
        };
        // Zero-size arrow buttons, so the scrollbar has only a track and a thumb.
        skin.verticalScrollbarUpButton = new GUIStyle { name = "verticalscrollbarupbutton", fixedHeight = 0f, fixedWidth = 0f };
        skin.verticalScrollbarDownButton = new GUIStyle { name = "verticalscrollbardownbutton", fixedHeight = 0f, fixedWidth = 0f };
        skin.scrollView = new GUIStyle { name = "scrollview" };

        // The 2-pixel border matches the Framed texture, so the panel's frame keeps its width at
        // any panel size.
        panel = new GUIStyle { normal = { background = Framed(accent, ink, 2) }, border = new RectOffset(2, 2, 2, 2) };
        row = new GUIStyle { padding = new RectOffset(10, 10, 0, 0),
            normal = { background = Solid(clear) } };
        rowHover = new GUIStyle(row) { normal = { background = Solid(new Color(accent.r, accent.g, accent.b, 0.1f)) } };
        details = new GUIStyle { padding = new RectOffset(BoxPadding, BoxPadding, DetailsPaddingY, DetailsPaddingY), border = new RectOffset(1, 1, 1, 1),
            normal = { background = Framed(new Color(accent.r, accent.g, accent.b, 0.45f), new Color(accent.r, accent.g, accent.b, 0.05f), 1) } };
        title = Text(44, accent);
        subtitle = Text(18, muted);
        info = Text(22, text, TextAnchor.MiddleRight);

        // fixedHeight 0 lets a GUILayout.Height option set the height, so buy buttons can follow
        // the row height.
        rowButton = new GUIStyle(skin.button) { fixedHeight = 0f };
        // Buttons in the detail box keep no vertical margin.
        boxButton = new GUIStyle(rowButton) { margin = new RectOffset(rowButton.margin.left, rowButton.margin.right, 0, 0) };
        // Warning-coloured, so an armed destructive button stands apart from ordinary ones.
        confirmButton = new GUIStyle(skin.button)
        {
            normal = { background = Framed(warn, new Color(warn.r, warn.g, warn.b, 0.15f), 2), textColor = warn },
            hover = { background = Solid(warn), textColor = Color.black },
        };
        // Idle tabs have a clear background and muted text; hover adds a faint accent fill.
        tabStyle = new GUIStyle(skin.button)
        {
            fontSize = TabFontSize,
            // Idle tabs are plain text; only the active tab is filled.
            normal = { background = Solid(clear), textColor = muted },
            hover = { background = Solid(new Color(accent.r, accent.g, accent.b, 0.25f)), textColor = text },
        };
        tabActive = new GUIStyle(skin.button)
        {
            fontSize = TabFontSize,
            normal = { background = Solid(accent), textColor = Color.black },
            hover = { background = Solid(accent), textColor = Color.black },
        };
        viewStyle = new GUIStyle(skin.button) { fontSize = ViewFontSize, padding = new RectOffset(ViewPadding, ViewPadding, 4, 4) };
        viewActive = new GUIStyle(viewStyle)
        {
            normal = { background = Solid(accent), textColor = Color.black },
            hover = { background = Solid(accent), textColor = Color.black },
        };

        // The tree's nodes, drawn by GUI.Button as well so a click selects it; long names
        // are clipped at the box.
        var node = new GUIStyle(skin.button) { fontSize = SkillTreeLayout.NodeFont, fixedHeight = 0f, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset(4, 4, 2, 2), margin = new RectOffset(0, 0, 0, 0) };
        // Uses the same background and colour for normal and hover, so nodes don't flash when the
        // pointer passes over them.
        GUIStyle TreeStyle(Texture2D background, Color textColor) => new(node)
            { normal = { background = background, textColor = textColor }, hover = { background = background, textColor = textColor } };
        treeOwned = TreeStyle(Solid(accent), Color.black);                          // solid
        // Learnable nodes are the one exception: hovering fills them, to show a click does
        // something.
        treeLearnable = new GUIStyle(TreeStyle(Framed(accent, clear, 2), accent)) { hover = { background = Solid(accent), textColor = Color.black } };
        // Nodes in the Short state get a reddish frame; TreeNodeStyle maps any state it doesn't
        // list to treeDim.
        treeShort = TreeStyle(Framed(new Color(warn.r, warn.g, warn.b, 0.6f), clear, 2), text);
        treeDim = TreeStyle(Framed(new Color(muted.r, muted.g, muted.b, 0.7f), clear, 1), new Color(muted.r, muted.g, muted.b, 0.7f));
        treeRoot = TreeStyle(Framed(new Color(accent.r, accent.g, accent.b, 0.45f), new Color(accent.r, accent.g, accent.b, 0.05f), 1), accent);
        treeBadge = Text(SkillTreeLayout.BadgeFont, muted, TextAnchor.MiddleCenter);
        treeLegend = Text(14, text);

        // Crew lines are buttons with a fixed height of 30 and clipped text, so each member takes
        // one line however long the text is.
        crewLine = new GUIStyle(skin.button)
        {
            fontSize = 19,
            alignment = TextAnchor.MiddleLeft,
            wordWrap = false,
            clipping = TextClipping.Clip,
            fixedHeight = 30f,
            padding = new RectOffset(8, 8, 2, 2),
            margin = new RectOffset(0, 0, 0, 2),
            normal = { background = Solid(clear), textColor = text },
            hover = { background = Solid(new Color(accent.r, accent.g, accent.b, 0.25f)), textColor = text },
        };
        crewLineChosen = new GUIStyle(crewLine)
        {
            normal = { background = Solid(accent), textColor = Color.black },
            hover = { background = Solid(accent), textColor = Color.black },
        };
        nameStyle = Text(24, accent);
        effectStyle = Text(20, text);
        smallStyle = Text(18, muted, wrap: true);
        blockedStyle = Text(18, warn, TextAnchor.MiddleRight);
        priceStyle = Text(22, text, TextAnchor.MiddleRight);
        priceWarnStyle = Text(22, warn, TextAnchor.MiddleRight);
        tagStyle = Text(21, muted, TextAnchor.MiddleRight);
        mono = Text(19, text);
        // Set after Text(), which centres vertically; monoWrap and crewHead are copied from mono
        // and inherit this.
        mono.alignment = TextAnchor.UpperLeft; // multi-line reports start at the top, not the middle
        monoWrap = new GUIStyle(mono) { wordWrap = true };
        crewHead = new GUIStyle(mono) { padding = new RectOffset(8, 8, 2, 2) };
        detailTitle = Text(22, accent);
        // wordWrap too: a long detail line would otherwise overflow the box. The rows
        // themselves stay single-line so lists don't shift while the cursor moves.
        detailText = Text(18, text, wrap: true);
        // The status wraps, so long server replies fit inside the footer's 880-unit width.
        statusStyle = Text(20, accent, wrap: true);
        footer = Text(18, muted);
        stepWord = Text(22, text, TextAnchor.MiddleRight);
        // The ship facts box wears its sign's amber on near-opaque ink, outranking the
        // translucent panel around it.
        var frame = SkillBoxHud.Orange;
        // The sign colour at 85% alpha for the facts box frame, over SkillBoxHud's background.
        frame.a = 0.85f;
        shipBox = new GUIStyle { padding = new RectOffset(14, 14, 8, DetailsPaddingY),
            border = new RectOffset(2, 2, 2, 2),
            normal = { background = Framed(frame, SkillBoxHud.Background, 2) } };
        shipLabel = Text(18, SkillBoxHud.Orange);
        shipValue = Text(18, SkillBoxHud.ToneColor(SkillTone.Neutral));
    }

    // ----------------------------------------------------------------------
    // Pages
    // ----------------------------------------------------------------------
    // Rows are fitted to the page: they shrink down to MinRowHeight so all of a page's
    // upgrades show at once, and the list scrolls past that.
    private void FitRows(UpgradeCategory category, float areaHeight)
    {
        // At least one row is counted, so an empty page can't divide by zero.
        var rows = Mathf.Max(1, Reports.PageUpgrades(category).Count);
        // Example: 936-unit area less 350 overhead leaves 586. The floor of MinRowHeight + 1 keeps
        // one row showing when the area is tiny.
        listHeight = Mathf.Max(MinRowHeight + 1f, areaHeight - PageOverhead);
        // Each row uses its height plus a 1-unit separator. With 8 upgrades, 586/8 - 1 = 72 is
        // clamped to 44; with 20, 586/20 - 1 = 28 is raised to 32.
        rowHeight = Mathf.Clamp(listHeight / rows - 1f, MinRowHeight, MaxRowHeight);
        // The half-unit tolerance absorbs rounding. 8 rows need 360 ≤ 586.5, so there is no scroll
        // view; 20 rows need 660, so the list scrolls.
        listScrolls = rows * (rowHeight + 1f) > listHeight + 0.5f;
    }

    private void DrawUpgrades(PlayerControllerB player, bool onShip, UpgradeCategory category)
    {
        var settings = RpgState.Settings;
        PlayerProgress p = RpgState.ProgressOf(player);
        // Buttons sit 6 units shorter than the row, at most 34: a 44 row gives 34 and a 32 row
        // gives 26.
        var rowSize = GUILayout.Height(Mathf.Min(34f, rowHeight - 6f));
        var forAll = ActsForAll;
        foreach (var def in Reports.PageUpgrades(category))
        {
            UpgradeSettings upgrade = settings.For(def.Type);
            // The level is clamped, so a stored level above the current MaxLevel still draws a
            // full bar.
            var level = Mathf.Clamp(settings.LevelOf(p, def.Type), 0, upgrade.MaxLevel);
            var maxed = level >= upgrade.MaxLevel;
            // MAX and OWNED are hidden when acting for the whole crew, because the shown player's
            // level says nothing about the others.
            var showMax = maxed && !forAll;
            var blocked = BuyBlocked(player, def, forAll);
            // A shortfall is found by matching the exact reason strings; other reasons show as
            // plain blocked text.
            var shortfall = blocked == "not enough money" || blocked == "not enough XP";
            // An upgrade handed off elsewhere shows NO EFFECT and its disabled reason in place of
            // price and buttons.
            var disabled = RpgState.LeftTo(def.Type) != null;

            // The hover highlight comes from the previous frame's Repaint, as Draw hands it over.
            GUILayout.BeginHorizontal(def.Type == hovered ? rowHover : row, GUILayout.Height(rowHeight));
            var rowHeightOption = GUILayout.Height(rowHeight);
            GUILayout.Label(def.DisplayName.ToUpperInvariant(), nameStyle, GUILayout.Width(260f), rowHeightOption);
            DrawLevel(def, level, upgrade.MaxLevel);
            GUILayout.Label(disabled ? "NO EFFECT" : EffectText(def, settings, level, maxed), effectStyle,
                GUILayout.Width(330f), rowHeightOption);
            GUILayout.FlexibleSpace();

            // The branches are checked in order: disabled, maxed, blocked for another reason,
            // short of money or XP, and otherwise price with buttons. Only the last draws buttons.
            if (disabled) GUILayout.Label(RpgState.DisabledReason(def.Type).ToUpperInvariant(), blockedStyle, GUILayout.Width(310f), rowHeightOption);
            else if (showMax) GUILayout.Label(!def.Unique ? "MAX" : ProgressScopes.FromProfile(RpgState.Data, def) ? "FROM PROFILE" : "OWNED",
                tagStyle, GUILayout.Width(310f), rowHeightOption);
            else if (blocked != null && !shortfall) GUILayout.Label(blocked.ToUpperInvariant(), blockedStyle, GUILayout.Width(310f), rowHeightOption);
            else if (shortfall)
            {
                // Short of funds: the price and the missing amount show in the warning colour,
                // with no buttons.
                GUILayout.Label(Reports.PriceText(def.Type, level), priceWarnStyle, GUILayout.Width(110f), rowHeightOption);
                GUILayout.Label($"NEED {Reports.ShortfallText(player, def.Type)}", priceWarnStyle, GUILayout.Width(180f), rowHeightOption);
            }
            else
            {
                // Acting for ALL shows "ALL" instead of a price, since each player's price can
                // differ.
                GUILayout.Label(forAll ? "ALL" : Reports.PriceText(def.Type, level), priceStyle, GUILayout.Width(110f), rowHeightOption);
                GUILayout.BeginVertical(rowHeightOption);
                GUILayout.FlexibleSpace();
                GUILayout.BeginHorizontal();
                // Buttons are enabled only when nothing blocks the buy and the local player is on
                // the ship.
                DrawBuyButtons(def, blocked == null && onShip, rowButton, rowSize);
                GUILayout.EndHorizontal();
                GUILayout.FlexibleSpace();
                GUILayout.EndVertical();
            }
            GUILayout.EndHorizontal();

            // GetLastRect here is the whole horizontal row, so pointing anywhere on it selects
            // that upgrade for the detail box on the next frame.
            if (Event.current.type == EventType.Repaint && GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition))
                hoverThisFrame = def.Type;
            // Multiplying by (1, 1, 1, 0.3) keeps the muted colour and lowers only its alpha,
            // giving a faint separator.
            Line(muted * new Color(1f, 1f, 1f, 0.3f), 1f);
        }
    }

    /// <summary>
    /// True only while a debug host has chosen ALL; a stale -1 without debug gives false.
    /// </summary>
    private bool ActsForAll => debugTarget == AllPlayers && DebugHost;

    // Why the buy buttons are off, or null. Acting for the whole crew, only what holds for
    // everybody counts.
    private static string BuyBlocked(PlayerControllerB player, UpgradeDef def, bool forAll)
    {
        // For one player, the full blocked reason from Reports. For ALL, only the upgrade being
        // disabled, or being a profile skill, blocks the buttons.
        if (!forAll) return Reports.BlockedReason(player, def.Type, true);
        var reason = RpgState.DisabledReason(def.Type);
        if (reason == null && ProgressScopes.FromProfile(RpgState.Data, def)) reason = "profile only";
        return reason;
    }

    private void DrawBuyButtons(UpgradeDef def, bool enabled, GUIStyle style, GUILayoutOption height)
    {
        // A single enabled flag covers both buttons.
        GUI.enabled = enabled;
        // Unique skills read LEARN and ask for one level; the request is sent from the next
        // Update.
        if (GUILayout.Button(def.Unique ? "LEARN" : "BUY", style, GUILayout.Width(def.Unique ? 180f : 100f), height))
            Send(RpgNetwork.BuyRequest(def.Type, 1));
        // MAX asks for int.MaxValue levels in one request; unique skills have no MAX button.
        if (!def.Unique && GUILayout.Button("MAX", style, GUILayout.Width(70f), height))
            Send(RpgNetwork.BuyRequest(def.Type, int.MaxValue));
        GUI.enabled = true;
    }

    private void DrawLevel(UpgradeDef def, int level, int maxLevel)
    {
        // The bar's space is reserved on every event, and pips are painted only at Repaint.
        var bar = GUILayoutUtility.GetRect(190f, rowHeight, GUILayout.Width(190f));
        if (Event.current.type != EventType.Repaint) return;
        // A unique skill gets a single pip that is filled when learned, instead of a 1/1 bar.
        var count = def.Unique ? 1 : maxLevel;
        var gap = count > 12 ? 3f : 4f;
        // Pips are at most 14 units and share 182 units with their gaps. Max level 10: gap 4, (182
        // - 36)/10 = 14.6, so 14. Max level 20: gap 3, (182 - 57)/20 = 6.25.
        var cell = Mathf.Min(14f, (182f - gap * (count - 1)) / count);
        var y = bar.y + (bar.height - cell) / 2f;
        for (var i = 0; i < count; i++)  // unique upgrades are level 0/1, not a 1/1 bar
        {
            var pip = new Rect(bar.x + i * (cell + gap), y, cell, cell);
            if (i < level) Fill(pip, accent);
            else Outline(pip, muted, 2f);
        }
    }

    private void DrawDetails(PlayerControllerB player, bool onShip, float height, float textWidth)
    {
        // On the tree the box follows the clicked node; on lists it follows the hovered row.
        var onTree = ShowsTree;
        var selectedType = onTree ? treeSelected : hovered;
        var def = selectedType != null ? Upgrades.Get(selectedType.Value) : null;
        var lines = DetailBox(player, def, onShip, tree: onTree);

        GUILayout.BeginVertical(details, GUILayout.Height(height));
        var titleHeight = LineHeight(lines[0], detailTitle, textWidth);
        // The needed height adds the padding, the title and the warning line; the two wrapped
        // lines are added as they are laid out.
        var needed = details.padding.vertical + titleHeight + LineHeight(lines[3], blockedStyle, textWidth);
        if (onTree && def != null)
        {
            // Buying an upgrade from the tree, with the same buttons and the same disabled
            // state as the upgrade lists.
            GUILayout.BeginHorizontal();
            GUILayout.Label(lines[0], detailTitle);
            GUILayout.FlexibleSpace();
            // The buttons sit on the title line at its height, with the same enable rule as the
            // list rows.
            DrawBuyButtons(def, BuyBlocked(player, def, ActsForAll) == null && onShip, boxButton, GUILayout.Height(titleHeight));
            GUILayout.EndHorizontal();
        }
        else GUILayout.Label(lines[0], detailTitle);
        needed += WrapLabel(lines[1], detailText, textWidth);
        needed += WrapLabel(lines[2], detailText, textWidth);
        GUILayout.Label(lines[3], blockedStyle);
        GUILayout.EndVertical();
        GUILayout.Space(8f);
        // Draw reads this at Repaint and grows detailsHeight to it, so an overfull box is sized to
        // its text from the next frame on.
        detailsNeed = needed;
    }

    // The detail box's lines: 0 title, 1 description, 2 what it does for this player, 3 warning.
    internal static string[] DetailBox(PlayerControllerB player, UpgradeDef def, bool onShip, bool tree = false)
    {
        // With a skill: the title is tagged ULTIMATE or UNIQUE, followed by its description, the
        // player's level line and any warning.
        if (def != null) return [def.DisplayName.ToUpperInvariant()
                + (def.IsUltimate ? "  //  ULTIMATE SKILL" : def.Unique ? "  //  UNIQUE SKILL" : ""),
            def.Description,
            DetailLine(player, def),
            DetailWarning(player, def)];

        var can = Reports.CanBuyNow(player, onShip);
        // When nothing can be bought, the next step from Reports is added, so the box always
        // suggests something to do.
        var list = can.Note == "Nothing you can buy right now."
            ? can.Note + " NEXT STEP: " + Reports.NextStep(player, true).Text
            : can.Note ?? string.Join(", ", can.MoreText == null ? can.Entries : can.Entries.Append(can.MoreText));
        return ["CAN BUY NOW", list, tree ? ClickHint : PointAtHint, ""];
    }

    // What stands in the way of buying, and any limit on the skill, or empty.
    internal static string DetailWarning(PlayerControllerB player, UpgradeDef def)
    {
        if (def == null) return "";
        var reason = Reports.BlockedReason(player, def.Type, true);
        // Owned and max level are not warnings here; the row already shows them.
        if (reason == "owned" || reason == "max level") reason = null;
        var shortfall = Reports.ShortfallText(player, def.Type);
        // A null reason joins as empty, so a bare shortfall reads ": need 40 XP more", and "not
        // enough XP" becomes "not enough XP: need 40 XP more".
        if (shortfall != null) reason = reason + ": need " + shortfall + " more";
        var parts = new[] { reason, Reports.LimitedSkillNote(def.Type, true) }.Where(part => part != null).ToArray();
        // Example: "> NOT ENOUGH XP: NEED 40 XP MORE   //   <limit note>", or empty when neither
        // part is present.
        return parts.Length > 0 ? "> " + string.Join("   //   ", parts).ToUpperInvariant() : "";
    }

    private static string DetailLine(PlayerControllerB player, UpgradeDef def)
    {
        var settings = RpgState.Settings;
        var upgrade = settings.For(def.Type);
        var level = Mathf.Clamp(settings.LevelOf(RpgState.ProgressOf(player), def.Type), 0, upgrade.MaxLevel);
        // An off note replaces the whole line, since level and price don't matter for a skill that
        // is switched off.
        var off = Reports.OffNote(def.Type);
        if (off != null) return off;

        var parts = new List<string>();
        if (!def.Unique)
        {
            var per = settings.EffectPerLevel(def.Type);
            var pinned = Reports.CappedLevelNote(RpgState.ProgressOf(player), def.Type);
            // Three forms: a capped level with its note, the max level with its total, or e.g.
            // "Level 2/5, next <total at 3> for <price>".
            parts.Add(pinned != null ? $"{pinned}: {def.FormatTotal(per, level)}"
                : level >= upgrade.MaxLevel ? $"Max level {level}: {def.FormatTotal(per, level)}"
                : $"Level {level}/{upgrade.MaxLevel}, next {def.FormatTotal(per, level + 1)} for {Reports.PriceDetail(def.Type, level)}");
        }
        else
        {
            // A profile skill says it can't be learned or reset here, then lists prerequisites
            // like other unique skills.
            if (ProgressScopes.FromProfile(RpgState.Data, def)) parts.Add("Comes from your profile on this ship: it works here, but cannot be learned or reset here.");
            // Each prerequisite shows as met ("ok") or "missing" for the acting player's progress.
            foreach (var (type, need, ok) in Upgrades.Prerequisites(def.Type, settings, RpgState.ProgressOf(player)))
                parts.Add($"Requires {Upgrades.Describe(type, need)} ({(ok ? "ok" : "missing")})");
        }
        if (def.Params.Length > 0) parts.Add(Reports.ParamText(def));
        return string.Join("   //   ", parts);
    }

    private static string EffectText(UpgradeDef def, RpgSettings settings, int level, bool maxed)
    {
        // Unique skills show their effect at a single level.
        if (def.Unique) return def.FormatTotal(1f, 1);
        var per = settings.EffectPerLevel(def.Type);
        if (maxed) return def.FormatTotal(per, level);
        // At level 0 only the first level's effect shows, with NEXT.
        if (level <= 0) return $"NEXT: {def.FormatTotal(per, 1)}";
        return NowAndNext(def.FormatTotal(per, level), def.FormatTotal(per, level + 1));
    }

    // Current and next level for the effect column. When both agree after their first word,
    // only the first words are paired and the rest is written once.
    private static string NowAndNext(string now, string next)
    {
        // Example: now "+10% speed" and next "+15% speed" share " speed", giving "+10%  >  +15%
        // speed". Text with no space, or a different rest, is shown in full on both sides.
        var space = now.IndexOf(' ');
        var nextSpace = next.IndexOf(' ');
        return space > 0 && nextSpace > 0 && now.Substring(space) == next.Substring(nextSpace)
            ? $"{now.Substring(0, space)}  >  {next.Substring(0, nextSpace)}{now.Substring(space)}"
            : $"{now}  >  {next}";
    }

    private void DrawRules(PlayerControllerB local)
    {
        // The same info text the terminal prints, wrapped to the page width.
        WrapLabel(TerminalCommands.Info().TrimEnd(), monoWrap, 1080f);
        GUILayout.Space(8f);
        GUILayout.BeginHorizontal();
        // Writing the report happens in the next Update, and its outcome shows in the footer.
        if (GUILayout.Button("WRITE BUG REPORT", GUILayout.Width(300f))) deferred.Add(WriteBugReport);
        GUILayout.Space(16f);
        WrapLabel("It holds versions, settings, other mods, errors and LethalRPG's last log lines. Players appear only as P1, P2, ... without names or Steam IDs. Attach the file, or paste the text, when you report a bug.", smallStyle, 760f);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(8f);
        GUILayout.BeginHorizontal();
        // The button is off while a self-test is running, so no second run starts.
        GUI.enabled = !SelfTest.Running;
        if (GUILayout.Button("SELF-TEST", GUILayout.Width(200f))) deferred.Add(RunSelfTest);
        GUI.enabled = true;
        GUILayout.Space(16f);
        WrapLabel(RpgState.IsServer ? "Compares every player's LethalRPG with the host's ('rpg selftest')."
            : "Checks this PC; only the host can compare every player ('rpg selftest').", smallStyle, 860f);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        // One Repaint after a self-test starts, the scroll moves to the button row, bringing the
        // results below it into view.
        if (scrollToSelfTest && Event.current != null && Event.current.type == EventType.Repaint)
        {
            scroll.y = GUILayoutUtility.GetLastRect().y;
            scrollToSelfTest = false;
        }
        if (showSelfTest && selfTestText.Length > 0)
        {
            GUILayout.Space(8f);
            WrapLabel(selfTestText, monoWrap, 1080f);
        }

        // Without debug commands the page stops here, so clients see no debug section.
        if (!RpgState.Settings.DebugCommands) return;
        GUILayout.Space(12f);
        Line(muted * new Color(1f, 1f, 1f, 0.3f), 1f);
        GUILayout.Space(8f);
        GUILayout.Label("DEBUG COMMANDS" + (RpgState.IsServer ? "" : " (most only work for the host)"), detailTitle);

        // Who the buttons below act for: the host, one crew member, or everybody.
        if (RpgState.IsServer) { DrawDebugTargets(local); GUILayout.Space(8f); }

        GUILayout.BeginHorizontal();
        // MAX ALL is a buy request, so it needs the local player on the ship like any purchase.
        GUI.enabled = OnShip(local);
        if (GUILayout.Button("MAX ALL", GUILayout.Width(170f))) Send("*all");
        GUI.enabled = true;
        if (RpgState.IsServer)
        {
            // Budget and XP take the target word as an extra argument: "all", a slot number, or
            // nothing for this PC.
            var target = DebugTargetWord;
            DebugButton("+$500 BUDGET", 200f, "budget", "500", target);
            DebugButton("+100 XP", 150f, "xp", "100", target);
            DebugButton("PAYOUT $300", 190f, "payout", "300");
            DebugButton("END DAY", 160f, "endday");
            // Toggling also resets the refresh time and text, so UpdateDebug fetches a fresh
            // report on the next frame.
            if (GUILayout.Button(showCrewState ? "HIDE CREW" : "CREW STATE", GUILayout.Width(200f)))
                deferred.Add(() => { showCrewState = !showCrewState; crewStateAt = 0f; crewState = ""; });
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        // Clients see MAX ALL only; everything below is for the host.
        if (!RpgState.IsServer) return;
        if (showCrewState && crewState.Length > 0)
        {
            GUILayout.Space(8f);
            GUILayout.Label(crewState, mono, GUILayout.Width(1080f));
        }

        GUILayout.Space(8f);
        GUILayout.BeginHorizontal();
        // Each destructive command has its own confirm id, so arming one leaves the others
        // unarmed.
        ConfirmButton("gameover", "GAME OVER", "CONFIRM GAME OVER", 260f, () => RunDebug("gameover"));
        ConfirmButton("reset", "RESET RUN", "CONFIRM RESET", 240f, () => RunDebug("reset"));
        ConfirmButton("wipe", "WIPE ALL", "CONFIRM WIPE", 230f, () => RunDebug("wipe"));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.Space(8f);
        GUILayout.BeginHorizontal();
        // Restore stays disabled unless the game can save now. ConfirmButton keeps that state for
        // both its arm and confirm buttons.
        GUI.enabled = RpgServer.GameSavesNow;
        ConfirmButton("restore", "RESTORE SAVE", "CONFIRM RESTORE", 290f, () => RunDebug("restore"));
        GUI.enabled = true;
        WrapLabel(TerminalCommands.SaveBackupLine(), smallStyle, 600f);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    internal void RunSelfTest()
    {
        // Only the host starts a run. A client passes null and gets its own page, which the later
        // refreshes fill from SelfTest.LastRun.
        var run = RpgState.IsServer ? SelfTest.Start(SelfTestOrigin.Menu) : null;
        selfTestText = Reports.SelfTestPage(run).TrimEnd();
        // The first refresh comes 0.25 s after the start, so progress shows soon.
        selfTestAt = Time.realtimeSinceStartup + SelfTestRefresh;
        showSelfTest = true;
        scrollToSelfTest = true;
    }

    internal void UpdateSelfTest()
    {
        try
        {
            // Closing the menu, or a host with no run on record, hides the page.
            if (!open || (RpgState.IsServer && SelfTest.LastRun == null)) { showSelfTest = false; selfTestText = ""; return; }
            if (Time.realtimeSinceStartup >= selfTestAt)
            {
                // The host refreshes every 0.25 s and a client every second; the text is always
                // rebuilt from SelfTest.LastRun.
                selfTestAt = Time.realtimeSinceStartup + (RpgState.IsServer ? SelfTestRefresh : SelfTestClientRefresh);
                selfTestText = Reports.SelfTestPage(SelfTest.LastRun).TrimEnd();
            }
        }
        catch (Exception e)
        {
            // On error the page is hidden before reporting, so the failure isn't repeated every
            // frame.
            showSelfTest = false;
            selfTestText = "";
            Guard.Menu.Fail(e);
        }
    }

    internal static void WriteBugReport()
    {
        // The write's success and its outcome text go to the footer.
        ShowResult(BugReport.Write(out var outcome), outcome);
    }

    /// <summary>
    /// Example: debugTarget 3 gives "3", ALL gives "all", and 0 gives an empty word.
    /// </summary>
    internal string DebugTargetWord => debugTarget switch { AllPlayers => "all", > 0 => debugTarget.ToString(), _ => "" };

    // Who the buttons below act for: YOU (the usual shop), one other player, or ALL.
    private void DrawDebugTargets(PlayerControllerB local)
    {
        // YOU first, then every other connected player with the mod in client-id order, then ALL.
        // Each target is client id + 1, as Actor expects.
        var players = new List<(int target, string label)> { (0, "YOU") };
        players.AddRange(RpgState.ConnectedPlayers().Where(p => p != local && RpgState.KeyOf(p) != null)
            .OrderBy(p => p.playerClientId).Select(p => ((int)p.playerClientId + 1, RpgState.SlotName(p))));
        players.Add((AllPlayers, "ALL"));
        // A stored target that no longer resolves highlights YOU, matching what Actor will act
        // for.
        var chosen = debugTarget == AllPlayers || Actor(local) != local ? debugTarget : 0;

        // At most eight buttons per row; only the first row has the PLAYER label.
        for (var start = 0; start < players.Count; start += 8)
        {
            GUILayout.BeginHorizontal();
            WrapLabel(start == 0 ? "PLAYER" : "", detailText, 120f);
            // Picking a new target also disarms any pending confirm, so it can't run for the wrong
            // player.
            foreach (var (target, label) in players.Skip(start).Take(8))
                if (GUILayout.Button(label, target == chosen ? tabActive : skin.button, GUILayout.Width(110f)) && target != chosen)
                    deferred.Add(() => { debugTarget = target; pendingConfirm = null; });
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
        }
        WrapLabel("+$500 BUDGET, +100 XP and MAX ALL are for this player ('rpg debug budget 500 2', 'all'). With one other player chosen, every tab shows them and its buttons act for them ('rpg debug as 2 ...'); with ALL, the buttons in every tab act for the whole crew ('rpg debug as all ...').", smallStyle, 1080f);
    }

    private void DebugButton(string label, float width, params string[] args)
    {
        // Runs in the next Update, like every other button.
        if (GUILayout.Button(label, GUILayout.Width(width))) deferred.Add(() => RunDebug(args));
    }

    internal static void RunDebug(params string[] args)
    {
        // Windows line breaks are normalised first, so the paragraph search below finds blank
        // lines in any reply.
        var reply = TerminalCommands.DebugCommand(args, out var ok).Replace("\r\n", "\n").Trim();
        // Only the reply's first paragraph, joined onto one line.
        var paragraphEnd = reply.IndexOf("\n\n", StringComparison.Ordinal);
        // Example: "Done.\nBudget now 800\n\nDetails" keeps "Done." and "Budget now 800", which
        // show as "Done.  Budget now 800".
        var firstLines = (paragraphEnd < 0 ? reply : reply[..paragraphEnd]).Split('\n');
        ShowResult(ok, string.Join("  ", firstLines.Select(l => l.Trim())));
    }

    // STATS tab: the round summary beside the upgrade totals, the respec, and the local profile.
    private void DrawStats(PlayerControllerB local, PlayerControllerB player)
    {
        GUILayout.BeginHorizontal();
        // The summary and the totals sit side by side, each 530 wide with 30 between.
        WrapLabel(Reports.StatsSummary(player, true).TrimEnd(), monoWrap, 530f);
        GUILayout.Space(30f);
        GUILayout.Label(Reports.UpgradeTotals(player).TrimEnd(), mono, GUILayout.Width(530f));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.Space(14f);
        Line(muted * new Color(1f, 1f, 1f, 0.3f), 1f);
        GUILayout.Space(8f);
        // The refund is worked out for the acting player, so the RESPEC text matches who would be
        // reset.
        var (amount, granted) = RpgServer.RefundValue(RpgState.ProgressOf(player));
        var percent = RpgState.Settings.RefundPercent;
        var scoped = Reports.SaveScope(RpgState.Data);
        // In team mode only skills reset and only XP is returned; otherwise upgrades and skills
        // reset and both money and XP are returned.
        WrapLabel((RpgState.Settings.TeamMode
            ? string.Format("RESPEC: resets your skills{0} (team upgrades stay) and gives back {1}% of the XP: {2} XP.", scoped ? " of this save" : "", percent, granted)
            : string.Format("RESPEC: resets all your upgrades and {0} and gives back {1}%: ${2} and {3} XP.", scoped ? "the skills of this save" : "skills", percent, amount, granted))
            + Reports.ProfileSkillsStay(RpgState.Data), detailText, 1080f);
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        GUI.enabled = OnShip(local);
        // The confirm action is already queued by ConfirmButton, so the request is sent directly
        // here instead of through Send.
        ConfirmButton("respec", "RESPEC", "CONFIRM RESPEC", 260f, () => SendNow("*refund"));
        GUI.enabled = true;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.Space(14f);
        Line(muted * new Color(1f, 1f, 1f, 0.3f), 1f);
        GUILayout.Space(8f);

        // The profile is local to this PC, so while acting for another player it is replaced by a
        // note.
        if (player != local) { WrapLabel("PROFILE: only your own, on this PC. Choose YOU in the RULES tab to see it.", detailText, 1080f); return; }
        DrawProfile();
    }

    // Your profile on this PC, across every save, with its backups. Other players have
    // their own profile and don't show.
    private void DrawProfile()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("PROFILE", detailTitle, GUILayout.Width(DetailsHeight));
        WrapLabel(Reports.ProfileState(), detailText, 920f);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        var scopeNote = Reports.ProfileScopeNote(RpgState.Data);
        if (scopeNote != null) WrapLabel(scopeNote, detailText, 1080f);
        WrapLabel("BACKUPS (made before your profile shrinks)", smallStyle, 1080f);
        GUILayout.Space(4f);
        // Backups are numbered from 1 on screen, while Backups is indexed from 0.
        for (var index = 1; index <= LocalProfile.BackupCount; index++)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Reports.BackupText(index).TrimEnd(), mono, GUILayout.Width(680f));
            GUILayout.FlexibleSpace();
            var slot = LocalProfile.Backups[index - 1];
            // Only usable slots get a RESTORE button; the others just show their text.
            if (slot != null && slot.Usable)
            {
                // A copy of the loop variable, so each closure restores its own backup number.
                var number = index;
                ConfirmButton("restore" + index, "RESTORE", "CONFIRM", 170f,
                    () => ShowResult(LocalProfile.Restore(number, out var outcome), outcome));
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
        }
        WrapLabel(Reports.RestoreNoteFor(RpgState.Data), smallStyle, 1080f);
    }

    // ----------------------------------------------------------------------
    // Tree
    // ----------------------------------------------------------------------
    // Laid out once per frame and per player; every GUI event in that frame reuses it.
    private SkillTreeLayout treeLayout;
    /// <summary>
    /// With treeActor, decides whether the cached layout can serve the current event; the several
    /// GUI events of one frame share it.
    /// </summary>
    private int treeFrame = -1;             // the frame the cached layout was measured in
    private PlayerControllerB treeActor;    // and for whose build it was: a debug switch mustn't reuse another player's
    /// <summary>
    /// Stays null while nothing is selected. DrawTree recomputes it when the selection or the
    /// layout object changes.
    /// </summary>
    internal TreeHighlight treeHighlight;       // what the selection marks, refreshed when it changes
    private SkillTreeLayout treeHighlightOf;    // the layout the highlight was computed for

    private SkillTreeLayout TreeFor(PlayerControllerB player)
    {
        // A new frame or a different acting player rebuilds the layout; other events of the same
        // frame reuse it.
        var frame = Time.frameCount;
        if (treeLayout != null && frame == treeFrame && player == treeActor) return treeLayout;
        treeFrame = frame;
        treeActor = player;
        treeLayout = SkillTreeLayout.Compute(Reports.SkillTree(player), SkillTreeLayout.ContentWidth);
        // The legend contents are only ever added to, never rewritten.
        for (var index = treeLegendTexts.Count; index < treeLayout.Legend.Count; index++)
            treeLegendTexts.Add(new GUIContent(treeLayout.Legend[index].Text));
        // The node contents are reused and only their text is refreshed.
        for (var index = 0; index < treeLayout.Nodes.Count; index++)
        {
            // Node texts and badges grow together, so an index always points to both.
            if (index == treeTexts.Count) { treeTexts.Add(new GUIContent()); treeBadges.Add(new GUIContent()); }
            treeTexts[index].text = SkillTreeLayout.Text(treeLayout.Nodes[index]);
            treeBadges[index].text = treeLayout.Nodes[index].BadgeText;
        }
        return treeLayout;
    }

    // Layout rects are relative to the tree's area.
    private static Rect Shifted(Rect rect, Rect area) => new(area.x + rect.x, area.y + rect.y, rect.width, rect.height);
    /// <summary>
    /// The upgrade type of a node, compared with the hover and selection fields.
    /// </summary>
    private static UpgradeType TreeType(TreeNodeRect node) => SkillTreeLayout.TypeOf(node);

    // Legend kinds: 0 selected, 1 unlocks, anything else needs.
    internal static Color TreeLegendColor(int kind) => kind switch
    {
        1 => TreeUnlockColor,
        0 => TreeSelectedColor,
        _ => TreeNeedColor,
    };
    /// <summary>
    /// Grows a rectangle by the same amount on each side, for the highlight frame drawn around a
    /// node.
    /// </summary>
    private static Rect Grown(Rect rect, float by) => new(rect.x - by, rect.y - by, rect.width + 2f * by, rect.height + 2f * by);

    // The selected node, what it unlocks and what it needs, each in its own colour.
    internal static Color? TreeFrameColor(TreeHighlight highlight, UpgradeType type)
    {
        // Without a selection no node is framed.
        if (highlight == null) return null;
        // The checks run in order, so a node that is both unlocked by and needed for the selection
        // is framed as an unlock.
        return type == highlight.Selected ? TreeSelectedColor
            : highlight.Unlocks.Contains(type) ? TreeUnlockColor
            : highlight.Needs.Contains(type) ? TreeNeedColor
            : null;
    }

    /// <summary>
    /// The root node has no data and is drawn with its own quiet style.
    /// </summary>
    private GUIStyle TreeNodeStyle(TreeNodeRect node) => node.Node == null ? treeRoot
        : node.Node.State switch
        {
            TreeNodeState.Owned => treeOwned,
            TreeNodeState.Learnable => treeLearnable,
            TreeNodeState.Short => treeShort,
            _ => treeDim,
        };

    // The tree in a scroll view: legend, arrows and nodes. Clicking a node selects it and
    // marks what it needs and what it unlocks; its detail box buys from here like any list page.
    private void DrawTree(PlayerControllerB player)
    {
        // The layout is built for the acting player, so a debug switch shows that player's tree.
        var tree = TreeFor(player);
        var e = Event.current;
        // Only Repaint draws the outlines and edges and records hover; the buttons below are drawn
        // on every event so clicks register.
        var hovering = e != null && e.type == EventType.Repaint;

        // A selection no longer on the page is dropped, so the details box can't buy the wrong skill.
        if (hovering && treeSelected != null && !tree.Nodes.Any(node => TreeType(node) == treeSelected.Value)) deferred.Add(() => treeSelected = null);

        // With no selection the highlight is cleared; otherwise it is rebuilt only when it was
        // made for another node or another layout.
        if (treeSelected == null) treeHighlight = null;
        else if (treeHighlight == null || treeHighlight.Selected != treeSelected.Value || treeHighlightOf != tree)
        { treeHighlight = tree.HighlightOf(treeSelected.Value); treeHighlightOf = tree; }

        // The tree has the same height as the list would, so the detail box stays where it is on
        // list pages.
        scroll = GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none, skin.verticalScrollbar,
            GUILayout.Height(listHeight));
        var area = GUILayoutUtility.GetRect(SkillTreeLayout.ContentWidth, tree.Height, GUILayout.Width(SkillTreeLayout.ContentWidth),
            GUILayout.Height(tree.Height));
        // Mouse positions here are in scroll-content coordinates, so only the visible band from
        // scroll.y to scroll.y + listHeight counts as pointing at a node.
        var pointed = hovering && e.mousePosition.y >= scroll.y && e.mousePosition.y < scroll.y + listHeight;

        foreach (var item in tree.Legend)
        {
            // Legend swatches are outlines in the colour TreeLegendColor gives their kind.
            if (hovering) Outline(Shifted(item.Swatch, area), TreeLegendColor(item.Kind), 3f);
            GUI.Label(Shifted(item.Label, area), treeLegendTexts[item.Kind], treeLegend);
        }

        if (hovering) foreach (var edge in tree.Edges)
        {
            var from = TreeType(tree.Nodes[edge.From]);
            var to = TreeType(tree.Nodes[edge.To]);
            // An edge touching the hovered or selected node is drawn in the bright text colour and
            // thicker; other edges use the accent when met and a faint muted colour when not.
            var marked = from == treeHovered || to == treeHovered || from == treeSelected || to == treeSelected;
            var color = marked ? text : edge.Met ? accent : new Color(muted.r, muted.g, muted.b, 0.6f);
            foreach (var segment in edge.Segments) Fill(Shifted(segment.Area(marked ? 3f : 2f), area), color);
        }

        for (var index = 0; index < tree.Nodes.Count; index++)
        {
            var node = tree.Nodes[index];
            var type = TreeType(node);
            var rect = Shifted(node.Rect, area);

            // A click toggles the selection: clicking the selected node again clears it.
            if (GUI.Button(rect, treeTexts[index], TreeNodeStyle(node)))
                deferred.Add(() => treeSelected = treeSelected == type ? null : type);

            if (hovering)
            {
                var mark = TreeFrameColor(treeHighlight, type);
                // The frame is drawn just outside the node, so it doesn't cover the node's own
                // border.
                if (mark != null) Outline(Grown(rect, SkillTreeLayout.FrameOutset), mark.Value, SkillTreeLayout.FrameWidth);
                // Hover is recorded only while pointed, so nodes scrolled out of view are ignored.
                if (pointed && rect.Contains(e.mousePosition)) treeHoverThisFrame = type;
            }

            // The root node has no badge.
            if (node.Node != null) GUI.Label(Shifted(node.Badge, area), treeBadges[index], treeBadge);
        }

        GUILayout.EndScrollView();
    }

    // ----------------------------------------------------------------------
    // Crew & build
    // ----------------------------------------------------------------------

    // The build buttons, then the crew: each member's full block two to a row, or with five
    // or more players one clickable line each.
    private void DrawCrewAndBuild(PlayerControllerB local, PlayerControllerB player)
    {
        // Rebuy state comes from the wallet the settings pick for the acting player's progress.
        PlayerProgress target = RpgState.Settings.Wallet(RpgState.ProgressOf(player));
        GUILayout.BeginHorizontal();
        WrapLabel(Reports.Build(player, false).TrimEnd(), monoWrap, 720f);
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical(GUILayout.Width(300f));
        // REBUY is enabled on the ship when acting for ALL, or when the wallet has a saved build
        // with at least one entry.
        GUI.enabled = OnShip(local) && (debugTarget == AllPlayers && DebugHost || (target.LastBuild != null && target.LastBuild.Count > 0));
        if (GUILayout.Button("REBUY NOW", GUILayout.Width(300f))) Send("*rebuy");
        GUI.enabled = true;
        GUILayout.Space(8f);
        // The button shows the current state and sends the opposite setting.
        if (GUILayout.Button(target.AutoRebuy ? "AUTO REBUY: ON" : "AUTO REBUY: OFF", GUILayout.Width(300f)))
            Send(target.AutoRebuy ? "*autorebuy:0" : "*autorebuy:1");
        GUILayout.Space(8f);
        if (GUILayout.Button("SAVE CURRENT BUILD", GUILayout.Width(300f))) Send("*savebuild");
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        GUILayout.Space(12f);
        Line(muted * new Color(1f, 1f, 1f, 0.3f), 1f);
        GUILayout.Space(8f);
        var crew = Reports.CrewPlayers();
        // Five or more players switch from two full blocks per row to one clickable line each.
        var oneLinePerMember = crew.Count >= 5;
        GUILayout.Label(oneLinePerMember
            ? string.Format("CREW ({0} PLAYERS)", crew.Count)
            : "CREW", detailTitle);

        // Everything below the heading scrolls.
        scroll = GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none, skin.verticalScrollbar, GUILayout.ExpandHeight(true));
        if (RpgState.Settings.TeamMode)
        {
            // In team mode the shared upgrades come first.
            WrapLabel(Reports.TeamUpgrades().TrimEnd(), monoWrap, 1070f);
            GUILayout.Space(8f);
        }
        if (oneLinePerMember) DrawCrewLines(crew);
        else
        {
            // Two players per row, the same full block each.
            for (var start = 0; start < crew.Count; start += 2)
            {
                // Each row holds two members; with an odd count the last row has one.
                GUILayout.BeginHorizontal();
                WrapLabel(Reports.CrewMember(crew[start], "  ").TrimEnd(), monoWrap, 520f);
                GUILayout.Space(30f);
                if (start + 1 < crew.Count) WrapLabel(Reports.CrewMember(crew[start + 1], "  ").TrimEnd(), monoWrap, 520f);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(12f);
            }
            // Players outside the crew are listed after the member blocks, if there are any.
            var outside = Reports.OutsideCrew(crew);
            if (outside != null) WrapLabel(outside.TrimEnd(), monoWrap, 1070f);
        }
        GUILayout.EndScrollView();
    }

    // One line per crew member, then those outside the crew; the chosen member's full block
    // shows beside them.
    private void DrawCrewLines(List<PlayerControllerB> crew)
    {
        // The header line is returned alongside the lines so it can be drawn above them.
        var lines = Reports.CrewList(crew, out var header);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.Width(580f));
        GUILayout.Label(header, crewHead);
        foreach (var (member, line) in lines)
        {
            // Toggles at the next Update like every other click.
            if (GUILayout.Button(line, LineSlot(member) == crewSlot ? crewLineChosen : crewLine, GUILayout.Width(GuideTextWidth)))
                deferred.Add(CrewLineClicked(member));
        }
        var outside = Reports.OutsideCrew(crew);
        if (outside != null)
        {
            GUILayout.Space(8f);
            WrapLabel(outside.TrimEnd(), monoWrap, GuideTextWidth);
        }
        GUILayout.EndVertical();
        GUILayout.Space(20f);
        // The chosen member's full block, or the hint, shows in a 500-wide column beside the list.
        WrapLabel(CrewDetail(crew), monoWrap, 500f);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    // The slot a crew line belongs to: the same number the terminal's crew rows show.
    private static int LineSlot(PlayerControllerB player) => (int)player.playerClientId + 1;
    internal Action CrewLineClicked(PlayerControllerB player)
    {
        // The slot is captured now, so the queued closure doesn't depend on the player object
        // later.
        var slot = LineSlot(player);
        return () => ChooseCrewLine(slot);
    }

    /// <summary>
    /// Choosing the slot already shown sets it back to 0, which hides the block and shows the hint.
    /// </summary>
    internal void ChooseCrewLine(int slot) => crewSlot = crewSlot == slot ? 0 : slot;

    internal string CrewDetail(List<PlayerControllerB> crew)
    {
        // If the chosen player is no longer in the crew, the hint shows instead of a block.
        var chosen = crew.FirstOrDefault(p => LineSlot(p) == crewSlot);
        return chosen != null ? Reports.CrewSlot(chosen).TrimEnd() : CrewDetailHint;
    }
}

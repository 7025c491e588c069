using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;

namespace LethalRPG;

/// <summary>
/// The tip a player sees once per lobby while the ship is in orbit: the
/// welcome for a newcomer, the ship's own line for any other client. The tip
/// waits until the client is ready, the ship has been ready for a while and
/// the tip panel has stood still, and is given up after it was refused three
/// times. Besides that, the status line names skills that became learnable.
/// </summary>
internal static class Onboarding
{
    /// <summary>The panel's header.</summary>
    internal const string Header = "LethalRPG";

    /// <summary>How long after the client became ready the tip waits at least.</summary>
    internal const float AfterReadySeconds = 20f;

    /// <summary>How long after the ship became ready the tip waits at least.</summary>
    internal const float AfterShipReadySeconds = 20f;

    /// <summary>
    /// How long the panel must not have changed before the tip is written
    /// over it -- see <see cref="Tick"/>.
    /// </summary>
    internal const float QuietSeconds = 8f;

    /// <summary>How long a refused tip waits before it is tried again, in case another panel was gone only for a moment.</summary>
    internal const float RetrySeconds = 10f;

    /// <summary>How often a tip may be refused before it is given up on for this lobby.</summary>
    internal const int MaxRefusals = 3;

    /// <summary>How often the local skills are compared with the remembered set.</summary>
    internal const float SkillCheckSeconds = 0.5f;

    /// <summary>How long a "skill ready" notice holds before the default line returns.</summary>
    internal const float SkillReadySeconds = 6f;

    /// <summary>How wide the status line is: 50 characters.</summary>
    internal const int SkillReadyWidth = 50;

    /// <summary>Which tip this lobby gets.</summary>
    internal enum Tip { None, Welcome, ThisShip }

    /// <summary>
    /// Set once, when Ready first holds in this session; AfterReadySeconds counts from readyAt.
    /// </summary>
    private static bool ready;
    private static float readyAt;

    /// <summary>The tip chosen once the client was ready.</summary>
    private static Tip tip;

    /// <summary>
    /// The panel text seen last, and since when it has not changed: the game's
    /// panels grow a line at a time, and a tip written in between would be
    /// covered over. So the tip is written once the panel has stood still for
    /// a few seconds.
    /// </summary>
    private static string panelText;
    /// <summary>
    /// Starts at 0, so the first panel text read also restarts the QuietSeconds wait.
    /// </summary>
    private static float panelSince;

    /// <summary>Whether the GUIDE tab was found to hold the lesson (<see cref="FoundMenu"/>).</summary>
    private static bool foundMenu;

    /// <summary>How often the panel refused the tip, and when the next try may be (<see cref="RetrySeconds"/>).</summary>
    private static int refusals;
    /// <summary>
    /// Set before every attempt, so each try waits RetrySeconds after the one before, even when
    /// DisplayTip threw.
    /// </summary>
    private static float retryAt;

    /// <summary>Whether the lobby's tip is out of the game, shown or not.</summary>
    private static bool done;

    /// <summary>When the local skills are compared next.</summary>
    private static float nextSkillCheck;

    /// <summary>Whether the starting skills are known at all: the first check only looks, it never warns.</summary>
    private static bool skillBaseline;

    /// <summary>The skills known as of the last check -- the starting set, then every newly seen one.</summary>
    private static readonly HashSet<UpgradeType> skillsSeen = [];

    /// <summary>The skills that became learnable, waiting for the moment the line is free.</summary>
    private static readonly HashSet<UpgradeType> skillsWaiting = [];

    /// <summary>When the ship became ready to leave, or -inf before that.</summary>
    private static float shipReadyAt = float.NegativeInfinity;

    /// <summary>Reads the text a panel currently holds, or null -- injectable for tests.</summary>
    internal static Func<HUDManager, string> ReadPanel = hud =>
        hud.tipsPanelBody != null ? hud.tipsPanelBody.text ?? "" : null;

    /// <summary>A save file was just opened or created: the session starts anew.</summary>
    public static void ResetSession()
    {
        // Every field goes back to its start; skillBaseline turns false, so the first skill check
        // of the new session records the starting set again instead of announcing it.
        ready = false;
        readyAt = 0;
        tip = Tip.None;
        shipReadyAt = float.NegativeInfinity;
        panelText = null;
        panelSince = 0;
        foundMenu = false;
        refusals = 0;
        retryAt = 0;
        done = false;
        nextSkillCheck = 0;
        // Without this reset, skills already held when the save loads would be announced as new.
        skillBaseline = false;
        skillsSeen.Clear();
        skillsWaiting.Clear();
    }

    /// <summary>
    /// The GUIDE tab was found to hold the lesson; the welcome tip is then
    /// not needed any more.
    /// </summary>
    public static void FoundMenu() => foundMenu = true;

    /// <summary>The ship became ready.</summary>
    public static void OnShipReady() => shipReadyAt = UnityEngine.Time.time;

    /// <summary>
    /// Could the tip be chosen on this client right now: the ship is in orbit
    /// and the data it is decided by is known.
    /// </summary>
    internal static bool Ready(PlayerControllerB local)
    {
        StartOfRound round = StartOfRound.Instance;
        return round != null && round.inShipPhase && Known(local);
    }

    /// <summary>
    /// Is the data by which the tip is decided in place? The local profile is
    /// loaded, and a client has the host's data and was not refused.
    /// </summary>
    internal static bool Known(PlayerControllerB local) =>
            local != null && RpgState.ProgressOf(local).ProfileLoaded &&
            (RpgState.IsServer ||
             RpgNetwork.HasHostData && RpgNetwork.RequestRefusal() == null);

    /// <summary>
    /// The tip for this lobby: the welcome for a newcomer, the ship's line for
    /// any other client, none for the host.
    /// </summary>
    internal static Tip Choose(PlayerProgress progress)
    {
        // A newcomer is checked first, so a host who is new still gets the welcome.
        if (Reports.IsNewcomer(progress)) return Tip.Welcome;
        return RpgState.IsServer ? Tip.None : Tip.ThisShip;
    }

    /// <summary>
    /// The welcome text: with the menu key when one is bound, else the way in
    /// through the terminal.
    /// </summary>
    internal static string WelcomeText()
    {
        string key = Reports.MenuKeyName();
        if (key == null)
            return "Upgrades and skills: type RPG at the terminal on the ship. " +
                   "rpg guide explains how they work on this ship.";
        return "Upgrades and skills: press [" + key + "] on the ship. " +
               "The GUIDE tab explains how they work on this ship. " +
               "Terminal: type RPG.";
    }

    /// <summary>
    /// What still keeps the tip from showing right now, or null when it may
    /// — each is a state in which the tip would be overwritten, hidden
    /// behind an open screen, or shown to a client that is not there yet.
    /// </summary>
    internal static string WhyNotNow(PlayerControllerB local, float now)
    {
        HUDManager hud = HUDManager.Instance;
        StartOfRound round = StartOfRound.Instance;
        if (!Plugin.Cfg.ShowTips.Value) return "ShowTips is off";
        if (hud == null || ReadPanel(hud) == null) return "no tip panel";
        if (round == null || !round.inShipPhase) return "not in orbit";
        if (round.shipIsLeaving) return "the ship is leaving";
        if (round.newGameIsLoading) return "a new game is loading";
        if (round.firingPlayersCutsceneRunning) return "the crew is being fired";
        if (hud.displayingNewQuota) return "the new quota is on screen";
        if (local == null || local.isPlayerDead) return "dead";
        if (local.hasBegunSpectating) return "spectating";
        if (local.inTerminalMenu) return "at the terminal";
        if (SkillMenu.IsOpen) return "in the skill menu";
        if (local.quickMenuManager != null && local.quickMenuManager.isMenuOpen) return "in the pause menu";
        if (local.isTypingChat) return "typing in the chat";
        // While ready is false the tip never shows, whatever the time.
        if (!ready || now < readyAt + AfterReadySeconds) return "less than 20 s after ready";
        // Before OnShipReady, shipReadyAt is -inf and -inf + 20 is still -inf, so this check
        // passes; it only delays the tip after the ship has actually become ready.
        if (now < shipReadyAt + AfterShipReadySeconds) return "less than 20 s after the ship was ready to land";
        // panelSince is reset by Tick whenever the text changes, so a panel still growing a line
        // at a time keeps pushing the tip back.
        if (now < panelSince + QuietSeconds) return "the tip panel changed less than 8 s ago";
        if (now < retryAt) return "a refused tip waits 10 s";
        return null;
    }

    /// <summary>The periodic check.</summary>
    public static void Tick()
    {
        float now = UnityEngine.Time.time;
        PlayerControllerB local = RpgState.LocalPlayer;
        // The skill check runs before the done test, so "skill ready" notices go on after the
        // lobby's tip is finished.
        if (now >= nextSkillCheck)
        {
            nextSkillCheck = now + SkillCheckSeconds;
            CheckSkills(local);
        }

        if (done) return;
        HUDManager hud = HUDManager.Instance;
        string panel = hud != null ? ReadPanel(hud) : null;
        if (panel == null) return; // no tip panel yet: try again later

        // The panel is tracked on every tick, even before ready, so the quiet time counts from the
        // real last change.
        if (!string.Equals(panel, panelText, StringComparison.Ordinal))
        {
            panelText = panel;
            panelSince = now;
        }

        if (!ready)
        {
            if (!Ready(local)) return;
            ready = true;
            readyAt = now;
            // The tip is chosen once per session and kept, even if the progress changes later.
            tip = Choose(RpgState.ProgressOf(local));
        }

        // A welcome is dropped once the GUIDE tab has been found; the ship line is not.
        if (tip == Tip.None || tip == Tip.Welcome && foundMenu)
        {
            done = true; // nobody to tell, or the GUIDE tab tells it
            return;
        }

        if (WhyNotNow(local, now) != null) return;

        string body;
        if (tip == Tip.Welcome)
        {
            // Checked again at show time: by now the player may no longer count as a newcomer.
            if (!Reports.IsNewcomer(RpgState.ProgressOf(local))) { done = true; return; } // no newcomer any more -- nothing to tell
            body = WelcomeText();
        }
        else body = Reports.ShipLine();
        // A null ship line is not a refusal: nothing is counted and the next tick tries again.
        if (body == null) return;

        // The panel already holds this text from an earlier attempt: it was shown after all.
        if (refusals > 0 && string.Equals(panel, body, StringComparison.Ordinal))
        {
            Shown();
            return;
        }

        Show(hud, body, now);
    }

    private static void Show(HUDManager hud, string body, float now)
    {
        // The retry time is set first, so a throwing DisplayTip also waits before the next
        // attempt.
        retryAt = now + RetrySeconds;
        bool shown = false;
        try
        {
            string before = ReadPanel(hud);
            hud.DisplayTip(Header, body, false, false, "LC_Tip1");
            string after = ReadPanel(hud);
            // The tip counts as shown when the panel now holds it, or changed at all.
            shown = after != null && (string.Equals(after, body, StringComparison.Ordinal) ||
                                      !string.Equals(after, before, StringComparison.Ordinal));
        }
        finally
        {
            // In finally, an exception from DisplayTip counts as a refusal like an unchanged
            // panel; the exception still propagates after it is counted.
            if (shown) Shown();
            else if (++refusals >= MaxRefusals)
            {
                done = true;
                Plugin.Log.LogInfo($"Tip for new players: the HUD turned {Name(tip)} down {refusals} times; " +
                                   "it comes again in the next lobby.");
            }
        }
    }

    private static void Shown()
    {
        done = true;
        Plugin.Log.LogInfo($"Tip for new players shown: {Name(tip)}.");
    }

    private static string Name(Tip shown) => shown == Tip.Welcome ? "WELCOME" : "THIS SHIP";

    /// <summary>Checks the local skills and lets the status line name the ones that became learnable.</summary>
    private static void CheckSkills(PlayerControllerB local)
    {
        // Without this, a client still waiting for the host's data would report every skill as new
        // once the data arrived.
        if (!Known(local)) return; // holding nothing this minute and everything the minute after is not news
        List<UpgradeType> learnable = Learnable(local);
        if (!skillBaseline)
        {
            skillBaseline = true;
            // The first successful check only records the set; nothing is announced.
            skillsSeen.UnionWith(learnable); // the starting skills are not announced
            return;
        }

        // skills that stopped being learnable wait no longer; newly learnable ones join
        skillsWaiting.RemoveWhere(type => !learnable.Contains(type));
        skillsWaiting.UnionWith(learnable.Where(type => !skillsSeen.Contains(type)));
        if (skillsWaiting.Count == 0) return;

        // with tips, the status line or the skills off, the new skills count as seen without a notice
        if (!Plugin.Cfg.ShowTips.Value || !Plugin.Cfg.ShowStatusHud.Value ||
            Guard.StatusLine.Disabled || Guard.PlayerSkills.Disabled) { skillsSeen.UnionWith(skillsWaiting); skillsWaiting.Clear(); return; }
        // The waiting skills stay queued and are named on a later check.
        if (WhySkillReadyWaits(local) != null) return;

        // in the order of the upgrade pages, the names cut to what fits on the line
        List<UpgradeType> shown = learnable.Where(skillsWaiting.Contains).ToList();
        string text = SkillReadyText(shown);
        StatusHud.Notice(text, SkillReadySeconds);
        skillsSeen.UnionWith(shown);
        skillsWaiting.Clear();
        Plugin.Log.LogInfo($"Status line: {text}");
    }

    /// <summary>Every learnable skill, in the order of the upgrade pages.</summary>
    internal static List<UpgradeType> Learnable(PlayerControllerB local) =>
        Upgrades.All.Where(def => def.Unique && Reports.BlockedReason(local, def.Type, false) == null)
            .OrderBy(def => Array.IndexOf(Upgrades.Pages, def.Category)).Select(def => def.Type).ToList();

    /// <summary>What still keeps the skills from being named right now, or null when they are.</summary>
    internal static string WhySkillReadyWaits(PlayerControllerB local)
    {
        HUDManager hud = HUDManager.Instance;
        StartOfRound round = StartOfRound.Instance;
        if (local == null || local.isPlayerDead) return "dead";
        if (local.hasBegunSpectating) return "spectating";
        if (local.inTerminalMenu) return "at the terminal";
        if (SkillMenu.IsOpen) return "in the skill menu";
        if (hud != null && hud.displayingNewQuota) return "the new quota is on screen";
        if (round != null && round.firingPlayersCutsceneRunning) return "the crew is being fired";
        return null;
    }

    /// <summary>
    /// The status line for one notice: as many of the first names as fit
    /// beside the key that opens the skill menu, and how many there were in
    /// all when that was fewer than the skills shown.
    /// </summary>
    internal static string SkillReadyText(IList<UpgradeType> skills)
    {
        string key = Reports.MenuKeyName();
        string keyPart = key != null ? " [" + key.ToUpperInvariant() + "]" : " (RPG)";
        // Starts with every name and drops the last one until the line fits in SkillReadyWidth.
        int fits = skills.Count;
        while (true)
        {
            string names = string.Join(", ", skills.Take(fits).Select(type => Upgrades.Get(type).DisplayName.ToUpperInvariant()));
            // The fixed prefix "SKILL READY - " takes 14 of the 50 characters; the remaining names
            // are summed up as " AND n MORE".
            string text = "SKILL READY - " + names + (fits < skills.Count ? $" AND {skills.Count - fits} MORE" : "") + keyPart;
            // The loop stops at one name; a single name that is still too long is replaced by a
            // count when more skills were waiting, e.g. "SKILL READY - 3 SKILLS [F]"; a lone skill
            // is shown at full length.
            if (fits <= 1 || text.Length <= SkillReadyWidth)
                return text.Length <= SkillReadyWidth || fits >= skills.Count ? text : $"SKILL READY - {skills.Count} SKILLS{keyPart}";
            fits--;
        }
    }
}

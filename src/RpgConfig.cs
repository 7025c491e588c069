/*
 * Binds every LethalRPG setting to the BepInEx ConfigFile and turns the bound entries into an
 * RpgSettings snapshot. The constructor binds these groups in order: the host rules, the XP
 * sources, this PC's interface entries, one section per upgrade or skill (stored in arrays indexed
 * by the upgrade's type), then the journal and debug entries. It then drops cfg entries that no
 * longer match a bound setting and raises Changed for every change outside the two local sections.
 * Lock, DecidedByPreset and PresetOverrides compare section names, keys and the RulesPreset value
 * to tell a settings menu what is editable, while MenuPlan and KindOf pick a widget for each
 * entry. ToSettings copies the values, applies RulesPresets.Apply and then BalancingPresets.Apply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine.InputSystem;

namespace LethalRPG;

// All settings live in the normal BepInEx config file. In a lobby the host's settings apply to
// every player; "5. Interface (this PC)" and "6. Run journal (when you host)" are this PC's own.
public class RpgConfig
{
    /// <summary>
    /// DecidedByPreset, Lock and PresetOverrides match on this exact string. Renaming it moves the
    /// entries to a new cfg section, and at the next start RemoveOrphanedEntries drops the old ones
    /// along with the values players set there.
    /// </summary>
    private const string GeneralSection = "0. General (host decides)";
    /// <summary>
    /// This is a separate section from GeneralSection, so DecidedByPreset never applies to XP
    /// sources. It is not local either, so changes here raise Changed.
    /// </summary>
    private const string XpSection = "0. XP sources (host decides)";
    /// <summary>
    /// IsLocal treats this section and JournalSection as this PC's own. Changes in them do not
    /// raise Changed, and Lock never reports them as host values.
    /// </summary>
    private const string InterfaceSection = "5. Interface (this PC)";
    /// <summary>
    /// This is local like InterfaceSection. RecordRunJournal is the only entry bound here.
    /// </summary>
    private const string JournalSection = "6. Run journal (when you host)";
    /// <summary>
    /// This section is not local, so DebugCommands counts as a host rule: it is locked for clients
    /// in a lobby, and its changes raise Changed.
    /// </summary>
    private const string DebugSection = "9. Debug";

    // Reasons shown for locked settings (see Lock).
    public const string HostValueReason = "The host's value applies in this lobby";
    /// <summary>
    /// Lock returns this reason together with MenuKey's lock state, whether or not the key is
    /// actually locked.
    /// </summary>
    public const string InputUtilsReason = "With InputUtils, set this key in the game's keybinds (LethalRPG > Skill menu).";
    /// <summary>
    /// Lock returns this reason for a setting the current preset decides. It also returns it,
    /// unlocked, for a General setting that some other preset would decide.
    /// </summary>
    public const string PresetReason = "RulesPreset decides this. Set RulesPreset to Custom to change it here.";
    /// <summary>
    /// Lock pairs this reason with SaveScopedSkills, which it locks while ProgressScope is Profile.
    /// </summary>
    public const string ScopeReason = "Only with ProgressScope = Save: which skills belong to the save. Set ProgressScope to Save to choose.";
    /// <summary>
    /// Lock gives this reason for unlocked settings in the interface and journal sections.
    /// </summary>
    public const string NeverLockedReason = "This is this PC's own setting.";
    public const string ModDescription = "Upgrades, unique skills and ultimates for the whole crew. In a lobby the host's settings are the rules; '5. Interface (this PC)' is yours. Hosts: start with RulesPreset in '0. General (host decides)'. In the game: the skill menu (K) on the ship, or rpg guide at the terminal.";

    /// <summary>
    /// On the host, NetworkManager reports both IsClient and IsServer, so this is false there. It
    /// is also false when no NetworkManager exists yet, such as in the main menu. Only a connected
    /// non-host player gets true.
    /// </summary>
    internal static bool ClientInLobby =>
        NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient && !NetworkManager.Singleton.IsServer;

    /// <summary>
    /// This is bound first, in GeneralSection. Its value selects which other General keys
    /// RulesPresets decides, both in Lock and in ToSettings.
    /// </summary>
    public readonly ConfigEntry<RulesPreset> RulesPreset;

    // Host-decided settings for everyone.
    public readonly ConfigEntry<CurrencyMode> Currency;
    /// <summary>
    /// ToSettings copies this and the neighbouring rule entries into the snapshot before
    /// RulesPresets.Apply runs, so a preset can replace them in the snapshot while the entries keep
    /// their own values for Custom.
    /// </summary>
    public readonly ConfigEntry<int> SurplusSharePercent;
    public readonly ConfigEntry<bool> TakeShareFromGroupCredits;
    /// <summary>
    /// This is bound under the key "ShareSplit", not the field name. Preset lookups go by key.
    /// </summary>
    public readonly ConfigEntry<ShareSplit> Split;
    public readonly ConfigEntry<bool> SplitUpgradePrices;
    public readonly ConfigEntry<int> PriceShareCap;
    /// <summary>
    /// This is bound under the key "UniqueSkillCurrency".
    /// </summary>
    public readonly ConfigEntry<UniqueSkillCurrency> UniqueCurrency;
    public readonly ConfigEntry<bool> RequirePrerequisites;
    public readonly ConfigEntry<int> RefundPercent;
    public readonly ConfigEntry<bool> ResetOnGameOver;
    public readonly ConfigEntry<ProgressScope> ProgressScope;
    public readonly ConfigEntry<SaveScopedSkills> SaveScopedSkills;
    public readonly ConfigEntry<Difficulty> Difficulty;
    public readonly ConfigEntry<Balancing> Balancing;
    /// <summary>
    /// This is bound under the key "UpgradeOwnership".
    /// </summary>
    public readonly ConfigEntry<UpgradeOwnership> Ownership;
    /// <summary>
    /// PresetOverrides always checks this key in addition to RulesPresets.DecidedKeys.
    /// </summary>
    public readonly ConfigEntry<OverlapPolicy> OverlapPolicy;

    // Host-decided, LethalRPG's own
    public readonly ConfigEntry<float> XpRankMultiplier;
    /// <summary>
    /// XpRankMultiplier, just above, is bound under the key "RankXpMultiplier". The other XP keys
    /// match their field names.
    /// </summary>
    public readonly ConfigEntry<float> XpPer100Scrap;
    public readonly ConfigEntry<float> XpPerKill;
    public readonly ConfigEntry<int> XpPerSurvivedDay;
    public readonly ConfigEntry<int> XpPerQuota;

    /// <summary>
    /// This is bound in DebugSection near the end of the constructor, so it is a host rule rather
    /// than a local setting.
    /// </summary>
    public readonly ConfigEntry<bool> DebugCommands;

    // Local to each player
    public readonly ConfigEntry<Key> MenuKey;
    public readonly ConfigEntry<bool> ShowStatusHud;
    public readonly ConfigEntry<SkillBoxPosition> SkillBoxPosition;
    public readonly ConfigEntry<bool> ShowDayReport;
    public readonly ConfigEntry<bool> ShowTips;
    public readonly ConfigEntry<float> MenuScale;
    public readonly ConfigEntry<bool> Scanlines;
    public readonly ConfigEntry<SkillView> SkillView;

    // Also local: recording this PC's day log for later sharing
    public readonly ConfigEntry<bool> RecordRunJournal;

    // Per-upgrade settings, indexed by the upgrade's type.
    private readonly ConfigEntry<bool>[] enabled;
    /// <summary>
    /// Slots stay null for unique skills. ToSettings reads this array only for non-unique upgrades
    /// and uses 1 for skills.
    /// </summary>
    private readonly ConfigEntry<int>[] maxLevel; // non-unique upgrades only
    /// <summary>
    /// Every upgrade binds this slot, but under different keys: "Price" for skills and "BaseCost"
    /// for other upgrades.
    /// </summary>
    private readonly ConfigEntry<int>[] baseCost;
    /// <summary>
    /// Null for skills. ToSettings uses a multiplier of 1 for them instead.
    /// </summary>
    private readonly ConfigEntry<float>[] costMultiplier; // non-unique upgrades only
    /// <summary>
    /// Null for skills. ToSettings uses an effect of 1 for them.
    /// </summary>
    private readonly ConfigEntry<float>[] effectPerLevel; // non-unique upgrades only
    /// <summary>
    /// Null for non-unique upgrades. ToSettings writes 0 for them instead of reading this array.
    /// </summary>
    private readonly ConfigEntry<int>[] xpPrice; // unique skills only
    /// <summary>
    /// Null for non-unique upgrades, which get 0 as their RequiredLevel.
    /// </summary>
    private readonly ConfigEntry<int>[] requiredLevel; // unique skills only
    /// <summary>
    /// Only ultimates fill this array. ToSettings checks each slot for null before reading it, so
    /// every other upgrade gets 0.
    /// </summary>
    private readonly ConfigEntry<int>[] requiredLevel2; // ultimates only
    /// <summary>
    /// Both branches of the constructor loop fill this slot, so ToSettings can read every visited
    /// slot without a null check. Each value is a reader that returns the entry's current value.
    /// </summary>
    private readonly Dictionary<string, Func<float>>[] paramValues; // skill-specific tuning values per upgrade

    /// <summary>
    /// The arrays are filled at (int)def.Type, while ToSettings reads slot i together with
    /// Upgrades.All[i]. The two only line up when Upgrades.All[i].Type casts to i.
    /// </summary>
    public RpgConfig(ConfigFile config)
    {
        // The default is Custom, so on a fresh install the values in this section apply as they
        // are.
        RulesPreset = config.Bind(GeneralSection, nameof(RulesPreset), LethalRPG.RulesPreset.Custom,
            "Sets the main rules of the ship at once. Custom: the settings in this section as they are. Classic: " +
            "personal upgrades from 50% of each quota's surplus, split by the scrap each player brought (the " +
            "defaults). Solo: personal upgrades paid straight from the group credits. CrewOwnUpgrades: personal " +
            "upgrades, and every player gets the whole 50% share. CrewCredits: personal upgrades paid from the " +
            "group credits, every player pays their part of the price (PriceShareCap stays yours). Team: upgrades " +
            "shared by the crew, paid from a team budget that gets 50% of each quota's surplus. LguCompanion: " +
            "Classic, and LethalRPG leaves the upgrades LateGameUpgrades also has to it (OverlapPolicy " +
            "PreferOtherMod). Any preset but Custom decides Currency, SurplusSharePercent, " +
            "TakeShareFromGroupCredits, ShareSplit, SplitUpgradePrices and UpgradeOwnership (LguCompanion also " +
            "OverlapPolicy); their own values stay saved for Custom. A switch to team upgrades waits until the " +
            "ship is in orbit, a switch back to personal upgrades until the ship next lands.");

        Currency = config.Bind(GeneralSection, nameof(Currency), CurrencyMode.SurplusShare,
            "How upgrades are paid for.\n" +
            "SurplusShare: when a quota is completed, a share of the surplus (money above the quota) goes into " +
            "the players' personal upgrade budgets.\n" +
            "GroupCredits: upgrades are bought directly with the group credits, the same money used in the shop " +
            "(with personal upgrades, SplitUpgradePrices decides whether every player pays the full price or only " +
            "their part). RulesPreset decides this unless it is Custom.");

        // Because of the AcceptableValueRange, BepInEx clamps the value to 0..100, and KindOf
        // shows it as an IntSlider.
        SurplusSharePercent = config.Bind(GeneralSection, nameof(SurplusSharePercent), 50,
            new ConfigDescription("SurplusShare only: percentage of the quota surplus that becomes upgrade budget. " +
                "ShareSplit decides whether the players split it or each of them gets all of it (FullShareEach); in " +
                "team mode it goes into the team budget. RulesPreset decides this unless it is Custom.",
                new AcceptableValueRange<int>(0, 100)));

        TakeShareFromGroupCredits = config.Bind(GeneralSection, nameof(TakeShareFromGroupCredits), true,
            "SurplusShare only: if enabled, the share is taken out of the group credits (it is the same money you " +
            "would spend in the shop), only once per quota even with ShareSplit = FullShareEach. If disabled, the " +
            "budget is an extra bonus on top. RulesPreset decides this unless it is Custom.");

        // The key "ShareSplit" must match what RulesPresets uses. PresetOverrides reads the entry
        // through a ConfigDefinition built from GeneralSection and this key.
        Split = config.Bind(GeneralSection, "ShareSplit", ShareSplit.ByContribution,
            "SurplusShare with personal upgrades only: who gets the quota share. Even: the share is split evenly " +
            "between the players. ByContribution: the share is split by the scrap value each player brought to " +
            "the ship during the quota (evenly if nobody brought anything). FullShareEach: every player gets the " +
            "whole share for their own upgrades (e.g. $187 each instead of $187 split between three), but the " +
            "group credits pay it only once (if TakeShareFromGroupCredits is on). Everyone then progresses as fast " +
            "as in team mode, where one upgrade counts for every player, but picks their own upgrades (with " +
            "UniqueSkillCurrency = Money also their own skills). Best chosen for a whole run: once a full share was " +
            "paid, a later switch to team mode treats every personal budget as a full share. In team mode the " +
            "share always goes into the team budget. RulesPreset decides this unless it is Custom.");

        SplitUpgradePrices = config.Bind(GeneralSection, nameof(SplitUpgradePrices), false,
            "GroupCredits with personal upgrades only: every player pays only their part of a body or tool " +
            "upgrade, the price divided by the players in the lobby who have LethalRPG (at most PriceShareCap of " +
            "them), rounded up (e.g. $25 each instead of $75 with three players). When everyone buys a level, a " +
            "crew of up to PriceShareCap players pays one price, as in team mode where one upgrade counts for " +
            "every player, but everyone picks their own upgrades. Off: every player pays the full price. Prices " +
            "follow the lobby (lower when someone joins, higher when someone leaves); a respec gives back " +
            "RefundPercent of what was actually paid. Skills paid with money always cost the full price (they are " +
            "personal in team mode too). Best chosen for a whole run: a switch to team mode keeps the highest " +
            "level anyone had, also levels bought for a part of the price. RulesPreset decides this unless it is " +
            "Custom.");

        // The range starts at 1, so the value that divides the price can never be 0.
        PriceShareCap = config.Bind(GeneralSection, nameof(PriceShareCap), 4,
            new ConfigDescription("SplitUpgradePrices only: the price is divided by at most this many players " +
                "(1: everyone pays the full price).", new AcceptableValueRange<int>(1, 64)));

        // This is bound under the key "UniqueSkillCurrency", which is the name preset code and
        // PresetOverrides look up.
        UniqueCurrency = config.Bind(GeneralSection, "UniqueSkillCurrency", UniqueSkillCurrency.Xp,
            "Xp: unique and ultimate skills cost XP (sources in '0. XP sources'). Money: they cost money like " +
            "normal upgrades; then skills are learned and reset (respec) in orbit only.");

        RequirePrerequisites = config.Bind(GeneralSection, nameof(RequirePrerequisites), true,
            "Skill tree: unique skills need a level in a related upgrade first (e.g. Packmule needs Strength 3).");

        // A value of 0 gives nothing back and 100 gives back everything. BepInEx clamps anything
        // outside that range.
        RefundPercent = config.Bind(GeneralSection, nameof(RefundPercent), 50,
            new ConfigDescription("'rpg refund' resets your upgrades and gives back this percentage of the money " +
                "and XP you spent.", new AcceptableValueRange<int>(0, 100)));

        ResetOnGameOver = config.Bind(GeneralSection, nameof(ResetOnGameOver), true,
            "If enabled, money upgrades and budgets are wiped when the crew gets fired (game over), so they only " +
            "last one run; with ProgressScope = Save also the XP and the skills that belong to the save. If " +
            "disabled, all of this survives a game over and stays in the save file. With ProgressScope = Profile, " +
            "XP and skills always stay: every player keeps them on their own PC.");

        // Lock reads this value to decide whether SaveScopedSkills can be edited.
        ProgressScope = config.Bind(GeneralSection, nameof(ProgressScope), LethalRPG.ProgressScope.Profile,
            "Where XP and unique and ultimate skills are kept. Profile: in each player's own profile on their PC, " +
            "so they go with them to every lobby and save (as before 0.10.0). Save: in this save, for everyone in " +
            "it: every player starts here with 0 XP and no skills, and what they earn here stays on this save; " +
            "with ResetOnGameOver it is lost when the crew gets fired, like a fresh run. The players' own " +
            "profiles are neither used nor changed on such a ship. SaveScopedSkills decides which skills belong " +
            "to the save. A change applies when this PC next hosts a save; the lobby that is open keeps its " +
            "current one. LethalRPG 0.9 and older leave a save played with Save untouched.");

        // While ProgressScope is Profile, Lock locks this entry with ScopeReason, though the entry
        // keeps its stored value.
        SaveScopedSkills = config.Bind(GeneralSection, nameof(SaveScopedSkills), LethalRPG.SaveScopedSkills.Both,
            "ProgressScope = Save only: which skills belong to the save. Both: unique and ultimate skills. " +
            "Unique: unique skills belong to the save, ultimate skills come from each player's profile. " +
            "Ultimate: ultimate skills belong to the save, unique skills come from each player's profile. XP " +
            "always belongs to the save; a skill that comes from a profile works on this ship but cannot be " +
            "learned or reset here, and the profile is not changed. A change applies when this PC next hosts a save.");

        Difficulty = config.Bind(GeneralSection, nameof(Difficulty), LethalRPG.Difficulty.Normal,
            "Preset on top of all sliders below. Normal: the sliders as they are. Easy: prices x0.7, XP gains x1.5, " +
            "upgrade effects x1.2. Hard: prices x1.4, XP gains x0.75, upgrade effects x0.9. Inventory slots and the " +
            "tuning values of unique skills are not scaled.");

        // ToSettings applies this through BalancingPresets.Apply, after the per-upgrade values are
        // copied. The MaxLevel and similar values stored in the cfg stay unscaled.
        Balancing = config.Bind(GeneralSection, nameof(Balancing), LethalRPG.Balancing.Standard,
            "Preset for how far upgrades go and how the unique skills are tuned (Difficulty changes prices, XP and effect strength instead). " +
            "Standard: the sliders as they are. Generous: three times the MaxLevel of every upgrade (5 -> 15), but only as far as levels still do " +
            "something: never above 20, reductions stop at their MaxReduction, Inventory at 20 slots, Crouch Walk at walking speed; Agility " +
            "goes up to 10, Jump 6, Climber 7, Long Reach 8, and since 0.8.0 Vitality 8 (260 HP), Medic 8 (1.6 HP/s), Recovery 8 (+160%), " +
            "Strength 7 (84% less weight penalty), Brawler 8 at half a point of damage per level (5 damage per hit; the half points add up " +
            "over the hits on the same monster) and Inventory 8 (12 slots), so Generous is a longer progression, not a power fantasy (values " +
            "with the default sliders on Normal). All these caps limit the effect: with Easy they stop where it would go above that (Vitality, Medic and Recovery at 6 levels, " +
            "Agility 8, Jump 5, Long Reach 6; Strength, Brawler and Climber keep the 5, 3 and 5 levels of Standard, as Generous never ends below Standard). With half a point per level Concussive Blows and " +
            "Coil Breaker ask for Brawler 4 and 6, on Normal the damage Brawler 2 and 3 have on Standard. Prices rise slower, so the last level costs what the old last level did. " +
            "Lockpicking, hacking, shutting down a coil head and the Medic delay take half as long, Concussive Blows stuns longer and twice as " +
            "often, Coil Breaker keeps a coil head down 50% longer and recharges twice as fast, Blast Shield damage is halved, Rallying " +
            "Presence reaches 50% further and Second Wind has one more charge per day. Strict: 40% fewer levels (5 -> 3), lockpicking, hacking, shutting down a coil head " +
            "and the Medic delay take 50% longer, Concussive Blows stuns shorter and less often, Coil Breaker keeps a coil head down 25% " +
            "shorter and takes 50% longer to recharge, Blast Shield deals a third more damage, Rallying Presence reaches 25% less far. " +
            "Skill requirements never ask for more than an upgrade's max level, and all values " +
            "stay inside the slider ranges. Levels a save holds above a max " +
            "level (e.g. bought on Generous before 0.8.0) are kept, but their effect stops at the max level until it is raised again; " +
            "'rpg refund' gives back RefundPercent of what was paid for them, as for any level.");

        // The key "UpgradeOwnership" differs from the field name and must match the key used by
        // preset lookups.
        Ownership = config.Bind(GeneralSection, "UpgradeOwnership", UpgradeOwnership.Individual,
            "Individual: every player buys and owns their money upgrades with a personal budget (ShareSplit decides how quota payouts " +
            "are shared; FullShareEach gives everyone the whole share). Team: money upgrades are shared by the whole crew " +
            "and paid from a team budget (quota payouts go there). Switching to Team keeps the highest level any player had " +
            "of each upgrade and pools all budgets; budgets paid as full shares are copies of the same payouts and are not " +
            "added up: the team budget is one share minus everything anyone bought with the shares (at least 0). On a moon " +
            "the switch to Team waits until the ship is back in orbit. Switching back waits until the ship next lands, then " +
            "gives every player the team's levels and splits the team budget evenly between the players aboard; with " +
            "FullShareEach every player aboard gets all of it. Unique and ultimate skills and XP always stay personal. " +
            "RulesPreset decides this unless it is Custom.");

        // ToSettings reads this from the snapshot after RulesPresets.Apply, so a preset's value
        // decides whether upgrades taken over by another mod are marked off.
        OverlapPolicy = config.Bind(GeneralSection, nameof(OverlapPolicy), LethalRPG.OverlapPolicy.Stack,
            "What happens to LethalRPG's body and tool upgrades that another mod in the lobby has as well " +
            "(LateGameUpgrades, e.g. Stamina and its Bigger Lungs). Stack: both work and their bonuses add up. " +
            "PreferOtherMod: LethalRPG's upgrade is off for everyone while the same upgrade is on in the host's " +
            "LateGameUpgrades config. Levels already bought are kept but do nothing until the host sets Stack " +
            "again, 'rpg refund' gives them back as usual, and skills need no level in an upgrade that is off. " +
            "Unique and ultimate skills always stay. " +
            "RulesPreset LguCompanion sets this to PreferOtherMod.");

        // --- XP sources (host decides) ---
        XpRankMultiplier = config.Bind(XpSection, "RankXpMultiplier", 1f,
            new ConfigDescription("Multiplier for the vanilla rank XP gained at the end of each day (usually 0-15, " +
                "scaled by the share of scrap brought back).", new AcceptableValueRange<float>(0f, 5f)));

        // The range is 0..20, so a value of 0 turns this XP source off without unbinding it.
        XpPer100Scrap = config.Bind(XpSection, "XpPer100Scrap", 2f,
            new ConfigDescription("XP for every $100 of scrap a player personally brought to the ship.",
                new AcceptableValueRange<float>(0f, 20f)));

        XpPerKill = config.Bind(XpSection, "XpPerKill", 2f,
            new ConfigDescription("XP for killing a monster, multiplied by its power level (e.g. hoarding bug 1, " +
                "thumper and bracken 3). Goes to the player who hit it last. Daytime creatures give nothing.",
                new AcceptableValueRange<float>(0f, 20f)));

        XpPerSurvivedDay = config.Bind(XpSection, "XpPerSurvivedDay", 2,
            new ConfigDescription("XP for every player who is still alive when the ship leaves a moon.",
                new AcceptableValueRange<int>(0, 50)));

        XpPerQuota = config.Bind(XpSection, "XpPerQuota", 10,
            new ConfigDescription("XP for every connected player when a quota is completed.",
                new AcceptableValueRange<int>(0, 200)));

        // Key is an enum, so KindOf shows this entry as an EnumDropDown.
        MenuKey = config.Bind(InterfaceSection, nameof(MenuKey), Key.K,
            "Key that opens the skill menu (overview, buying on the ship, stats and crew). None disables it. " +
            "With InputUtils installed, set the key in the game's keybinds (LethalRPG > Skill menu); this is then " +
            "only its default, read when the game starts.");

        ShowStatusHud = config.Bind(InterfaceSection, nameof(ShowStatusHud), true,
            "Small HUD line below the weight: your health above 100 HP (Vitality), XP from kills, SKILL READY when " +
            "a skill can be learned (with ShowTips) and what Second Wind or Blast Shield saved you from. With " +
            "SkillBoxPosition = BelowWeight also Second Wind charges, Adrenaline, Lightning Rod and Rallying " +
            "Presence.");

        SkillBoxPosition = config.Bind(InterfaceSection, nameof(SkillBoxPosition), LethalRPG.SkillBoxPosition.TopRight,
            "Where Danger Sense, Bio Monitor, Compass, Prospector, Quartermaster, Second Wind, Adrenaline, " +
            "Lightning Rod and Rallying Presence show what they sense. TopRight: a box below the game's control " +
            "tips. BelowWeight: lines below the weight, as before 0.8.0 (if another HUD mod uses the top right).");

        ShowDayReport = config.Bind(InterfaceSection, nameof(ShowDayReport), true,
            "After each day: a short report of the XP and budget you gained, what Second Wind and Blast Shield " +
            "saved you from and what you can afford now.");

        ShowTips = config.Bind(InterfaceSection, nameof(ShowTips), true,
            "Tips for players new to LethalRPG: a welcome that shows where the skill menu is (each lobby until " +
            "your first purchase), the rules of the host's ship when you join one, and SKILL READY on the status " +
            "line when a skill can be learned. Notices about errors, versions and your profile always show.");

        // A float with an AcceptableValueRange, so it appears as a FloatSlider and is clamped to
        // 0.75..1.5.
        MenuScale = config.Bind(InterfaceSection, nameof(MenuScale), 1f,
            new ConfigDescription("Size of the skill menu. 1 fits it to the screen height as before; up to 1.5 for " +
                "larger text (the lists then scroll sooner), down to 0.75 for a smaller panel on large screens. It " +
                "never gets wider than the screen.", new AcceptableValueRange<float>(0.75f, 1.5f)));

        Scanlines = config.Bind(InterfaceSection, nameof(Scanlines), true,
            "Faint scanlines over the skill menu, like the terminal screen. Off for a plain dark panel.");

        SkillView = config.Bind(InterfaceSection, nameof(SkillView), LethalRPG.SkillView.List,
            "How the skill menu shows the UNIQUE and ULTIMATE tabs: List (rows) or Tree (the skill tree). The LIST " +
            "and TREE buttons in its tab bar set this too. Without RequirePrerequisites on the host's ship there " +
            "is no tree, and the tabs show the list.");

        // --- Upgrades and skills, ordered by category and name ---
        int count = Upgrades.All.Length;
        // Every array has one slot per entry in Upgrades.All. Slots the loop does not fill stay
        // null.
        enabled = new ConfigEntry<bool>[count];
        maxLevel = new ConfigEntry<int>[count];
        baseCost = new ConfigEntry<int>[count];
        costMultiplier = new ConfigEntry<float>[count];
        effectPerLevel = new ConfigEntry<float>[count];
        xpPrice = new ConfigEntry<int>[count];
        requiredLevel = new ConfigEntry<int>[count];
        requiredLevel2 = new ConfigEntry<int>[count];
        paramValues = new Dictionary<string, Func<float>>[count];

        // The ordering only affects the order of the Bind calls. Array slots come from the type,
        // not from the loop position. Ordinal comparison keeps the order the same whatever the
        // system culture.
        foreach (var def in Upgrades.All.OrderBy(u => u.Category).ThenBy(u => u.DisplayName, StringComparer.Ordinal))
        {
            // This is the array slot shared by all per-upgrade entries of this upgrade and read
            // back by ToSettings.
            int i = (int)def.Type;

            // IsUltimate is tested before Unique, so an ultimate gets a "4. Ultimate" section. The
            // section name includes DisplayName, so renaming an upgrade moves its entries to a new
            // section and drops the old values as orphans at the next start.
            string section = def.IsUltimate ? "4. Ultimate: " + def.DisplayName :
                def.Unique ? "3. Unique: " + def.DisplayName :
                (def.Category == UpgradeCategory.Body ? "1. Body" : "2. Tools") + ": " + def.DisplayName;

            // Enabled comes first in each section.
            enabled[i] = config.Bind(section, "Enabled", true,
                def.Description + (def.Unique ? " Can this skill be bought?" : " Can this upgrade be bought?"));

            // Skills bind only prices, requirements and tuning values. The continue at the end
            // skips the level, cost and effect entries that only non-unique upgrades have.
            if (def.Unique)
            {
                // This is only read when UniqueSkillCurrency is Xp, but it is bound either way so
                // the value stays saved across a switch.
                xpPrice[i] = config.Bind(section, "XpPrice", def.DefaultXpPrice,
                    new ConfigDescription("Price in XP (UniqueSkillCurrency = Xp).",
                        new AcceptableValueRange<int>(0, 1000)));
                baseCost[i] = config.Bind(section, "Price", def.DefaultBaseCost,
                    new ConfigDescription("Price in money (UniqueSkillCurrency = Money).",
                        new AcceptableValueRange<int>(0, 5000)));
                // If the prerequisite is itself a skill, the range is 0..1 and works as a
                // learned-or-not flag. If it is an upgrade, the range is 0..20, the same bound as
                // MaxLevel. For example, Strength 3 is a valid value there.
                var required = Upgrades.Get(def.Requires);
                requiredLevel[i] = config.Bind(section, "RequiredLevel", def.DefaultRequiredLevel,
                    new ConfigDescription(required.Unique
                        ? "Skill tree: " + required.DisplayName + " must be learned first (1) or not (0)."
                        : "Skill tree: required " + required.DisplayName + " level (0 = no requirement; " +
                          "never more than that upgrade's max level).",
                        new AcceptableValueRange<int>(0, required.Unique ? 1 : 20)));
                // Ultimates, which go through this unique branch, get a second requirement. Its
                // range is always 0..20, even if that prerequisite is a skill.
                if (def.IsUltimate)
                {
                    var required2 = Upgrades.Get(def.Requires2);
                    requiredLevel2[i] = config.Bind(section, "RequiredLevel2", def.DefaultRequiredLevel2,
                        new ConfigDescription("Skill tree: required " + required2.DisplayName + " level (0 = no " +
                            "requirement; never more than that upgrade's max level).", new AcceptableValueRange<int>(0, 20)));
                }
                // Tuning values are bound in the same section, after the price and requirement
                // entries.
                paramValues[i] = BindParams(config, section, def);
                continue;
            }

            // The range starts at 1, so every non-unique upgrade can be bought at least once.
            maxLevel[i] = config.Bind(section, "MaxLevel", def.DefaultMaxLevel,
                new ConfigDescription("Highest level that can be bought (the Balancing preset can change it).",
                    new AcceptableValueRange<int>(1, 20)));
            baseCost[i] = config.Bind(section, "BaseCost", def.DefaultBaseCost,
                new ConfigDescription("Price of the first level.", new AcceptableValueRange<int>(0, 5000)));
            // Using the formula this description states, BaseCost 100 with CostMultiplier 1.5
            // gives 100 * 1.5^2 = 225 at level 2. A multiplier of 1 keeps every level at BaseCost.
            costMultiplier[i] = config.Bind(section, "CostMultiplier", def.DefaultCostMultiplier,
                new ConfigDescription("Each level costs this much more than the previous one (price = " +
                    "BaseCost * CostMultiplier^level).", new AcceptableValueRange<float>(1f, 5f)));
            // Unlike the other sliders, the allowed range comes from each upgrade's own EffectMin
            // and EffectMax.
            effectPerLevel[i] = config.Bind(section, "EffectPerLevel", def.DefaultEffectPerLevel,
                new ConfigDescription(def.EffectDescription,
                    new AcceptableValueRange<float>(def.EffectMin, def.EffectMax)));
            // Non-unique upgrades bind their tuning values last, after the level and cost entries.
            paramValues[i] = BindParams(config, section, def);
        }

        // --- Run journal (and debug) ---
        RecordRunJournal = config.Bind(JournalSection, nameof(RecordRunJournal), false,
            "When this PC hosts: writes what happens in each day (moon, weather, deaths and their causes, XP by " +
            "source, scrap, kills, quota payouts, every purchase and respec) as JSON lines to " +
            "BepInEx/LethalRPG/journal-<save>.jsonl, to help balance LethalRPG. Players appear only as P1, P2, " +
            "... (their slot), never by name or Steam ID. Nothing is sent anywhere; share the files only if you " +
            "want to. At 1 MB the file moves to .1 (3 old files are kept). Players who join are told that you " +
            "record. Takes effect at once.");

        // This is not in a local section, so it follows the host in a lobby. ToSettings copies it
        // into the snapshot.
        DebugCommands = config.Bind(DebugSection, nameof(DebugCommands), false,
            "Enables test commands in the terminal: 'rpg buy all' (max every upgrade for free, any player) and " +
            "'rpg debug ...' (host only: payout, budget, xp, as, endday, crew, gameover, reset, wipe, restore), " +
            "also in the skill menu's RULES tab. Leave off for normal games.");

        // Remove entries left behind by older versions.
        RemoveOrphanedEntries(config);

        // Any change of a setting that is not this PC's own fires Changed.
        config.SettingChanged += (_, e) => { if (!IsLocal(e.ChangedSetting)) Changed?.Invoke(); };
    }

    // Fires on every change of a host-decided setting.
    public event Action? Changed;

    // This PC's own settings (interface and run journal).
    public static bool IsLocal(ConfigEntryBase? entry) =>
        entry is not null && (entry.Definition.Section == InterfaceSection || entry.Definition.Section == JournalSection);

    // A host-decided setting that the current RulesPreset decides.
    public bool DecidedByPreset(ConfigEntryBase? entry) =>
        entry is not null && entry.Definition.Section == GeneralSection && RulesPresets.Decides(RulesPreset.Value, entry.Definition.Key);

    // How each setting is shown in a settings menu.
    public enum MenuItemKind { CheckBox, IntSlider, IntInput, FloatSlider, FloatInput, EnumDropDown, Unhandled }

    /// <summary>
    /// Iterating the ConfigFile gives one pair per bound entry, and this returns one row for each,
    /// including per-upgrade and tuning entries. The order is the ConfigFile's own enumeration
    /// order, not the order of the Bind calls.
    /// </summary>
    public static List<(ConfigEntryBase Entry, MenuItemKind Kind)> MenuPlan(ConfigFile config) =>
        config.Select(pair => (pair.Value, KindOf(pair.Value))).ToList();

    /// <summary>
    /// Chooses the widget from the entry's type and its AcceptableValues. Types other than bool,
    /// int, float and enums become Unhandled.
    /// </summary>
    private static MenuItemKind KindOf(ConfigEntryBase entry)
    {
        var type = entry.SettingType;
        // Description can be null for an entry bound without one. The ?. then leaves range null,
        // so an int or float falls back to an input box.
        var range = entry.Description?.AcceptableValues;
        if (type == typeof(bool))
            return MenuItemKind.CheckBox;
        // Example: PriceShareCap has an int range and becomes an IntSlider. An int bound without a
        // range would become an IntInput.
        if (type == typeof(int))
            return range is AcceptableValueRange<int> ? MenuItemKind.IntSlider : MenuItemKind.IntInput;
        if (type == typeof(float))
            return range is AcceptableValueRange<float> ? MenuItemKind.FloatSlider : MenuItemKind.FloatInput;
        // Enums such as RulesPreset or the MenuKey Key become drop-downs.
        return type.IsEnum ? MenuItemKind.EnumDropDown : MenuItemKind.Unhandled;
    }

    // Whether a setting is locked, and the reason shown with it.
    public (bool, string) Lock(ConfigEntryBase entry)
    {
        // The order of checks below matters: the first check that applies decides the lock and the
        // reason.
        bool local = IsLocal(entry);
        // This comes first, so a client sees HostValueReason even for settings the preset also
        // decides. Local settings skip this check and stay editable in any lobby.
        if (!local && ClientInLobby)
            return (true, HostValueReason);
        // MenuKey is local, so it reaches this check on clients too. The reason is returned even
        // when the key is unlocked.
        if (ReferenceEquals(entry, MenuKey))
            return (MenuInput.InputUtilsPressed is not null, InputUtilsReason);
        // A General setting that the current preset decides is locked, for the host too.
        if (DecidedByPreset(entry))
            return (true, PresetReason);
        // SaveScopedSkills is locked only while ProgressScope is Profile. Under Save it falls
        // through to the checks below.
        if (ReferenceEquals(entry, SaveScopedSkills))
            return (ProgressScope.Value == LethalRPG.ProgressScope.Profile, ScopeReason);
        // This asks whether any preset at all, not only the current one, decides the key. An
        // unlocked setting that a preset could take over then shows PresetReason as a hint.
        bool host = entry is not null && entry.Definition.Section == GeneralSection &&
                    Enum.GetValues(typeof(RulesPreset)).Cast<RulesPreset>().Any(preset => RulesPresets.Decides(preset, entry.Definition.Key));
        // All settings that reach this line are unlocked. Example: under Custom, a General key
        // that some preset decides gets (false, PresetReason). A host rule no preset decides gets
        // (false, HostValueReason), and an interface setting gets NeverLockedReason.
        return (false, host ? PresetReason : local ? NeverLockedReason : HostValueReason);
    }

    // Host-decided settings that differ from what the current RulesPreset sets.
    public List<string> PresetOverrides()
    {
        // The other entries are looked up in the same ConfigFile that RulesPreset was bound to.
        var file = RulesPreset.ConfigFile;
        // OverlapPolicy is appended because a preset can decide it too. Keys the current preset
        // does not decide are skipped. A key is listed only when the entry's own stored value
        // differs from what the preset would set. Equals compares the boxed values, so equal enum,
        // int and bool values match.
        return RulesPresets.DecidedKeys.Append(nameof(OverlapPolicy)).Where(key =>
                RulesPresets.Decides(RulesPreset.Value, key) &&
                !Equals(file[new ConfigDefinition(GeneralSection, key)].BoxedValue,
                    RulesPresets.DecidedValue(RulesPreset.Value, key)))
            .ToList();
    }

    // Binds an upgrade's tuning values and returns a reader for each of them by key.
    private static Dictionary<string, Func<float>> BindParams(ConfigFile config, string section, UpgradeDef def)
    {
        // When a definition has no Params, the dictionary stays empty, and ToSettings then copies
        // an empty Params map.
        var result = new Dictionary<string, Func<float>>();
        foreach (var param in def.Params)
        {
            // An int parameter is bound as an int entry: its Default, Min and Max are cast with
            // (int), which drops any fraction, and the reader returns the value as a float.
            if (param.IsInt)
            {
                var entry = config.Bind(section, param.Key, (int)param.Default,
                    new ConfigDescription(param.Description, new AcceptableValueRange<int>((int)param.Min, (int)param.Max)));
                // Each branch declares its own entry variable inside the loop, so each lambda
                // reads its own entry's current value rather than the last one bound.
                result[param.Key] = () => entry.Value;
            }
            else
            {
                // Float parameters keep Default, Min and Max unchanged.
                var entry = config.Bind(section, param.Key, param.Default,
                    new ConfigDescription(param.Description, new AcceptableValueRange<float>(param.Min, param.Max)));
                result[param.Key] = () => entry.Value;
            }
        }
        // The keys are the parameter keys, which are also the cfg keys inside the upgrade's
        // section.
        return result;
    }

    // Entries in the cfg that no longer match a bound setting are dropped; the file is saved only
    // when something was removed.
    private static void RemoveOrphanedEntries(ConfigFile config)
    {
        // Any failure here is caught, so cleanup problems never stop the settings from loading.
        try
        {
            // OrphanedEntries is not public, so it is read through reflection. If the property is
            // missing or has a different type, ?. or the as cast yields null and nothing is
            // removed.
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config)
                as Dictionary<ConfigDefinition, string>;
            // If nothing is orphaned, the file is left untouched and not rewritten.
            if (orphans is { Count: > 0 })
            {
                // The entries are cleared before Save, so the rewritten file no longer holds them.
                orphans.Clear();
                config.Save();
            }
        }
        catch (Exception e)
        {
            // Only the message is logged, and all bound settings keep working.
            Plugin.Log.LogWarning("Could not clean up old config entries: " + e.Message);
        }
    }

    // Snapshot of the current settings.
    public RpgSettings ToSettings()
    {
        // These are plain copies of the current values. Later changes to the entries do not affect
        // a snapshot already returned.
        var settings = new RpgSettings
        {
            Currency = Currency.Value,
            SurplusSharePercent = SurplusSharePercent.Value,
            TakeShareFromGroupCredits = TakeShareFromGroupCredits.Value,
            Split = Split.Value,
            SplitUpgradePrices = SplitUpgradePrices.Value,
            PriceShareCap = PriceShareCap.Value,
            UniqueCurrency = UniqueCurrency.Value,
            RequirePrerequisites = RequirePrerequisites.Value,
            RefundPercent = RefundPercent.Value,
            ResetOnGameOver = ResetOnGameOver.Value,
            ProgressScope = ProgressScope.Value,
            SaveScopedSkills = SaveScopedSkills.Value,
            DebugCommands = DebugCommands.Value,
            Difficulty = Difficulty.Value,
            Balancing = Balancing.Value,
            Ownership = Ownership.Value,
            OverlapPolicy = OverlapPolicy.Value,
            InventoryBlockedBy = RpgServer.InventoryBlocker(),
            XpRankMultiplier = XpRankMultiplier.Value,
            XpPer100Scrap = XpPer100Scrap.Value,
            XpPerKill = XpPerKill.Value,
            XpPerSurvivedDay = XpPerSurvivedDay.Value,
            XpPerQuota = XpPerQuota.Value,
            Upgrades = new UpgradeSettings[Upgrades.All.Length]
        };
        // This runs after the copy, so the preset's values replace the host's own in the snapshot.
        // It runs before the upgrade loop and the balancing step, which both see the preset's
        // result.
        RulesPresets.Apply(settings, RulesPreset.Value); // a preset overrides the host's rules
        // Upgrades are marked as taken over only on the server, and only when the effective
        // OverlapPolicy, after the preset, is PreferOtherMod.
        var lgu = settings.OverlapPolicy == LethalRPG.OverlapPolicy.PreferOtherMod && RpgState.IsServer;
        // Index i stands both for the upgrade in Upgrades.All and for the slots filled in the
        // constructor.
        for (int i = 0; i < settings.Upgrades.Length; i++)
        {
            // For skills, the arrays they never bound are not read. Fixed values are used instead.
            var unique = Upgrades.All[i].Unique;
            // Skills get MaxLevel 1 and a multiplier and effect of 1. Non-unique upgrades get
            // XpPrice and RequiredLevel 0. DisabledBy is set only for enabled non-unique upgrades.
            // Params calls each reader now, so the snapshot holds numbers, not live readers.
            settings.Upgrades[i] = new UpgradeSettings
            {
                Enabled = enabled[i].Value,
                DisabledBy = lgu && !unique && enabled[i].Value ? Compat.TakenOverBy(Upgrades.All[i].Type) : null,
                MaxLevel = unique ? 1 : maxLevel[i].Value,
                BaseCost = baseCost[i].Value,
                CostMultiplier = unique ? 1f : costMultiplier[i].Value,
                EffectPerLevel = unique ? 1f : effectPerLevel[i].Value,
                XpPrice = unique ? xpPrice[i].Value : 0,
                RequiredLevel = unique ? requiredLevel[i].Value : 0,
                RequiredLevel2 = requiredLevel2[i] is null ? 0 : requiredLevel2[i].Value,
                Params = paramValues[i].ToDictionary(p => p.Key, p => p.Value())
            };
        }
        // This comes last, after the preset and all per-upgrade values are in the snapshot, so the
        // balancing preset works on the final rule values.
        BalancingPresets.Apply(settings);
        // The caller gets a new object on every call.
        return settings;
    }
}

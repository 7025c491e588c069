using System.Collections.Generic;
using System.Linq;

namespace LethalRPG;

/// <summary>
/// The six curated rule bundles. Each preset assigns the same six host rule slots
/// (currency, surplus share, group-credit funding, split, split prices, ownership);
/// <see cref="RulesPreset.Team"/> selects team ownership, and <see cref="RulesPreset.LguCompanion"/>
/// additionally decides the overlap policy. Only the slots a preset decides are touched when it
/// is applied. Single source of truth -- no other code restates slot values. Pure: depends only
/// on <see cref="RpgSettings"/>.
/// </summary>
public static class RulesPresets
{
    /// <summary>The config key for <see cref="OverlapPolicy"/>, which is decided only
    /// by presets that carry an overlap policy (<see cref="RulesPreset.LguCompanion"/>).
    /// <see cref="RpgSettings.OverlapPolicy"/> is not among <see cref="DecidedKeys"/>; this is its canonical key string.</summary>
    public const string OverlapKey = "OverlapPolicy";

    /// <summary>One preset's slot assignments. An empty <see cref="OverlapPolicy"/> means the
    /// preset does not decide overlap policy -- Apply and Decides both treat that as untouched.</summary>
    public sealed class Rules
    {
        /// <summary>
        /// Each field here needs a matching write in Apply, a comparison in Matching, and a key in
        /// DecidedKeys with a case in DecidedValue, or that slot silently stops being applied or
        /// matched.
        /// </summary>
        public CurrencyMode Currency;
        public int SurplusSharePercent;
        public bool TakeShareFromGroupCredits;
        public ShareSplit Split;
        public bool SplitUpgradePrices;
        public UpgradeOwnership Ownership;
        /// <summary>
        /// Null means undecided. Apply and Matching test for null, not for a default enum value, so
        /// a real policy must never be stored here as null.
        /// </summary>
        public OverlapPolicy? OverlapPolicy;
    }

    /// <summary>
    /// Surplus share is fixed at 50 percent and group-credit funding at true for every preset, so
    /// only currency, split, split prices, ownership and overlap tell presets apart.
    /// </summary>
    private static Rules Make(CurrencyMode currency, ShareSplit split, bool splitPrices,
        UpgradeOwnership ownership, OverlapPolicy? overlap = null) => new()
    {
        Currency = currency,
        SurplusSharePercent = 50,
        TakeShareFromGroupCredits = true,
        Split = split,
        SplitUpgradePrices = splitPrices,
        Ownership = ownership,
        OverlapPolicy = overlap,
    };

    /// <summary>The six presets' assignments. Only LguCompanion decides an overlap policy.</summary>
    public static readonly IReadOnlyDictionary<RulesPreset, Rules> Table =
        new Dictionary<RulesPreset, Rules>
        {
            [RulesPreset.Classic] = Make(CurrencyMode.SurplusShare, ShareSplit.ByContribution, false, UpgradeOwnership.Individual),
            [RulesPreset.Solo] = Make(CurrencyMode.GroupCredits, ShareSplit.ByContribution, false, UpgradeOwnership.Individual),
            [RulesPreset.CrewOwnUpgrades] = Make(CurrencyMode.SurplusShare, ShareSplit.FullShareEach, false, UpgradeOwnership.Individual),
            [RulesPreset.CrewCredits] = Make(CurrencyMode.GroupCredits, ShareSplit.ByContribution, true, UpgradeOwnership.Individual),
            [RulesPreset.Team] = Make(CurrencyMode.SurplusShare, ShareSplit.ByContribution, false, UpgradeOwnership.Team),
            [RulesPreset.LguCompanion] = Make(CurrencyMode.SurplusShare, ShareSplit.ByContribution, false, UpgradeOwnership.Individual,
                overlap: LethalRPG.OverlapPolicy.PreferOtherMod),
        };

    /// <summary>The six config keys every preset decides, in one place.</summary>
    public static readonly string[] DecidedKeys =
    {
        "Currency", "SurplusSharePercent", "TakeShareFromGroupCredits",
        "ShareSplit", "SplitUpgradePrices", "UpgradeOwnership",
    };

    /// <summary>Apply a preset's assignments onto <paramref name="settings"/>. Only the slots it
    /// decides are touched; everything else is untouched. An unknown preset is a no-op.</summary>
    public static void Apply(RpgSettings settings, RulesPreset preset)
    {
        if (!Table.TryGetValue(preset, out Rules r)) return;
        settings.Currency = r.Currency;
        settings.SurplusSharePercent = r.SurplusSharePercent;
        settings.TakeShareFromGroupCredits = r.TakeShareFromGroupCredits;
        settings.Split = r.Split;
        settings.SplitUpgradePrices = r.SplitUpgradePrices;
        settings.Ownership = r.Ownership;
        // Only a preset that carries a policy writes it; applying any other preset keeps whatever
        // overlap policy was set before, so switching from LguCompanion to Classic leaves
        // PreferOtherMod in place.
        if (r.OverlapPolicy is OverlapPolicy op) settings.OverlapPolicy = op;
    }

    /// <summary>True when <paramref name="key"/> is one of the decided config keys and this
    /// preset sets it. OverlapPolicy counts as decided only by the presets that carry one in
    /// <see cref="Rules.OverlapPolicy"/>.</summary>
    public static bool Decides(RulesPreset preset, string key)
    {
        // A preset missing from Table, such as Custom, decides nothing, so DecidedValue returns
        // null for it too.
        if (!Table.TryGetValue(preset, out Rules r)) return false;
        // Ordinal comparison makes keys case-sensitive; "currency" is not decided. OverlapKey is
        // compared separately because it is absent from DecidedKeys.
        return DecidedKeys.Contains(key, System.StringComparer.Ordinal)
               || (key == OverlapKey && r.OverlapPolicy != null);
    }

    /// <summary>The assigned value for (<paramref name="preset"/>, <paramref name="key"/>), or
    /// null when the preset does not decide that config key. Boxed as the ConfigEntry value would be.</summary>
    public static object DecidedValue(RulesPreset preset, string key)
    {
        // Decides has already rejected keys that are unknown or undecided, so the indexer cannot
        // throw here and the default arm only covers a key listed in DecidedKeys with no case
        // below.
        if (!Decides(preset, key)) return null;
        Rules r = Table[preset];
        return key switch
        {
            "Currency" => r.Currency,
            "SurplusSharePercent" => r.SurplusSharePercent,
            "TakeShareFromGroupCredits" => r.TakeShareFromGroupCredits,
            "ShareSplit" => r.Split,
            "SplitUpgradePrices" => r.SplitUpgradePrices,
            "UpgradeOwnership" => r.Ownership,
            OverlapKey => r.OverlapPolicy,
            _ => null,
        };
    }

    /// <summary>Match precedence for <see cref="Matching"/> when more than one preset agrees with
    /// the settings: an install matching both Classic and LguCompanion reads as LguCompanion, the
    /// preset that decides more slots. Table order is irrelevant to the outcome, so this fixed
    /// order is the contract.</summary>
    private static readonly RulesPreset[] MatchOrder =
    {
        RulesPreset.LguCompanion, RulesPreset.Classic, RulesPreset.Solo,
        RulesPreset.CrewOwnUpgrades, RulesPreset.CrewCredits, RulesPreset.Team,
    };

    /// <summary>The preset whose every DECIDED slot (<see cref="Decides"/>) currently agrees
    /// with <paramref name="settings"/>, else <see cref="RulesPreset.Custom"/>. Strict full
    /// match over whatever the presets decide; undecided slots are ignored -- changing one never
    /// demotes the running preset. Ties resolve per <see cref="MatchOrder"/>.</summary>
    public static RulesPreset Matching(RpgSettings settings)
    {
        foreach (RulesPreset preset in MatchOrder)
        {
            // MatchOrder must list only presets present in Table; an entry missing from Table
            // would throw KeyNotFoundException here, not fall through to Custom.
            Rules r = Table[preset];
            // SurplusSharePercent and TakeShareFromGroupCredits are 50 and true in every preset,
            // so a settings object with any other value for either never matches and always reads
            // as Custom.
            bool same =
                settings.Currency == r.Currency &&
                settings.SurplusSharePercent == r.SurplusSharePercent &&
                settings.TakeShareFromGroupCredits == r.TakeShareFromGroupCredits &&
                settings.Split == r.Split &&
                settings.SplitUpgradePrices == r.SplitUpgradePrices &&
                settings.Ownership == r.Ownership &&
                (r.OverlapPolicy == null || settings.OverlapPolicy == r.OverlapPolicy);
            // The first preset in MatchOrder that matches wins, so LguCompanion must stay ahead of
            // Classic: their shared slots are identical, and Classic checked first would hide
            // LguCompanion.
            if (same) return preset;
        }
        // Reached when no preset matches, including when settings hold a surplus share other than
        // 50.
        return RulesPreset.Custom;
    }
}

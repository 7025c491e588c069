/*
 * Declares the enumerations shared across the mod. None sets explicit values, so each member's
 * underlying int is its position counting from zero, and a default-initialised field holds the
 * first member. The public ones are visible outside the assembly; the unmarked ones stay internal.
 */
namespace LethalRPG
{
    public enum Balancing
    {
        Standard,
        Generous,
        Strict,
    }

    enum CompassMark
    {
        None,
        Elevator,
        Roughly,
        Door,
    }

    public enum CurrencyMode
    {
        SurplusShare,
        GroupCredits,
    }

    /// <summary>
    /// The members are not in order of severity: Normal is 0, Easy is 1 and Hard is 2, so comparing
    /// the values as numbers does not rank them.
    /// </summary>
    public enum Difficulty
    {
        Normal,
        Easy,
        Hard,
    }

    enum FeatureGroup
    {
        Normal,
        Debug,
    }

    public enum GainKind
    {
        Xp,
        Budget,
        Note,
        TeamBudget,
    }

    public enum OverlapPolicy
    {
        Stack,
        PreferOtherMod,
    }

    public enum ProgressScope
    {
        Profile,
        Save,
    }

    public enum ResetKind
    {
        Run,
        RunAndSaveProgress,
        Everything,
    }

    /// <summary>
    /// Custom comes first, so an unset RulesPreset reads as Custom.
    /// </summary>
    public enum RulesPreset
    {
        Custom,
        Classic,
        Solo,
        CrewOwnUpgrades,
        CrewCredits,
        Team,
        LguCompanion,
    }

    public enum SaveScopedSkills
    {
        Both,
        Unique,
        Ultimate,
    }

    enum SelfTestKind
    {
        Info,
        Mismatch,
        Resync,
        Transient,
        Warning,
    }

    enum SelfTestOrigin
    {
        Terminal,
        Menu,
        Auto,
    }

    /// <summary>
    /// An unset status reads as Waiting, because Waiting is the first member.
    /// </summary>
    enum SelfTestStatus
    {
        Waiting,
        Answered,
        NoAnswer,
        Off,
        Left,
    }

    enum SelfTestVerdict
    {
        Ok,
        Mismatch,
        Warning,
        Resynced,
    }

    public enum ShareSplit
    {
        Even,
        ByContribution,
        FullShareEach,
    }

    public enum SkillBoxPosition
    {
        TopRight,
        BelowWeight,
    }

    /// <summary>
    /// Neutral is the default tone because it is the first member.
    /// </summary>
    enum SkillTone
    {
        Neutral,
        Dim,
        Good,
        Caution,
        Warning,
        Danger,
        Calm,
    }

    public enum SkillView
    {
        List,
        Tree,
    }

    enum TreeEdgeKind
    {
        Trunk,
        Stub,
    }

    /// <summary>
    /// Owned is 0, so an unset node state reads as Owned rather than Locked.
    /// </summary>
    enum TreeNodeState
    {
        Owned,
        ProfileOnly,
        Off,
        Locked,
        Learnable,
        Short,
    }

    public enum UniqueSkillCurrency
    {
        Xp,
        Money,
    }

    public enum UpgradeCategory
    {
        Body,
        Tools,
        Unique,
        Ultimate,
    }

    public enum UpgradeOwnership
    {
        Individual,
        Team,
    }

    /// <summary>
    /// Inserting or reordering members shifts the int value of every member after the change, which
    /// matters to any code that keeps these values as numbers. The patches in this document key
    /// their skill checks and patch attributes by these names.
    /// </summary>
    public enum UpgradeType
    {
        Stamina,
        Strength,
        Vitality,
        Inventory,
        Agility,
        Jump,
        Recovery,
        Packmule,
        Climber,
        Sneak,
        Electrician,
        Lungs,
        Nerves,
        Handyman,
        Medic,
        Analyst,
        SecondWind,
        FastHands,
        NightOwl,
        Lockpicker,
        Brawler,
        Surefooted,
        CrouchWalk,
        Marksman,
        XRayScan,
        Adrenaline,
        Compass,
        IronGrip,
        HunterSense,
        LightningRod,
        BlastShield,
        RallyingPresence,
        Appraiser,
        SalvageInsurance,
        BioMonitor,
        LongReach,
        BargainHunter,
        Wristwatch,
        Prospector,
        DangerSense,
        ConcussiveBlows,
        FieldHacker,
        CoilBreaker,
        Quartermaster,
        TrainedEyes,
        GunkProof,
        PestControl,
        GentleCollector,
        SoftLanding,
        GhostStep,
        Overcharge,
        Mechanic,
    }

    public enum XpSource
    {
        Rank,
        Scrap,
        Kill,
        Survival,
        Quota,
        Debug,
    }
}

/*
 * Turns a SkillSnapshot into label and value rows for the skill box, written into a list the
 * caller owns. Build clears that list and fills it in a fixed order: danger, bio-scan, exit,
 * scrap, ship and quota, second wind, adrenaline, lightning rod, then rally. It adds nothing while
 * the terminal is open and only the ship rows while in orbit. Value strings go through one shared
 * RowTexts cache, which rebuilds a row's text only when that row's inputs change. The public text
 * methods are also usable on their own, and their font overloads leave out characters the font
 * cannot draw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LethalRPG;

/// <summary>
/// The skill box's rows for the current snapshot, built in a fixed order.
///
/// Kept apart from the font asset, so everything here is plain data and
/// string work.
/// </summary>
internal static class SkillBoxRows
{
    public const string Header = "SKILLS";
    public const string DangerLabel = "DANGER";
    public const string BioScanLabel = "BIO-SCAN";
    public const string BioScanPlainLabel = "BIO SCAN";
    public const string ExitLabel = "EXIT";
    public const string ScrapLabel = "SCRAP";
    public const string ShipLabel = "SHIP";
    public const string QuotaLabel = "QUOTA";
    public const string SecondWindLabel = "2ND WIND";
    public const string AdrenalineLabel = "ADRENALINE";
    public const string LightningRodLabel = "LIGHTNING ROD";
    public const string RallyLabel = "RALLY";

    public const string NothingHunts = "WATCHING";
    public const string WeedKillerHint = "USE WEED KILLER";
    public const string RalliedText = "RALLIED";
    public const string HealingText = "HEALING";
    public const string NoShipScrap = "NO SCRAP";
    public const string QuotaMetText = "MET";

    /// <summary>
    /// The infection tone limits: below 40 is Caution, 40 to 79 is Warning and 80 or more is
    /// Danger. At 100 the bio-scan row switches to its bursting form, and 100 is also the upper
    /// bound used by Clamp.
    /// </summary>
    public const int WarningPercent = 40;
    public const int DangerPercent = 80;
    public const int BurstingPercent = 100;

    /// <summary>
    /// A longer name is cut. When the font has a dot, 21 characters are kept and "..." is added, so
    /// the result never exceeds 24 characters.
    /// </summary>
    public const int MaxNameLength = 24;

    /// <summary>
    /// The number of bar cells. Each cell stands for about ten percent.
    /// </summary>
    private const int BarLength = 10;

    /// <summary>
    /// Remembers the last inputs and built string for each row, so an unchanged frame returns the
    /// same string instead of a new one. A null text field forces the first build. The -1 starting
    /// values only keep the stored inputs apart from real ones.
    /// </summary>
    private sealed class RowTexts
    {
        private string hunter;
        private SkillBoxFont hunterFont;
        private string huntedText = "";
        private bool bursting;
        private int percent = -1;
        private SkillBoxFont infectionFont;
        private string infectionText;
        private int exitDirection;
        private int exitMeters = -1;
        private bool exitFire;
        private int exitFloor;
        private CompassMark exitMark;
        private string exitDoor;
        private string exitText;
        private int inside = -1;
        private int insideValue;
        private int outside;
        private int outsideValue;
        private string scrapText;
        private int shipItems = -1;
        private int shipValue;
        private string shipText;
        private int quotaLeft;
        private int quotaShipValue;
        private string quotaText;
        private int left = -1;
        private int charges;
        private string chargesText;
        private bool rallied;
        private int inRange = -1;
        private string rallyText;

        public string Hunted(string huntedBy, SkillBoxFont font)
        {
            // The font is compared by reference. SkillBoxFont.Of makes a new instance on every
            // call, so passing a fresh instance for the same asset forces a rebuild.
            if (!string.Equals(huntedBy, hunter, StringComparison.Ordinal) || !ReferenceEquals(font, hunterFont))
            {
                hunter = huntedBy;
                hunterFont = font;
                huntedText = SkillBoxRows.HuntedText(huntedBy, font);
            }

            return huntedText;
        }
        public string Infection(bool burst, int value, SkillBoxFont font)
        {
            if (infectionText == null || burst != bursting || value != percent || !ReferenceEquals(font, infectionFont))
            {
                bursting = burst;
                percent = value;
                infectionFont = font;
                infectionText = SkillBoxRows.InfectionText(burst, value, font);
            }

            return infectionText;
        }
        public string Exit(int direction, int meters, bool fire, int floor, CompassMark mark, string door)
        {
            // The door is compared ordinally, so two nulls count as equal and keep the cached
            // text.
            if (exitText == null || direction != exitDirection || meters != exitMeters ||
                fire != exitFire || floor != exitFloor || mark != exitMark ||
                !string.Equals(door, exitDoor, StringComparison.Ordinal))
            {
                exitDirection = direction;
                exitMeters = meters;
                exitFire = fire;
                exitFloor = floor;
                exitMark = mark;
                exitDoor = door;
                exitText = SkillBoxRows.ExitText(direction, meters, fire, floor, mark, door);
            }

            return exitText;
        }
        public string Scrap(int inCount, int inValue, int outCount, int outValue)
        {
            if (scrapText == null || inCount != inside || inValue != insideValue ||
                outCount != outside || outValue != outsideValue)
            {
                inside = inCount;
                insideValue = inValue;
                outside = outCount;
                outsideValue = outValue;
                scrapText = SkillBoxRows.ScrapText(inCount, inValue, outCount, outValue);
            }

            return scrapText;
        }
        public string Ship(int items, int value)
        {
            if (shipText == null || items != shipItems || value != shipValue)
            {
                shipItems = items;
                shipValue = value;
                shipText = SkillBoxRows.ShipText(items, value);
            }

            return shipText;
        }
        public string Quota(int left, int value)
        {
            if (quotaText == null || left != quotaLeft || value != quotaShipValue)
            {
                quotaLeft = left;
                quotaShipValue = value;
                quotaText = SkillBoxRows.QuotaText(left, value);
            }

            return quotaText;
        }
        public string Charges(int leftNow, int perDay)
        {
            if (chargesText == null || leftNow != left || perDay != charges)
            {
                left = leftNow;
                charges = perDay;
                chargesText = SkillBoxRows.ChargesText(leftNow, perDay);
            }

            return chargesText;
        }
        public string Rally(bool ralliedNow, bool owner, int count)
        {
            // Another player's rally text is one of two constant strings, so there is nothing
            // worth caching.
            if (!owner)
            {
                return SkillBoxRows.RallyText(ralliedNow, false, count);
            }

            // The owner's line is rebuilt only when its state or count changes.
            if (rallyText == null || ralliedNow != rallied || count != inRange)
            {
                rallied = ralliedNow;
                inRange = count;
                rallyText = SkillBoxRows.RallyText(ralliedNow, true, count);
            }

            return rallyText;
        }
    }

    /// <summary>
    /// Holds only one set of last inputs per row and is shared by every Build call. Callers that
    /// alternate between different snapshots rebuild the text on each call.
    /// </summary>
    private static readonly RowTexts texts = new RowTexts();

    public static void Build(in SkillSnapshot s, List<SkillRow> rows)
    {
        Build(in s, rows, SkillBoxFont.Full);
    }
    public static void Build(in SkillSnapshot s, List<SkillRow> rows, SkillBoxFont font)
    {
        // Cleared first so the terminal case returns an empty list, and so rows from an earlier
        // call never remain.
        rows.Clear();
        if (s.InTerminal)
        {
            return;
        }

        if (s.InOrbit)
        {
            // In orbit only the ship rows are shown.
            AddShip(in s, rows);
            return;
        }

        // A null font is treated as one that has every character.
        font = font ?? SkillBoxFont.Full;

        if (s.DangerSense)
        {
            string hunted = texts.Hunted(s.HuntedBy, font);
            // The text is empty when there is no hunter or when the name cleans down to nothing.
            // Either way the row shows the dim WATCHING text instead.
            rows.Add(hunted.Length == 0
                ? new SkillRow(DangerLabel, NothingHunts, SkillTone.Dim)
                : new SkillRow(DangerLabel, hunted, SkillTone.Danger, true));
        }

        if (s.BioScan)
        {
            AddBioScan(in s, rows, font);
        }

        if (s.Exit)
        {
            rows.Add(new SkillRow(ExitLabel, texts.Exit(s.ExitDirection, s.ExitMeters, s.ExitFire, s.ExitFloor, s.ExitMark, s.ExitDoor), SkillTone.Neutral));
        }

        if (s.Scrap)
        {
            rows.Add(new SkillRow(ScrapLabel, texts.Scrap(s.ScrapInside, s.ScrapInsideValue, s.ScrapOutside, s.ScrapOutsideValue), SkillTone.Neutral));
        }

        // Placed after scrap and before second wind. AddShip is also the only row source used in
        // orbit.
        AddShip(in s, rows);

        if (s.SecondWind)
        {
            // Calm while at least one charge remains, Neutral at zero.
            SkillTone tone = s.SecondWindLeft > 0 ? SkillTone.Calm : SkillTone.Neutral;
            rows.Add(new SkillRow(SecondWindLabel, texts.Charges(s.SecondWindLeft, s.SecondWindCharges), tone));
        }

        if (s.Adrenaline)
        {
            rows.Add(new SkillRow(AdrenalineLabel, "ACTIVE", SkillTone.Caution));
        }

        if (s.LightningRod)
        {
            rows.Add(new SkillRow(LightningRodLabel, "ACTIVE", SkillTone.Calm));
        }

        if (s.Rallied || s.RallyOwner)
        {
            // To reach this line without being the owner, Rallied must be true, so such a row is
            // always Calm. An owner with nobody in range and no rally of their own gets Neutral.
            SkillTone tone = s.Rallied || (s.RallyOwner && s.RallyInRange > 0) ? SkillTone.Calm : SkillTone.Neutral;
            rows.Add(new SkillRow(RallyLabel, texts.Rally(s.Rallied, s.RallyOwner, s.RallyInRange), tone));
        }
    }

    /// <summary>
    /// The tone for an infection level. For example, 39 gives Caution, 40 gives Warning and 80
    /// gives Danger, while an uninfected player is Good whatever the percent.
    /// </summary>
    public static SkillTone InfectionTone(bool infected, int percent)
    {
        if (!infected)
        {
            return SkillTone.Good;
        }

        if (percent >= DangerPercent)
        {
            return SkillTone.Danger;
        }

        if (percent >= WarningPercent)
        {
            return SkillTone.Warning;
        }

        return SkillTone.Caution;
    }

    private static void AddBioScan(in SkillSnapshot s, List<SkillRow> rows, SkillBoxFont font)
    {
        // The plain label where the font has no dash.
        string label = font.Dash ? BioScanLabel : BioScanPlainLabel;

        if (!s.Infected)
        {
            rows.Add(new SkillRow(label, "CLEAN", SkillTone.Good));
            return;
        }

        // Clamped to 0 to 100. At 100 the row shows the burst percent instead, followed by a
        // weed-killer hint row with an empty label. The healing row is only added when not
        // bursting.
        int percent = Clamp(s.InfectionPercent);
        if (percent >= BurstingPercent)
        {
            rows.Add(new SkillRow(label, texts.Infection(true, Clamp(s.BurstPercent), font), SkillTone.Danger, true));
            rows.Add(new SkillRow("", WeedKillerHint, SkillTone.Danger, true));
            return;
        }

        rows.Add(new SkillRow(label, texts.Infection(false, percent, font), InfectionTone(true, percent)));
        if (s.Healing)
        {
            rows.Add(new SkillRow("", HealingText, SkillTone.Good));
        }
    }

    /// <summary>
    /// The infection percentage as text, with a bar where the font can draw one.
    /// </summary>
    public static string InfectionText(bool bursting, int percent)
    {
        return InfectionText(bursting, percent, SkillBoxFont.Full);
    }
    public static string InfectionText(bool bursting, int percent, SkillBoxFont font)
    {
        // For example, 37 with a full font gives "INFECTED 37% [####------]". A font without %
        // gives "INFECTED 37/100", and a font missing a bar character drops the bar.
        percent = Clamp(percent);
        font = font ?? SkillBoxFont.Full;
        string text = (bursting ? "BURSTING " : "INFECTED ") + Number(percent) + (font.Percent ? "%" : "/100");
        return font.Bar ? text + " " + Bar(percent) : text;
    }

    public static string Bar(int percent)
    {
        // Rounds to the nearest cell. For example, 44 gives (44+5)/10 = 4 cells, 45 gives 5, and
        // 100 gives all 10.
        int filled = Math.Min(BarLength, Math.Max(0, (Clamp(percent) + BarLength / 2) / BarLength));
        return "[" + new string('#', filled) + new string('-', BarLength - filled) + "]";
    }

    /// <summary>
    /// The exit's name, distance and turn, followed by a door, elevator or
    /// floor note where there is one.
    /// </summary>
    public static string ExitText(int direction, int meters, bool fire, int floor, CompassMark mark, string door = null)
    {
        // Any direction other than 0, 3, -2, -1 and 1, including 2, reads as BACK RIGHT.
        string turn = direction switch
        {
            0 => "AHEAD",
            3 => "BEHIND",
            -2 => "BACK LEFT",
            -1 => "LEFT",
            1 => "RIGHT",
            _ => "BACK RIGHT",
        };
        // For example, 12 meters, direction -1 and mark Roughly give the exit name followed by
        // "12m ROUGHLY LEFT".
        string text = CompassRoute.ExitName(fire) + " " + Number(meters) + "m " + (mark == CompassMark.Roughly ? "ROUGHLY " : "") + turn;
        // A floor note of UP or DOWN is only added when the mark is neither a door nor an
        // elevator. A floor of 0 adds nothing.
        return mark switch
        {
            // A door with no name of its own reads as a closed door.
            CompassMark.Door => text + ", " + (string.IsNullOrEmpty(door) ? "CLOSED DOOR" : door),
            CompassMark.Elevator => text + ", ELEVATOR",
            _ => floor > 0 ? text + ", UP" : floor < 0 ? text + ", DOWN" : text,
        };
    }

    public static string ScrapText(int inside, int insideValue, int outside, int outsideValue)
    {
        // NONE LEFT depends only on the counts, so nonzero values with zero items still read NONE
        // LEFT. For example, 3, 120, 1, 40 gives "IN 3 $120  OUT 1 $40", with two spaces before
        // OUT.
        return inside + outside == 0
            ? "NONE LEFT"
            : "IN " + Number(inside) + " $" + Number(insideValue) + "  OUT " + Number(outside) + " $" + Number(outsideValue);
    }

    private static void AddShip(in SkillSnapshot s, List<SkillRow> rows)
    {
        if (!s.Ship)
        {
            return;
        }

        // The quota row is only shown beneath the ship row, and it is measured against the ship's
        // value.
        rows.Add(new SkillRow(ShipLabel, texts.Ship(s.ShipItems, s.ShipValue), s.ShipItems > 0 ? SkillTone.Good : SkillTone.Neutral));

        if (s.Quota)
        {
            rows.Add(new SkillRow(QuotaLabel, texts.Quota(s.QuotaLeft, s.ShipValue), QuotaTone(s.QuotaLeft, s.ShipValue)));
        }
    }

    public static SkillTone QuotaTone(int left, int shipValue)
    {
        // Warning only while some quota remains and the ship's value is below it. A quota left of
        // zero or less is always Good.
        return left > 0 && shipValue < left ? SkillTone.Warning : SkillTone.Good;
    }

    public static string ShipText(int items, int value)
    {
        // For example, 1 item worth 50 gives "$50, 1 ITEM". Zero or negative items give NO SCRAP.
        return items > 0 ? "$" + Number(value) + ", " + Number(items) + (items == 1 ? " ITEM" : " ITEMS") : NoShipScrap;
    }

    public static string QuotaText(int left, int shipValue)
    {
        // For example, 300 left with 120 on the ship gives "$300 LEFT, $180 SHORT", and 300 on the
        // ship gives "$300 LEFT, COVERED". Zero or less left gives MET.
        return left > 0
            ? "$" + Number(left) + " LEFT, " + (shipValue >= left ? "COVERED" : "$" + Number(left - shipValue) + " SHORT")
            : QuotaMetText;
    }

    public static string ChargesText(int left, int charges)
    {
        // For example, 1 charge left of 2 per day gives "1/2".
        return left.ToString(CultureInfo.InvariantCulture) + "/" + charges.ToString(CultureInfo.InvariantCulture);
    }

    public static string RallyText(bool rallied, bool owner, int inRange)
    {
        if (!owner)
        {
            // Another player's rally shows only the effect.
            return rallied ? RalliedText : "";
        }

        // A negative count shows as 0. For example, the owner while rallied with 2 in range gets
        // "RALLIED, 2 IN RANGE".
        string rangeText = Math.Max(0, inRange).ToString(CultureInfo.InvariantCulture) + " IN RANGE";
        return rallied ? RalliedText + ", " + rangeText : rangeText;
    }

    public static string HuntedText(string huntedBy)
    {
        return HuntedText(huntedBy, SkillBoxFont.Full);
    }
    public static string HuntedText(string huntedBy, SkillBoxFont font)
    {
        string name = EnemyName(huntedBy, font);
        // Empty when the cleaned name is empty, which Build shows as WATCHING.
        return name.Length == 0 ? "" : "HUNTED BY " + name;
    }

    /// <summary>
    /// The name as it would be drawn: upper case, only what the font holds,
    /// and cut to MaxNameLength.
    /// </summary>
    public static string EnemyName(string name)
    {
        return EnemyName(name, SkillBoxFont.Full);
    }
    public static string EnemyName(string name, SkillBoxFont font)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }

        font = font ?? SkillBoxFont.Full;
        // The name is trimmed and upper-cased. Control characters and characters the font lacks
        // become spaces, while spaces are kept even if the font lacks them. For example, a font
        // without '-' turns "Bunker-spider" into "BUNKER SPIDER".
        char[] chars = name.Trim().ToUpperInvariant().ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (char.IsControl(chars[i]) || (chars[i] != ' ' && !font.Has(chars[i])))
            {
                chars[i] = ' ';
            }
        }

        // This trim only removes spaces at the ends. Runs of spaces left inside the name by
        // replaced characters stay.
        string clean = new string(chars).Trim();
        if (clean.Length <= MaxNameLength)
        {
            return clean;
        }

        if (!font.Dot)
        {
            // Without a dot the name is simply cut to 24 characters, and trailing spaces left by
            // the cut are removed.
            return clean.Substring(0, MaxNameLength).TrimEnd();
        }

        // The dots show that the name was cut.
        return clean.Substring(0, MaxNameLength - 3).TrimEnd() + "...";
    }

    private static int Clamp(int percent)
    {
        // Keeps every percent in the range 0 to 100, so a negative value reads 0 and a value over
        // 100 reads 100.
        return Math.Min(BurstingPercent, Math.Max(0, percent));
    }

    private static string Number(int value)
    {
        // Invariant culture keeps numbers and the minus sign the same whatever the player's
        // locale.
        return value.ToString(CultureInfo.InvariantCulture);
    }
}

namespace LethalRPG
{
    /// <summary>
    /// What the HUD ticks read this frame, gathered for the skill box. Plain fields, so the ticks
    /// can fill them by ref and out, and a copy compares by value.
    /// </summary>
    internal struct SkillSnapshot
    {
        public bool InTerminal, InOrbit;

        public bool DangerSense;
        public string HuntedBy;

        public bool BioScan, Infected, Healing;
        public int InfectionPercent, BurstPercent;

        public bool Exit, ExitFire;
        public int ExitDirection, ExitMeters, ExitFloor;
        public CompassMark ExitMark;
        public string ExitDoor;

        public bool Scrap;
        public int ScrapInside, ScrapInsideValue, ScrapOutside, ScrapOutsideValue;

        public bool Ship, Quota;
        public int ShipItems, ShipValue, QuotaLeft;

        public bool SecondWind, Adrenaline, LightningRod, Rallied, RallyOwner;
        public int SecondWindLeft, SecondWindCharges, RallyInRange;

        /// <summary>
        /// Copies the status fields only: the status tick runs after Danger, Infection and
        /// Compass have filled theirs.
        /// </summary>
        public void TakeStatus(in SkillSnapshot status)
        {
            SecondWind = status.SecondWind;
            Adrenaline = status.Adrenaline;
            LightningRod = status.LightningRod;
            Rallied = status.Rallied;
            RallyOwner = status.RallyOwner;
            SecondWindLeft = status.SecondWindLeft;
            SecondWindCharges = status.SecondWindCharges;
            RallyInRange = status.RallyInRange;
        }
    }

    /// <summary>One row of the skill box: a label, its value, the value's tone, and whether it blinks.</summary>
    internal sealed class SkillRow
    {
        public readonly string Label;
        public readonly string Value;
        public readonly SkillTone Tone;
        public readonly bool Blink;

        public SkillRow(string label, string value, SkillTone tone, bool blink = false)
        {
            Label = label;
            Value = value;
            Tone = tone;
            Blink = blink;
        }
    }
}

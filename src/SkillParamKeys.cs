/*
 * Names the keys used to look up skill parameters; they are passed with an UpgradeType to
 * RpgState.Param, as KillPlayerPatch does with Damage. Only the string values matter at lookup, so
 * renaming a constant is harmless, but editing its string changes which parameter is read.
 */
namespace LethalRPG
{
    public static class SkillParamKeys
    {
        public const string MaxReduction = "MaxReduction";
        /// <summary>
        /// The constant's name and its string differ here and in several keys below, such as
        /// SwitchSpeed and StaminaCost. Search by the string when tracing a parameter.
        /// </summary>
        public const string RegenDelay = "RegenDelaySeconds";
        public const string MaxTwoHandedItems = "MaxTwoHandedItems";
        public const string ChargesPerDay = "ChargesPerDay";
        public const string HealthLeft = "HealthLeft";
        public const string SwitchSpeed = "SwitchSpeedMultiplier";
        public const string GrabTime = "GrabTimeFactor";
        public const string Brightness = "BrightnessMultiplier";
        public const string RangeMultiplier = "RangeMultiplier";
        public const string Seconds = "Seconds";
        public const string SpeedBonus = "SpeedBonus";
        public const string StaminaCost = "StaminaCostFactor";
        /// <summary>
        /// KillPlayerPatch rounds this BlastShield value to a whole number of damage points.
        /// </summary>
        public const string Damage = "Damage";
        public const string Range = "Range";
        public const string StaminaBonus = "StaminaBonus";
        public const string FearReduction = "FearReduction";
        public const string ValueBonus = "ValueBonus";
        public const string KeepShare = "KeepShare";
        public const string StunTime = "StunTime";
        public const string CooldownSeconds = "CooldownSeconds";
        public const string Duration = "Duration";
        public const string VisibilityMultiplier = "VisibilityMultiplier";
        public const string VisorClearSpeed = "VisorClearSpeed";
        public const string SlipReduction = "SlipReduction";
        public const string KillSpeed = "KillSpeed";
        public const string TankSaving = "TankSaving";
        public const string HealSpeed = "HealSpeed";
        public const string QuietChance = "QuietChance";
        public const string FallDamage = "FallDamage";
        public const string NoiseLeft = "NoiseLeft";
        public const string HeatSpeed = "HeatSpeed";
        public const string PullGrowth = "PullGrowth";
        public const string DamageTaken = "DamageTaken";
        public const string RepairSpeed = "RepairSpeed";
    }
}

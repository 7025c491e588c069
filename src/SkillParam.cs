namespace LethalRPG {
    /// <summary>
    /// one tunable parameter of a skill, with its default and its range
    /// </summary>
    public sealed class SkillParam {
        /// <summary>
        /// This is the name the parameter is read by, as "VisibilityMultiplier" is in
        /// TrainedEyes.Factor.
        /// </summary>
        public string Key;
        public string Label;
        public string Description;
        public float Default;
        public float Min;
        public float Max;
        public bool IsInt;
    }
}

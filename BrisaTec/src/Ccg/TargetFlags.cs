namespace BrisaTec.Ccg
{
    /// <summary>
    /// Distance names for the range presets of TargetFlagPreset. Like the range aggregates of
    /// TriggerSet they add no flag bits; ranges are read from CardAbilityData.GlobalMaxRange.
    /// </summary>
    public static class TargetFlags
    {
        public enum MaxDistance { None = -1, Zero, One, Two, Three, Four, Five, Six }
        public enum MinDistance { One = 1, Two, Three, Four, Five, Six }

        public static TargetFlagSet Set(this MaxDistance distance) { return new TargetFlagSet(); }
        public static TargetFlagSet Set(this MinDistance distance) { return new TargetFlagSet(); }
    }
}

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Mana array sizes: every mana type, and the colored types that get a pip (all but Clear).
    /// </summary>
    public static class ManaTypes
    {
        public const int TotalManaTypes = (int)ManaType.Count;
        public const int ManaTypeCount = (int)ManaType.Clear;
    }
}

/// <summary>
/// Used to pop the top stack entry
/// </summary>
internal interface ISortOrderOverrideStackEntryData
{
    /// <summary>
    /// Removes the top sort-order override entry from its stack.
    /// </summary>
    void Pop();
}

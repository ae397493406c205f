/*
 * Kinds of action a store SKU can perform, numbered by position from zero.
 */
namespace BrisaTec.Ccg
{
    public enum StoreAction
    {
        GrantPack,
        GrantMythril,
        WeeklyChest,
        GrantLootTablePurchaseCap,
        RedemptionCode,
    }
}

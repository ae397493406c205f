/*
 * Importance levels from Min at 1 to Max at 4, with zero unspecified.
 */
namespace BrisaTec.Ccg
{
    public enum NotificationImportance
    {
        Unspecified = 0,
        Min = 1,
        Low = 2,
        High = 3,
        Max = 4,
    }
}

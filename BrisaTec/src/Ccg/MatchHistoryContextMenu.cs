/*
 * Context menu type bound to `MatchEntryContext`, declaring no members of its own.
 */
namespace BrisaTec.Ccg
{
    public class MatchHistoryContextMenu : ContextMenu<MatchEntryContext>
    {
    }
}

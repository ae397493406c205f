/*
 * Declares a context menu over DBID values, adding nothing to ContextMenu.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class SocialContextMenu : ContextMenu<DBID>
	{
	}
}

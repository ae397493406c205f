/*
 * Exposes a list of linked GameObjects that the implementer holds as its links.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Util {
public interface ILinkedChildren
{
	List<GameObject> Links { get; }
};
}

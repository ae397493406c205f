/*
 * Forwards an opened notification from the pack art to its CardPack.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class CardPackArt : MonoBehaviour
	{
		public CardPack CardPack { get; set; }

		public void OnOpened()
		{
			CardPack.OnOpened();
		}
	}
}

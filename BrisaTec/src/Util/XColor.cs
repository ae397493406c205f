/*
 * Unpacks a 32-bit colour laid out red, green, blue, alpha from high byte to low byte.
 */
using UnityEngine;

namespace BrisaTec.Util
{
	public static class XColor
	{
		public static Color32 FromRgba(uint rgba)
		{
			Color32 color = new Color32();
			// Example: 0x11223344 gives r 0x11, g 0x22, b 0x33, a 0x44. The shift by 24 alone
			// leaves only the top byte, so red needs no mask.
			color.r = (byte)(rgba >> 24);
			color.g = (byte)((rgba >> 16) & 0xFF);
			color.b = (byte)((rgba >> 8) & 0xFF);
			color.a = (byte)(rgba & 0xFF);
			return color;
		}
	}
}

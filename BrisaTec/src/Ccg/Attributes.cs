/*
 * Declares three attributes: one stores a description string and may be placed only on properties
 * or fields; the other two hold no data.
 */
using System;

namespace BrisaTec.Ccg
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	class SettingDescriptionAttribute : System.Attribute
	{
		public readonly string Text;
		public SettingDescriptionAttribute(string text)
		{
			Text = text;
		}
	}

	public class DisplayAsTextAreaAttribute : System.Attribute
	{
		public DisplayAsTextAreaAttribute()
		{

		}
	}

	public class DisplayAsTimestampAttribute : System.Attribute
	{
		public DisplayAsTimestampAttribute()
		{

		}
	}
}

/*
 * String helpers for case-insensitive comparison and prefix matching, guarded StringBuilder
 * formatting, unsigned parsing with an optional hex prefix, reading tokens from delimited text,
 * hex encoding and decoding, and cleanup of filenames and long strings. The readers keep a cursor
 * between calls. GetDelimitedToken shrinks the string it is given by ref, and both ReadToDelimiter
 * overloads advance an Int32 cursor, so repeated calls walk through one string. MatchI and
 * CultureInvariant fold each character through cultureInvariantChar, and ReadToDelimiter finds its
 * prefix through FindSubstringI. Most argument checks go through XDebug.Verify and return a
 * fallback value when the check fails.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using UnityEngine;

namespace BrisaTec.Util
{
	public static class XString
	{
		/// <summary>
		/// The 64 characters of the standard Base64 alphabet, in index order.
		/// </summary>
		public const String B64Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
		public const String DifferentiatedCharactes = "3456789ABCDEFGHJKLMNPQRSTWXY";
		/// <summary>
		/// Prefix that TryParse looks for to switch to hexadecimal parsing.
		/// </summary>
		public const String HexPrefix = "0x";

		#region StringComparers
		public static Boolean EqualsIgnoreCase(this String source, String toCheck, StringComparison comp = StringComparison.OrdinalIgnoreCase)
		{
			// The static String.Equals accepts null, so two null strings compare equal. Passing
			// another comp makes the comparison case-sensitive despite the method's name.
			return String.Equals(source, toCheck, comp);
		}

		public static Boolean ContainsIgnoreCase(this String source, String toCheck, StringComparison comp = StringComparison.OrdinalIgnoreCase)
		{
			// An empty toCheck gives IndexOf 0, so the result is true. A null source throws.
			return (source.IndexOf(toCheck, comp) >= 0);
		}

		/// <returns>
		/// zero if strings are the same.
		/// +n if string b appears before string a alphabetically
		/// -n if string a appears before string b alphabetically
		/// </returns>
		public static Int32 CompareN(String a, String b, Int32 n)
		{
			// A null on only one side gets past this check and is caught by the two checks below,
			// which sort null first.
			if (a == b)
				return 0;
			if (!XDebug.Verify(a != null))
				return -1;
			if (!XDebug.Verify(b != null))
				return 1;

			// Only the first n characters count. For example, ("abcx", "ABCY", 3) returns 0.
			Int32 count = XMath.Min(a.Length, b.Length, n);
			for (Int32 i = 0; i < count; ++i)
			{
				Char achar = Char.ToLowerInvariant(a[i]);
				Char bchar = Char.ToLowerInvariant(b[i]);
				// This is the difference between character codes, so its size can be more than 1.
				// For example, "a" against "c" gives -2.
				Int32 diff = achar - bchar;
				if (diff != 0)
				{
					return diff;
				}
			}
			// A shorter string ran out before n characters, so length decides. For example, ("ab",
			// "abc", 5) has count 2 and returns -1.
			if (count != n)
				return a.Length.CompareTo(b.Length);

			return 0;
		}

		public static Boolean TryAppendFormat(this StringBuilder strb, String ErrorString, String format)
		{
			try
			{
				// With no arguments, a placeholder such as {0} in format throws. The catch handles
				// it.
				strb.AppendFormat(format);
			}
			catch
			{
				// Every exception is caught here and only ErrorString is logged.
				XDebug.LogError(ErrorString);
				return false;
			}
			return true;
		}

		public static Boolean TryAppendFormat(this StringBuilder strb, String ErrorString, String format, System.Object obj)
		{
			try
			{
				strb.AppendFormat(format, obj);
			}
			catch
			{
				XDebug.LogError(ErrorString);
				return false;
			}
			return true;
		}

		public static Boolean TryAppendFormat(this StringBuilder strb, String ErrorString, String format, params System.Object[] obj)
		{
			try
			{
				strb.AppendFormat(format, obj);
			}
			catch
			{
				XDebug.LogError(ErrorString);
				return false;
			}
			return true;
		}

		//Check only for null because that is the only thing that we can check.
		public static Boolean IsValidEmail(String strIn)
		{
			// Any non-empty string is accepted, and its format is not checked.
			if (String.IsNullOrEmpty(strIn))
				return false;
			return true;
		}

		public static String SanitizeEmail(String email)
		{
			if (email == null)
				return null;
			// ToLower uses the current culture.
			return email.ToLower();
		}
		#endregion

		public static Boolean TryParse(String str, out UInt64 value)
		{
			return TryParse(str, null, out value);
		}

		public static Boolean TryParse(String str, IFormatProvider formatProvider, out UInt64 value)
		{
			if (String.IsNullOrEmpty(str))
			{
				value = 0;
				return false;
			}
			// The prefix match is case-sensitive, so "0X1F" falls through to the decimal parse and
			// fails. "0x1F" gives 31.
			if (str.StartsWith(HexPrefix))
			{
				// The two prefix characters are removed, and white space is allowed around the hex
				// digits.
				if (!UInt64.TryParse(str.Substring(2), NumberStyles.HexNumber | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, formatProvider, out value))
				{
					value = 0;
					return false;
				}
			}
			else
			{
				// A null formatProvider means the current culture. NumberStyles.Integer also
				// allows surrounding white space, so " 42 " gives 42.
				if (!UInt64.TryParse(str, NumberStyles.Integer, formatProvider, out value))
				{
					value = 0;
					return false;
				}
			}
			return true;
		}

		public static String GetDelimitedToken(ref String str, Char delimiter)
		{
			if (!XDebug.Verify(str != null))
				return null;
			String result = null;
			Int32 delimPos = str.IndexOf(delimiter);
			if (delimPos >= 0)
			{
				Int32 startPos = 0;
				// Only leading white space is skipped, so white space just before the delimiter
				// stays. For example, " a , b" with ',' returns "a " and leaves " b".
				while (startPos < delimPos && Char.IsWhiteSpace(str[startPos]))
					++startPos;
				result = str.Substring(startPos, delimPos - startPos);
				str = str.Substring(delimPos + 1);
			}
			else
			{
				result = str.Trim();
				// Setting str to null after the last token makes the next call fail its check and
				// return null.
				str = null;
			}
			return result;
		}

		#region Eh
		/// <summary>
		/// Maps each listed code point to one lowercase ASCII letter. Outside the table, only 'A'
		/// to 'Z' are changed (to lowercase), and every other character is returned unchanged.
		/// </summary>
		static Char cultureInvariantChar(Char ch)
		{
			switch ((UInt16)ch)
			{
				case 0xC0:
				case 0xC1:
				case 0xC2:
				case 0xC3:
				case 0xC4:
				case 0xC5:
				case 0xC6:
					return 'a';
				case 0xC7:
					return 'c';
				case 0xC8:
				case 0xC9:
				case 0xCA:
				case 0xCB:
					return 'e';
				case 0xCC:
				case 0xCD:
				case 0xCE:
				case 0xCF:
					return 'i';
				case 0xD0:
					return 'd';
				case 0xD1:
					return 'n';
				case 0xD2:
				case 0xD3:
				case 0xD4:
				case 0xD5:
				case 0xD6:
				case 0xD8:
					return 'o';
				case 0xD9:
				case 0xDA:
				case 0xDB:
				case 0xDC:
					return 'u';
				case 0xDD:
					return 'y';
				case 0xDE:
					return 't';
				case 0xDF:
					return 's';
				case 0xE0:
				case 0xE1:
				case 0xE2:
				case 0xE3:
				case 0xE4:
				case 0xE5:
				case 0xE6:
					return 'a';
				case 0xE7:
					return 'c';
				case 0xE8:
				case 0xE9:
				case 0xEA:
				case 0xEB:
					return 'e';
				case 0xEC:
				case 0xED:
				case 0xEE:
				case 0xEF:
					return 'i';
				case 0xF0:
					return 'd';
				case 0xF1:
					return 'n';
				case 0xF2:
				case 0xF3:
				case 0xF4:
				case 0xF5:
				case 0xF6:
				case 0xF8:
					return 'o';
				case 0xF9:
				case 0xFA:
				case 0xFB:
				case 0xFC:
					return 'u';
				case 0xFD:
					return 'y';
				case 0xFE:
					return 't';
				case 0xFF:
					return 'y';
				case 0x100:
				case 0x101:
				case 0x102:
				case 0x103:
				case 0x104:
				case 0x105:
					return 'a';
				case 0x106:
				case 0x107:
				case 0x108:
				case 0x109:
				case 0x10A:
				case 0x10B:
				case 0x10C:
				case 0x10D:
					return 'c';
				case 0x10E:
				case 0x10F:
				case 0x110:
				case 0x111:
					return 'd';
				case 0x112:
				case 0x113:
				case 0x114:
				case 0x115:
				case 0x116:
				case 0x117:
				case 0x118:
				case 0x119:
				case 0x11A:
				case 0x11B:
					return 'e';
				case 0x11C:
				case 0x11D:
				case 0x11E:
				case 0x11F:
				case 0x120:
				case 0x121:
				case 0x122:
				case 0x123:
					return 'g';
				case 0x124:
				case 0x125:
				case 0x126:
				case 0x127:
					return 'h';
				case 0x128:
				case 0x129:
				case 0x12A:
				case 0x12B:
				case 0x12C:
				case 0x12D:
				case 0x12E:
				case 0x12F:
				case 0x130:
				case 0x131:
					return 'i';
				case 0x134:
				case 0x135:
					return 'j';
				case 0x136:
				case 0x137:
				case 0x138:
					return 'k';
				case 0x139:
				case 0x13A:
				case 0x13B:
				case 0x13C:
				case 0x13D:
				case 0x13E:
				case 0x13F:
				case 0x140:
				case 0x141:
				case 0x142:
					return 'l';
				case 0x143:
				case 0x144:
				case 0x145:
				case 0x146:
				case 0x147:
				case 0x148:
				case 0x149:
				case 0x14A:
				case 0x14B:
					return 'n';
				case 0x14C:
				case 0x14D:
				case 0x14E:
				case 0x14F:
				case 0x150:
				case 0x151:
				case 0x152:
				case 0x153:
					return 'o';
				case 0x154:
				case 0x155:
				case 0x156:
				case 0x157:
				case 0x158:
				case 0x159:
					return 'r';
				case 0x15A:
				case 0x15B:
				case 0x15C:
				case 0x15D:
				case 0x15E:
				case 0x15F:
				case 0x160:
				case 0x161:
					return 's';
				case 0x162:
				case 0x163:
				case 0x164:
				case 0x165:
				case 0x166:
				case 0x167:
					return 't';
				case 0x168:
				case 0x169:
				case 0x16A:
				case 0x16B:
				case 0x16C:
				case 0x16D:
				case 0x16E:
				case 0x16F:
				case 0x170:
				case 0x171:
				case 0x172:
				case 0x173:
					return 'u';
				case 0x174:
				case 0x175:
					return 'w';
				case 0x176:
				case 0x177:
				case 0x178:
					return 'y';
				case 0x179:
				case 0x17A:
				case 0x17B:
				case 0x17C:
				case 0x17D:
				case 0x17E:
					return 'z';
				default:
					if ((ch >= 'A') && (ch <= 'Z'))
						return (Char)(ch + ('a' - 'A'));
					return ch;
			};
		}

		public static String CultureInvariant(this String str)
		{
			StringBuilder to = new StringBuilder();
			if (str == null)
			{
				// A null input gives the four-character text "null" rather than a null reference.
				to.Append("null");
			}
			else
			{
				foreach (Char ch in str)
				{
					to.Append(cultureInvariantChar(ch));
				}
			}
			return to.ToString();
		}
		#endregion

		public static Int32 FindSubstringI(this String str, String substr, Int32 start = 0)
		{
			// If str is shorter than start plus the length of substr, there can be no match, so -1
			// is returned without searching.
			if (!XDebug.Verify(str != null && substr != null) || str.Length < start + substr.Length)
				return -1;
			// An empty substr returns 0 whatever start is.
			if (substr.Length == 0)
				return 0;

			CompareInfo info = CultureInfo.CurrentCulture.CompareInfo;
			// Case and non-spacing marks are ignored under the current culture, so the same input
			// can match differently on machines with different cultures.
			CompareOptions compare = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
			return info.IndexOf(str, substr, start, compare);
		}

		public static String ReadToDelimiter(String prefix, String str, Char delimiter, ref Int32 cur)
		{
			if (!String.IsNullOrEmpty(prefix))
			{
				// The prefix is searched from index 0, not from cur, so giving a prefix moves the
				// cursor back to just after the prefix's first occurrence.
				Int32 start = FindSubstringI(str, prefix, 0);
				if (start < 0)
					return null;
				// For example, prefix "name=" in "Name= Bob; age=3" with ';' sets cur to 5. The
				// delimiter is found at 9, the method returns "Bob", and cur becomes 10.
				cur = start + prefix.Length;
			}
			if (cur >= str.Length)
				return null;
			String result = null;
			Int32 delim = str.IndexOf(delimiter, cur);
			if (delim < 0)
			{
				result = str.Substring(cur);
				// Without a delimiter, the rest of the string is returned and cur moves to the
				// end, so the next call returns null.
				cur = str.Length;
			}
			else
			{
				result = str.Substring(cur, delim - cur);
				cur = delim + 1;
			}
			return result.Trim();
		}

		public static String ReadToDelimiter(String prefix, String str, List<String> delimiters, ref Int32 cur, out String delimiter)
		{
			delimiter = null;
			XDebug.Verify(delimiters != null && delimiters.Count > 0);

			if (!String.IsNullOrEmpty(prefix))
			{
				Int32 start = FindSubstringI(str, prefix, 0);
				if (start < 0)
					return null;
				cur = start + prefix.Length;
			}
			if (cur >= str.Length)
				return null;
			String result = null;
			Int32 minDelim = str.Length;
			// The delimiter found earliest is chosen. On a tie, the earlier list entry wins
			// because the comparison is strict, and a match at index 0 is not counted.
			foreach (String del in delimiters)
			{
				Int32 delim = str.IndexOf(del, cur);
				if (delim > 0 && delim < minDelim)
				{
					delimiter = del;
					minDelim = delim;
				}
			}
			if (delimiter == null || minDelim >= str.Length)
			{
				//whole thing is comment
				result = str.Substring(cur);
				cur = str.Length;
			}
			else
			{
				result = str.Substring(cur, minDelim - cur);
				// The cursor moves past the whole delimiter, which may be longer than one
				// character. The matched delimiter is returned through the out parameter, which
				// stays null when none was found.
				cur = minDelim + delimiter.Length;
			}
			return result.Trim();
		}

		/// <summary>
		/// Counts the number of characters that are the same at the beginning of two strings
		/// </summary>
		/// <returns>Length of the equivalent part of the two strings or zero if either string is null or empty</returns>
		public static Int32 MatchI(String str1, String str2)
		{
			if (String.IsNullOrEmpty(str1) || String.IsNullOrEmpty(str2))
				return 0;
			Int32 i = 0;
			for (; i < str1.Length && i < str2.Length; ++i)
			{
				// Both characters go through the same folding, so case and the mapped letters are
				// ignored. For example, "Hello" against "help" returns 3.
				if (cultureInvariantChar(str1[i]) != cultureInvariantChar(str2[i]))
					return i;
			}
			return i;
		}

		public static String ToHexString(Byte[] data)
		{
			StringBuilder bits = new StringBuilder(data.Length * 2);
			foreach (Byte b in data)
				bits.AppendFormat("{0:x2}", b);
			return bits.ToString();
		}

		public static Byte[] FromHexString(String hex)
		{
			if (!XDebug.Verify(hex.Length % 2 == 0))
				return null;

			Byte[] data = new Byte[hex.Length >> 1];
			for (Int32 i = 0; i < (hex.Length >> 1); ++i)
				data[i] = (Byte)((GetHexVal(hex[i << 1]) << 4) + GetHexVal(hex[(i << 1) + 1]));
			return data;
		}

		public static Int32 GetHexVal(Char hex)
		{
			Int32 val = hex;
			// The ranges are character codes: below 58 are digits (minus 48), below 97 uppercase
			// letters (minus 55, so 'F' gives 15), and otherwise lowercase letters (minus 87). No
			// other character is rejected; 'G' gives 16.
			return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
		}

		/// <summary>
		/// Strips out any unsupported filename characters from the input string.
		/// </summary>
		/// <param name="str">A filename.</param>
		/// <returns>The cleaned filename.</returns>
		public static String SanitizeFilename(String str)
		{
			if (!XDebug.Verify(!String.IsNullOrEmpty(str)))
				return "";
			StringBuilder newStr = new StringBuilder();
			foreach (char c in str)
			{
				switch (c)
				{
					case '/':
					case '<':
					case '>':
					case ':':
					case '"':
					case '\\':
					case '|':
					case '?':
					case '*':
						// The listed characters are dropped and all others are kept in order. For
						// example, "a:b?.txt" becomes "ab.txt".
						continue;
					default:
						newStr.Append(c);
						break;
				}
			}
			return newStr.ToString();
		}

		/// <summary>
		/// Shortens a string if it is longer than maxLength. The string will end with ..
		/// </summary>
		/// <param name="str">The string to truncate.</param>
		/// <param name="maxLength">The maximum length of the new string.</param>
		/// <returns>The original string if it was less than maxLength, or the first (maxLength - 2) characters plus .. for truncation</returns>
		public static String PrettyTruncate(String str, Int32 maxLength)
		{
			if (str.Length <= maxLength)
				return str;
			if (maxLength >= 2)
				return str.Substring(0, maxLength - 2) + "..";
			// When maxLength is below 2 there is no room for "..", so ("abc", 1) gives "a".
			return str.Substring(0, maxLength);
		}

		private class DomainMapper
		{
			public Boolean Invalid;

			/// <summary>
			/// Has the shape of a MatchEvaluator. It keeps group 1 and replaces group 2 with its
			/// IDN ASCII form.
			/// </summary>
			public String Do(Match match)
			{
				IdnMapping idn = new IdnMapping();
				String domainName = match.Groups[2].Value;
				try
				{
					domainName = idn.GetAscii(domainName);
				}
				catch (ArgumentException)
				{
					// On a conversion failure the domain is kept unchanged and Invalid is set.
					// Invalid is never cleared, so it stays true for later matches.
					Invalid = true;
				}
				return match.Groups[1].Value + domainName;
			}
		}
	}
}

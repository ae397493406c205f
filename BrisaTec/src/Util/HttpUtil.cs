using System;
using System.Globalization;
using System.Text;

namespace BrisaTec.Util
{
	/// <summary>URL and form building helpers for the web requests.</summary>
	public static class HttpUtil
	{
		/// <summary>Appends key=value, escaped, with '&amp;' before every pair but the first.</summary>
		public static void AppendUrlKeyValue(StringBuilder builder, string key, string value)
		{
			if (builder.Length > 0 && builder[builder.Length - 1] != '?' && builder[builder.Length - 1] != '&')
			{
				builder.Append('&');
			}

			builder.Append(Uri.EscapeDataString(key ?? "")).Append('=').Append(Uri.EscapeDataString(value ?? ""));
		}

		/// <summary>application/x-www-form-urlencoded body pair.</summary>
		public static void AppendFormKeyValue(StringBuilder builder, string key, string value) => AppendUrlKeyValue(builder, key, value);

		public static string PrefixWithHttpOrHttpsIfMissing(this string url)
		{
			if (string.IsNullOrEmpty(url) || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			{
				return url;
			}

			return (url.StartsWith("//") ? "https:" : "https://") + url;
		}

		/// <summary>Joins two URL parts with exactly one '/' between them.</summary>
		public static string JoinPath(string first, string second)
		{
			if (string.IsNullOrEmpty(first))
			{
				return second;
			}

			if (string.IsNullOrEmpty(second))
			{
				return first;
			}

			return first.TrimEnd('/') + "/" + second.TrimStart('/');
		}

		/// <summary>Reads an HTTP date (RFC 1123, e.g. a Last-Modified header) as UTC.</summary>
		public static bool TryParseLastModified(string value, out DateTime lastModified) => DateTime.TryParseExact(value?.Trim(), "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lastModified);
	}
}

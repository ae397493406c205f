/*
 * Converts between JSON text and .NET objects by reflection. Reading goes through the Parse
 * overloads, which may first read a document as raw dictionaries to find "$version" and hand older
 * data to XVersion; otherwise they call ParseValue, which picks a reader by target type. Every
 * reader records only its first failure, with line details, in ReadContext.error. Writing goes
 * from Write through WriteValue, which picks a writer by runtime type, to WriteObject, which adds
 * "$version", "$type" and the fields the flags allow. Type lookups and id-struct fields are cached
 * in two static, locked dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace BrisaTec.Util
{
	/// <summary>
	/// Reflection-based JSON for the game's own objects: public fields and [SerializeToJson] ones (Reflection.GetFieldInfo),
	/// enums by name ("A|B" for flags), "$type" (full type name) where the runtime type differs from the declared one,
	/// "$version" (XVersion.Current) at the top when WriteVersion is set; PerformVersioning runs XVersion's conversions.
	/// </summary>
	public static class Json
	{
		/// <summary>
		/// The bits combine. PerformVersioning is read by Parse, and WriteVersion by Write for the
		/// top-level value only. Persistence and Transmit drop fields marked DoNotPersist or
		/// DoNotTransmit, DoNotMask writes password strings unmasked, and NewLineSeparator adds a
		/// newline after each comma.
		/// </summary>
		[Flags]
		public enum OptionFlags
		{
			None = 0,
			PerformVersioning = 1,
			WriteEnumsAsStrings = 2,
			DoNotMask = 4,
			WriteVersion = 8,
			Persistence = 16,
			Transmit = 32,
			NewLineSeparator = 64
		}

		public struct Options
		{
			public OptionFlags flags;
		}

		public class ReadContext
		{
			public string jsonStr;

			/// <summary>
			/// pos indexes jsonStr. Lookahead code saves and restores pos together with line and
			/// lineStart.
			/// </summary>
			public int pos, line = 1, lineStart;

			/// <summary>
			/// Holds the first failure only: Fail leaves an existing message in place, and
			/// ParseObject appends field names to it as the failure unwinds.
			/// </summary>
			public string error;

			public Options options;

			internal bool raw; // generic objects only: "$type" stays a plain key (versioning works on this form)

			public ReadContext(string json, OptionFlags flags = OptionFlags.None, int pos = 0)
			{
				// A null text becomes empty, so length checks later simply see the end of the
				// text.
				jsonStr = json ?? "";
				this.pos = pos;
				options.flags = flags;
				// A byte-order mark is skipped only when parsing starts at the very beginning, so
				// pos and lineStart both become 1.
				if (pos == 0 && jsonStr.Length > 0 && jsonStr[0] == '\uFEFF')
				{
					this.pos = lineStart = 1;
				}
			}

			public string GetString() => JsonUtil.GetString(this);
		}

		public class WriteContext
		{
			public StringBuilder strb = new StringBuilder();

			public Options options;

			/// <summary>
			/// Set on a failed write; WriteObject appends " (field Type.name)" to it at each level
			/// it unwinds through.
			/// </summary>
			public string Error;

			public WriteContext(OptionFlags flags = OptionFlags.None)
			{
				options.flags = flags;
			}
		}

		public const string TypeKey = "$type", VersionKey = "$version";

		// ---------------------------------------------------------------- resources

		public static T FromJsonResouceFile<T>(string name, bool versionThrow = false, OptionFlags options = OptionFlags.None)
		{
			// Looks for Resources/GameData/name.json under the application base directory first,
			// then for Resources/name.json.
			string folder = Path.Combine(AppContext.BaseDirectory, "Resources");
			string path = Path.Combine(folder, "GameData", name + ".json");
			if (!File.Exists(path))
			{
				path = Path.Combine(folder, name + ".json");
			}

			string error;
			if (!File.Exists(path))
			{
				error = "Json resource not found: " + name;
			}
			else if (Parse(File.ReadAllText(path), out T obj, out error, options))
			{
				return obj;
			}
			else
			{
				error = "Json resource " + name + ": " + error;
			}

			// A missing file and a parse failure end the same way: with versionThrow the message
			// is thrown as InvalidDataException, and otherwise it is logged as a warning and
			// default(T) is returned.
			if (versionThrow)
			{
				throw new InvalidDataException(error);
			}

			XDebug.LogWarning(error);
			return default(T);
		}

		/// <summary>
		/// This overload only reorders the arguments of the one above.
		/// </summary>
		public static T FromJsonResouceFile<T>(string name, OptionFlags flags, bool throwExceptionIfNotFound) => FromJsonResouceFile<T>(name, throwExceptionIfNotFound, flags);

		// ---------------------------------------------------------------- parse

		public static bool Parse<T>(string json, out T obj, OptionFlags flags = OptionFlags.None) => Parse(json, out obj, out string _, flags);

		public static bool Parse<T>(string json, out T obj, out string error, OptionFlags flags = OptionFlags.None)
		{
			int pos = 0;
			return Parse(json, ref pos, out obj, out error, flags);
		}

		public static bool Parse<T>(string json, ref int pos, out T obj, out string error, OptionFlags flags = OptionFlags.None)
		{
			// obj is default(T) when the parsed value is null or not a T, while the return value
			// still reports whether parsing succeeded.
			bool ok = Parse(json, ref pos, typeof(T), flags, out object found, out error);
			obj = ok && found is T typed ? typed : default(T);
			return ok;
		}

		public static bool Parse(string json, Type type, OptionFlags flags, out object obj, out string error)
		{
			int pos = 0;
			return Parse(json, ref pos, type, flags, out obj, out error);
		}

		static bool Parse(string json, ref int pos, Type type, OptionFlags flags, out object obj, out string error)
		{
			obj = null;
			// A null text fails here with its own message instead of being parsed as empty text.
			if (json == null)
			{
				error = "Json text is null";
				return false;
			}

			var context = new ReadContext(json, flags, pos);
			// The versioning pass runs only when the flag is set and XVersion has conversions for
			// the target type; otherwise the text is parsed once, directly into the type.
			if ((flags & OptionFlags.PerformVersioning) != 0 && XVersion.HasVersioning(type))
			{
				// The start position is kept so the same text can be parsed again, typed, after
				// the raw pass.
				int start = context.pos;
				context.raw = true;
				if (!ParseValue(context, typeof(object), out object raw))
				{
					error = context.error;
					return false;
				}

				context.raw = false;
				// Only a top-level object can carry "$version"; arrays and scalars skip straight
				// to the typed parse.
				if (raw is Dictionary<string, object> data)
				{
					int version;
					try
					{
						// A missing or null "$version" counts as current. A value that cannot
						// convert to an int, such as a non-numeric string, throws and is reported
						// as a bad version.
						version = DataVersion(data);
					}
					catch (Exception exception)
					{
						error = "Bad " + VersionKey + ": " + exception.Message;
						return false;
					}

					// Older data goes to XVersion with the key removed, so the conversions never
					// see it. For example, version 3 with Current at 5 calls PerformVersioning(3,
					// ...). pos then points past the document.
					if (version < XVersion.Current)
					{
						pos = context.pos;
						data.Remove(VersionKey);
						return XVersion.PerformVersioning(version, type, data, out obj, out error);
					}
				}

				// Current or newer data is parsed again from the saved start into the real type,
				// and the raw result is discarded.
				context = new ReadContext(json, flags, start);
			}

			bool ok = ParseValue(context, type, out obj);
			error = context.error;
			pos = context.pos;
			return ok;
		}

		/// <summary>
		/// The raw pass reads numbers as int, long, ulong or float, and Convert.ToInt32 accepts
		/// each of these.
		/// </summary>
		static int DataVersion(Dictionary<string, object> data) => data.TryGetValue(VersionKey, out object value) && value != null ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : XVersion.Current;

		/// <summary>The "$version" of a document; XVersion.Current when it has none, XVersion.Invalid when it is malformed.</summary>
		public static int ParseVersion(string json, out string error, OptionFlags flags = OptionFlags.None)
		{
			// raw mode reads "$type" objects as plain dictionaries, so no type needs to be
			// resolved just to read the version.
			var context = new ReadContext(json, flags) { raw = true };
			if (!ParseValue(context, typeof(object), out object raw))
			{
				error = context.error;
				return XVersion.Invalid;
			}

			error = null;
			try
			{
				// A document that is not an object has no version key and counts as current.
				return raw is Dictionary<string, object> data ? DataVersion(data) : XVersion.Current;
			}
			catch (Exception exception)
			{
				error = "Bad " + VersionKey + ": " + exception.Message;
				return XVersion.Invalid;
			}
		}

		/// <summary>
		/// Reads one entry of a raw dictionary. An exact type match is returned as is; otherwise
		/// primitives are converted, so a stored int 5 with T as long gives 5L. A missing key, a
		/// null dictionary, a null value or a failed conversion returns false with a message.
		/// </summary>
		public static bool TryGetValue<T>(Dictionary<string, object> data, string key, out T value, out string error)
		{
			value = default(T);
			error = null;
			if (data == null || !data.TryGetValue(key, out object found))
			{
				error = "Missing key: " + key;
				return false;
			}

			if (found is T typed)
			{
				value = typed;
				return true;
			}

			try
			{
				// A conversion that overflows, such as a long of 3000000000 into int, throws; the
				// exception is swallowed here and reported by the message below.
				if (found != null && typeof(T).IsPrimitive && found.GetType().IsPrimitive)
				{
					value = (T)Convert.ChangeType(found, typeof(T), CultureInfo.InvariantCulture);
					return true;
				}
			}
			catch (Exception)
			{
			}

			error = string.Format("Key {0} holds {1}, not {2}", key, found == null ? "null" : found.GetType().Name, typeof(T).Name);
			return false;
		}

		public static bool ParseArray(ReadContext context, Type type, out object obj) => ParseValue(context, type, out obj);

		public static bool ParseGenericDictionary(ReadContext context, Type type, Type declaredType, out object obj) => ParseValue(context, type ?? declaredType, out obj);

		/// <summary>
		/// Keeping the first message means an inner, more specific error is not overwritten by the
		/// callers above it; the method always returns false, so callers can write return
		/// Fail(...).
		/// </summary>
		static bool Fail(ReadContext context, string what)
		{
			if (context.error == null)
			{
				context.error = what + " " + JsonUtil.GetErrorLine(context);
			}

			return false;
		}

		/// <summary>
		/// "null" is consumed only after PeekToken has reported it, so other text is left in place
		/// for the caller to read.
		/// </summary>
		static bool IsNull(ReadContext context)
		{
			if (!JsonUtil.PeekToken(context, "null"))
			{
				return false;
			}

			return JsonUtil.GetToken(context, "null");
		}

		/// <summary>
		/// The checks run in order and the order matters. Nullable and custom types come first,
		/// then null, then untyped object, string, enum, bool, numbers, dates, id structs and
		/// arrays; dictionaries are tested before collections because a dictionary is also an
		/// ICollection of key/value pairs.
		/// </summary>
		static bool ParseValue(ReadContext context, Type type, out object value)
		{
			value = null;
			JsonUtil.SkipWhitespace(context);
			if (context.pos >= context.jsonStr.Length)
			{
				return Fail(context, "Unexpected end of text");
			}

			// For a Nullable target, "null" leaves value null; anything else is parsed as the
			// underlying type, so "5" for int? gives a boxed 5.
			Type underlying = Nullable.GetUnderlyingType(type);
			if (underlying != null)
			{
				if (IsNull(context))
				{
					return true;
				}

				type = underlying;
			}

			// Custom types read themselves from the context. A reference type accepts "null",
			// while a value type goes straight to its own Parse.
			if (typeof(IJsonCustomSerialize).IsAssignableFrom(type) && !type.IsInterface && !type.IsAbstract)
			{
				if (!type.IsValueType && IsNull(context))
				{
					return true;
				}

				var custom = (IJsonCustomSerialize)New(type);
				if (custom == null || !custom.Parse(context))
				{
					return Fail(context, "Failed to parse " + type);
				}

				value = custom;
				return true;
			}

			// "null" for a value type gives its default, for example 0 for int; for reference
			// types value stays null.
			if (IsNull(context))
			{
				if (type.IsValueType)
				{
					value = Activator.CreateInstance(type);
				}

				return true;
			}

			char character = context.jsonStr[context.pos];
			// Without a target type, the shape decides the result: an object with "$type" (outside
			// raw mode) becomes that type, any other object becomes Dictionary<string, object>, an
			// array becomes List<object>, a quoted text becomes a string, true or false becomes a
			// bool, and the rest is a number.
			if (type == typeof(object))
			{
				if (character == '{')
				{
					return !context.raw && PeekTypeKey(context) ? ParseObject(context, type, out value) : ParseDictionary(context, typeof(Dictionary<string, object>), out value);
				}

				if (character == '[')
				{
					return ParseCollection(context, typeof(List<object>), out value);
				}

				if (character == '"' || character == '\'')
				{
					return (value = JsonUtil.GetString(context)) != null || Fail(context, "Bad string");
				}

				// This token reads words as well as numbers, so true and false are caught here
				// before the number parse.
				string token = NumberToken(context);
				if (token == "true" || token == "false")
				{
					value = token == "true";
					return true;
				}

				return ParseNumber(context, token, out value) || Fail(context, "Unexpected value '" + token + "'");
			}

			if (type == typeof(string))
			{
				if (character == '"' || character == '\'')
				{
					return (value = JsonUtil.GetString(context)) != null || Fail(context, "Bad string");
				}

				// An unquoted token is accepted as a string too, so 42 read into a string field
				// gives "42".
				value = NumberToken(context);
				return value != null || Fail(context, "Expected string");
			}

			if (type.IsEnum)
			{
				return ParseEnum(context, type, JsonUtil.GetTokenOrInsideString(context), out value);
			}

			if (type == typeof(bool))
			{
				// bool.TryParse ignores case and the text may be quoted, so "True" and 'true' are
				// both accepted.
				if (bool.TryParse(JsonUtil.GetTokenOrInsideString(context), out bool boolean))
				{
					value = boolean;
					return true;
				}

				return Fail(context, "Expected true or false");
			}

			// Numbers may be quoted. Every conversion error, including overflow such as 300 for a
			// byte or -1 for a uint, is caught below and reported as "Expected <type> value".
			if (type.IsPrimitive || type == typeof(decimal))
			{
				string text = character == '"' || character == '\'' ? JsonUtil.GetString(context) : NumberToken(context);
				try
				{
					if (type == typeof(char))
					{
						// A char takes the first character of the text; empty or missing text
						// throws and lands in the catch.
						value = text[0];
						return true;
					}

					// float, double and decimal are all read through double.Parse with the
					// invariant culture, so "1.5e3" gives 1500.
					if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
					{
						value = Convert.ChangeType(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
					}
					else if (text.StartsWith("-"))
					{
						value = Convert.ChangeType(ParseLong(text), type, CultureInfo.InvariantCulture);
					}
					else
					{
						value = Convert.ChangeType(ParseULong(text), type, CultureInfo.InvariantCulture);
					}

					return true;
				}
				catch (Exception)
				{
					return Fail(context, "Expected " + type.Name + " value");
				}
			}

			if (type == typeof(DateTime) || type == typeof(TimeSpan))
			{
				string text = JsonUtil.GetTokenOrInsideString(context);
				if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks))
				{
					// A plain integer is read as ticks, and DateTime ticks are marked UTC. Other
					// text is parsed as a date or time span, which accepts the "o" and "c" forms
					// WriteValue produces.
					value = type == typeof(DateTime) ? (object)new DateTime(ticks, DateTimeKind.Utc) : new TimeSpan(ticks);
				}
				else if (type == typeof(DateTime) && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date))
				{
					value = date;
				}
				else if (type == typeof(TimeSpan) && TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out TimeSpan span))
				{
					value = span;
				}
				else
				{
					return Fail(context, "Expected " + type.Name);
				}

				return true;
			}

			// An id struct written as a bare or quoted number is rebuilt through ParseKey, so "12"
			// gives a struct whose value field is 12. Written as an object, it falls through to
			// the field-by-field parse.
			FieldInfo scalar = ScalarField(type);
			if (scalar != null && character != '{')
			{
				string text = character == '"' || character == '\'' ? JsonUtil.GetString(context) : NumberToken(context);
				if (!ParseKey(text, type, out value))
				{
					return Fail(context, "Expected " + type.Name + " value");
				}

				return true;
			}

			// The elements are collected in a List of the element type and then copied into an
			// array of exactly that length.
			if (type.IsArray)
			{
				if (!ParseCollection(context, typeof(List<>).MakeGenericType(type.GetElementType()), out object list))
				{
					return false;
				}

				var source = (IList)list;
				var array = Array.CreateInstance(type.GetElementType(), source.Count);
				source.CopyTo(array, 0);
				value = array;
				return true;
			}

			if (DictionaryTypes(type) != null)
			{
				return ParseDictionary(context, type, out value);
			}

			if (ElementType(type) != null)
			{
				return ParseCollection(context, type, out value);
			}

			return ParseObject(context, type, out value);
		}

		/// <summary>
		/// Takes the run of letters, digits and "+-." at the cursor, so "12.5e3," yields "12.5e3"
		/// and "0x1F" stays whole. It returns null when the cursor is on none of these characters.
		/// </summary>
		static string NumberToken(ReadContext context)
		{
			JsonUtil.SkipWhitespace(context);
			int start = context.pos;
			while (context.pos < context.jsonStr.Length && (char.IsLetterOrDigit(context.jsonStr[context.pos]) || "+-.".IndexOf(context.jsonStr[context.pos]) >= 0))
			{
				context.pos++;
			}

			return context.pos == start ? null : context.jsonStr.Substring(start, context.pos - start);
		}

		/// <summary>
		/// A negative hex text has its minus removed, is read through ParseULong, and is then
		/// negated. Other negatives use long.Parse, which throws on bad input.
		/// </summary>
		static long ParseLong(string text) => text.StartsWith("-0x") ? -(long)ParseULong(text.Substring(1)) : long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);

		/// <summary>
		/// A failure becomes a FormatException, so the callers' catch blocks turn it into a parse
		/// failure.
		/// </summary>
		static ulong ParseULong(string text) => XString.TryParse(text, CultureInfo.InvariantCulture, out ulong number) ? number : throw new FormatException("Expected an unsigned number: " + text);

		/// <summary>Generic numbers: int when it fits, else long or ulong; with a fraction or exponent, float.</summary>
		static bool ParseNumber(ReadContext context, string token, out object value)
		{
			value = null;
			if (token == null)
			{
				return false;
			}

			// Hex tokens are excluded because e and E are hex digits: "0x1E" would otherwise be
			// read as a number with an exponent.
			if (token.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 && !token.StartsWith("0x") && !token.StartsWith("-0x"))
			{
				if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
				{
					return false;
				}

				value = (float)number;
				return true;
			}

			try
			{
				if (token.StartsWith("-"))
				{
					long signed = ParseLong(token);
					// Negatives become int when they fit, so "-5" gives int -5 and "-3000000000"
					// gives long.
					value = signed >= int.MinValue ? (object)(int)signed : signed;
				}
				else
				{
					ulong unsigned = ParseULong(token);
					// Positives widen step by step: "5" gives int, "3000000000" gives long, and
					// "10000000000000000000" gives ulong.
					value = unsigned <= int.MaxValue ? (object)(int)unsigned : unsigned <= long.MaxValue ? (object)(long)unsigned : unsigned;
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// A value that starts with a digit or a minus is taken as the number; otherwise names are
		/// matched without regard to case and OR-ed together. An unknown name fails, naming the
		/// name in the message.
		/// </summary>
		static bool ParseEnum(ReadContext context, Type type, string text, out object value)
		{
			value = null;
			if (text == null)
			{
				return Fail(context, "Expected " + type.Name + " value");
			}

			if (text.Length > 0 && (char.IsDigit(text[0]) || text[0] == '-'))
			{
				try
				{
					value = Enum.ToObject(type, text[0] == '-' ? (object)ParseLong(text) : ParseULong(text));
					return true;
				}
				catch (Exception)
				{
					return Fail(context, "Bad " + type.Name + " value " + text);
				}
			}

			ulong bits = 0;
			// Both "|" and "," separate names, and empty parts are skipped, so "A|B", "A, B" and
			// "A||B" give the same bits and an empty text gives 0.
			foreach (string part in text.Split('|', ','))
			{
				string name = part.Trim();
				if (name.Length == 0)
				{
					continue;
				}

				try
				{
					bits |= Convert.ToUInt64(Enum.Parse(type, name, true));
				}
				catch (OverflowException)
				{
					// Convert.ToUInt64 overflows on a member with a negative value such as -1; the
					// value is then read as long and its bits are reinterpreted, so every bit is
					// set.
					bits |= (ulong)Convert.ToInt64(Enum.Parse(type, name, true));
				}
				catch (Exception)
				{
					return Fail(context, "Unrecognized " + type.Name + " value '" + name + "'");
				}
			}

			value = Enum.ToObject(type, bits);
			return true;
		}

		/// <summary>True when the object at pos starts with "$type" (after an optional "$version").</summary>
		static bool PeekTypeKey(ReadContext context)
		{
			// The cursor starts on the object's '{'. Position, line data and error are saved,
			// because the lookahead below may move the cursor or record a failure.
			int position = context.pos, line = context.line, lineStart = context.lineStart;
			string error = context.error;
			context.pos++;
			string key = JsonUtil.GetString(context);
			if (key == VersionKey && JsonUtil.GetChar(context, ':') && SkipValue(context) && JsonUtil.GetChar(context, ','))
			{
				key = JsonUtil.GetString(context);
			}

			// Restoring the state puts the cursor back on '{' and drops any error recorded during
			// the lookahead, so the chosen reader starts clean.
			context.pos = position;
			context.line = line;
			context.lineStart = lineStart;
			context.error = error;
			return key == TypeKey;
		}

		/// <summary>
		/// Skipping parses in raw mode, so nested "$type" objects are read as plain dictionaries
		/// without any type lookup; the caller's raw setting is restored afterwards.
		/// </summary>
		static bool SkipValue(ReadContext context)
		{
			bool raw = context.raw;
			context.raw = true;
			bool ok = ParseValue(context, typeof(object), out object _);
			context.raw = raw;
			return ok;
		}

		/// <summary>
		/// The key and value types come from the IDictionary&lt;,&gt; interface, or default to
		/// string and object. An interface or abstract target is built as a Dictionary of those
		/// types, and Add is found by reflection.
		/// </summary>
		static bool ParseDictionary(ReadContext context, Type type, out object value)
		{
			value = null;
			Type[] keyValueTypes = DictionaryTypes(type) ?? new[] { typeof(string), typeof(object) };
			Type make = type.IsInterface || type.IsAbstract ? typeof(Dictionary<,>).MakeGenericType(keyValueTypes) : type;
			var dictionary = New(make);
			MethodInfo add = make.GetMethod("Add", keyValueTypes);
			if (dictionary == null || add == null)
			{
				return Fail(context, "Cannot create " + type);
			}

			if (!JsonUtil.ExpectChar(context, '{'))
			{
				return Fail(context, "Expected '{'");
			}

			var args = new object[2];
			if (!JsonUtil.GetChar(context, '}'))
			{
				do
				{
					string key = JsonUtil.GetTokenOrInsideString(context);
					if (key == null)
					{
						return Fail(context, "Expected key");
					}

					if (!JsonUtil.ExpectChar(context, ':'))
					{
						return false;
					}

					if (!ParseKey(key, keyValueTypes[0], out args[0]))
					{
						return Fail(context, "Bad key '" + key + "' for " + keyValueTypes[0].Name);
					}

					if (!ParseValue(context, keyValueTypes[1], out args[1]))
					{
						return false;
					}

					try
					{
						// A duplicate key makes Dictionary.Add throw; reflection wraps that
						// exception, and its inner message is reported with the key.
						add.Invoke(dictionary, args);
					}
					catch (TargetInvocationException exception)
					{
						return Fail(context, "Key '" + key + "': " + exception.InnerException?.Message);
					}
				}
				while (JsonUtil.GetChar(context, ','));
				if (!JsonUtil.ExpectChar(context, '}'))
				{
					return false;
				}
			}

			value = dictionary;
			return true;
		}

		/// <summary>
		/// Turns key text into the key type, without a ReadContext. Strings and objects keep the
		/// text. Primitives go through long for a leading minus, double when there is a dot, and
		/// ulong otherwise, so "7" for int gives 7. Id structs get their value field set. Any
		/// exception gives false.
		/// </summary>
		static bool ParseKey(string text, Type type, out object value)
		{
			value = null;
			try
			{
				if (type == typeof(string) || type == typeof(object))
				{
					value = text;
				}
				else if (type.IsEnum)
				{
					// A throwaway context keeps enum errors out of the caller's context; the
					// caller reports its own "Bad key" message.
					return ParseEnum(new ReadContext(text), type, text, out value);
				}
				else if (type.IsPrimitive)
				{
					value = Convert.ChangeType(text.StartsWith("-") ? (object)ParseLong(text) : text.Contains(".") ? (object)double.Parse(text, CultureInfo.InvariantCulture) : ParseULong(text), type, CultureInfo.InvariantCulture);
				}
				else if (ScalarField(type) is FieldInfo field)
				{
					value = Activator.CreateInstance(type);
					field.SetValue(value, Convert.ChangeType(text.StartsWith("-") ? (object)ParseLong(text) : ParseULong(text), field.FieldType, CultureInfo.InvariantCulture));
				}
				else
				{
					return false;
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// The element type comes from the collection's generic interfaces, or is object. An
		/// interface or abstract target is built as List&lt;T&gt;, and "[]" gives an empty
		/// collection.
		/// </summary>
		static bool ParseCollection(ReadContext context, Type type, out object value)
		{
			value = null;
			Type elementType = ElementType(type) ?? typeof(object);
			Type make = type.IsInterface || type.IsAbstract ? typeof(List<>).MakeGenericType(elementType) : type;
			var list = New(make);
			MethodInfo add = make.GetMethod("Add", new[] { elementType });
			if (list == null || add == null)
			{
				return Fail(context, "Cannot create " + type);
			}

			if (!JsonUtil.ExpectChar(context, '['))
			{
				return false;
			}

			var args = new object[1];
			if (!JsonUtil.GetChar(context, ']'))
			{
				do
				{
					if (!ParseValue(context, elementType, out args[0]))
					{
						return false;
					}

					// The return value of Add is ignored, so a set silently drops duplicate
					// elements.
					add.Invoke(list, args);
				}
				while (JsonUtil.GetChar(context, ','));
				if (!JsonUtil.ExpectChar(context, ']'))
				{
					return false;
				}
			}

			value = list;
			return true;
		}

		/// <summary>
		/// Reads the leading "$type" and "$version" keys in any order, creates the instance, then
		/// sets the fields named in the text. Unknown keys and delegate or pointer fields are
		/// skipped, and fields missing from the text keep their constructed values.
		/// OnAfterJsonDeserialize runs once all fields are set.
		/// </summary>
		static bool ParseObject(ReadContext context, Type type, out object value)
		{
			value = null;
			if (!JsonUtil.ExpectChar(context, '{'))
			{
				return false;
			}

			Type actual = type;
			// Only quoted keys are checked here; the first ordinary key is restored for the field
			// loop, and an unquoted key ends the check at once.
			while (PeekChar(context, '"') || PeekChar(context, '\''))
			{
				int position = context.pos, line = context.line, lineStart = context.lineStart;
				string key = JsonUtil.GetString(context);
				if (key != TypeKey && key != VersionKey)
				{
					context.pos = position;
					context.line = line;
					context.lineStart = lineStart;
					break;
				}

				if (!JsonUtil.ExpectChar(context, ':'))
				{
					return false;
				}

				if (key == VersionKey)
				{
					if (!SkipValue(context))
					{
						return false;
					}
				}
				else
				{
					string name = JsonUtil.GetString(context);
					actual = FindType(name);
					// The named type must exist and fit the declared type: a "$type" of a class
					// outside the declared hierarchy fails.
					if (actual == null || !type.IsAssignableFrom(actual))
					{
						return Fail(context, "Unknown or unfitting " + TypeKey + " '" + name + "' for " + type);
					}
				}

				// The comma is optional here, so an object that holds only "$type" still reaches
				// the closing brace.
				JsonUtil.GetChar(context, ',');
			}

			// An abstract, interface or object target can only be built when "$type" named a
			// concrete type.
			if (actual.IsAbstract || actual.IsInterface || actual == typeof(object))
			{
				return Fail(context, "Missing " + TypeKey + " for " + type);
			}

			object instance = New(actual);
			if (instance == null)
			{
				return Fail(context, "Cannot create " + actual);
			}

			var fields = Reflection.GetFieldInfo(actual);
			if (!JsonUtil.GetChar(context, '}'))
			{
				do
				{
					string key = JsonUtil.GetTokenOrInsideString(context);
					if (key == null)
					{
						return Fail(context, "Expected field name in " + actual.Name);
					}

					if (!JsonUtil.ExpectChar(context, ':'))
					{
						return false;
					}

					// A failed field parse appends " (field Type.name)" to the error, so nested
					// failures read inner-first, for example "(field Inner.x) (field
					// Outer.inner)".
					if (fields.TryGetValue(key, out Reflection.ExFieldInfo field) && !Skip(field.Field.FieldType))
					{
						if (!ParseValue(context, field.Field.FieldType, out object fieldValue))
						{
							context.error += " (field " + actual.Name + "." + key + ")";
							return false;
						}

						field.Field.SetValue(instance, fieldValue);
					}
					else if (!SkipValue(context))
					{
						return false;
					}
				}
				while (JsonUtil.GetChar(context, ','));
				if (!JsonUtil.ExpectChar(context, '}'))
				{
					return false;
				}
			}

			(instance as IJsonSerializeReceiver)?.OnAfterJsonDeserialize(context.options.flags);
			value = instance;
			return true;
		}

		/// <summary>The parameterless constructor (non-public too); a class without one is made blank, as the engine's serializer does.</summary>
		static object New(Type type)
		{
			// The second argument allows non-public parameterless constructors.
			try
			{
				return Activator.CreateInstance(type, true);
			}
			catch (MissingMethodException)
			{
				// The fallback object has every field zeroed: no constructor runs and no field
				// initializers are applied.
				return type.IsAbstract || type.IsInterface ? null : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
			}
		}

		static bool PeekChar(ReadContext context, char character)
		{
			JsonUtil.SkipWhitespace(context);
			return context.pos < context.jsonStr.Length && context.jsonStr[context.pos] == character;
		}

		/// <summary>
		/// Names map to types, and null results are cached too, so an unknown name is searched only
		/// once.
		/// </summary>
		static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

		static Type FindType(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}

			lock (types)
			{
				if (types.TryGetValue(name, out Type type))
				{
					return type;
				}

				// Type.GetType finds an unqualified name only in the calling assembly and the core
				// library, so every loaded assembly is searched next, and the first match wins.
				type = Type.GetType(name);
				if (type == null)
				{
					foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
					{
						if ((type = assembly.GetType(name)) != null)
						{
							break;
						}
					}
				}

				return types[name] = type;
			}
		}

		static Type[] DictionaryTypes(Type type)
		{
			// Returns the key and value types when the type is IDictionary<,> or implements it,
			// and null otherwise.
			Type dictionary = IsGeneric(type, typeof(IDictionary<,>)) ? type : Reflection.HasGenericInterface(type, typeof(IDictionary<,>));
			return dictionary?.GetGenericArguments();
		}

		/// <summary>
		/// Strings are never collections. The generic collection interfaces listed below count
		/// directly, while concrete types count only when they implement ICollection&lt;&gt;.
		/// </summary>
		static Type ElementType(Type type)
		{
			if (type == typeof(string))
			{
				return null;
			}

			if (IsGeneric(type, typeof(IEnumerable<>)) || IsGeneric(type, typeof(IList<>)) || IsGeneric(type, typeof(ICollection<>)) || IsGeneric(type, typeof(IReadOnlyList<>)) || IsGeneric(type, typeof(IReadOnlyCollection<>)) || IsGeneric(type, typeof(ISet<>)))
			{
				return type.GetGenericArguments()[0];
			}

			return Reflection.HasGenericInterface(type, typeof(ICollection<>))?.GetGenericArguments()[0];
		}

		static bool IsGeneric(Type type, Type definition) => type.IsGenericType && type.GetGenericTypeDefinition() == definition;

		/// <summary>
		/// Delegates, pointers and IntPtr fields are neither read nor written.
		/// </summary>
		static bool Skip(Type type) => typeof(Delegate).IsAssignableFrom(type) || type.IsPointer || type == typeof(IntPtr);

		/// <summary>Id structs such as DBID, GUID and IID (one integer field named value) are read and written as a string of that number.</summary>
		static readonly Dictionary<Type, FieldInfo> scalars = new Dictionary<Type, FieldInfo>();

		/// <summary>
		/// Only structs qualify, never primitives or enums. The result is cached per type,
		/// including null.
		/// </summary>
		static FieldInfo ScalarField(Type type)
		{
			if (!type.IsValueType || type.IsPrimitive || type.IsEnum)
			{
				return null;
			}

			lock (scalars)
			{
				if (scalars.TryGetValue(type, out FieldInfo field))
				{
					return field;
				}

				var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				// The struct must have exactly one instance field of any visibility, named value,
				// of an integer-like primitive; bool, float and double do not qualify.
				field = fields.Length == 1 && fields[0].Name == "value" && fields[0].FieldType.IsPrimitive && fields[0].FieldType != typeof(bool) && fields[0].FieldType != typeof(float) && fields[0].FieldType != typeof(double) ? fields[0] : null;
				return scalars[type] = field;
			}
		}

		// ---------------------------------------------------------------- write

		public static string Write(object obj, OptionFlags flags = OptionFlags.None)
		{
			var context = new WriteContext(flags);
			// The declared type decides whether "$type" is written. A null, a value type, or a
			// class that derives directly from object is declared as itself, so no "$type"
			// appears; a deeper subclass is declared as object, so class B : A is written with
			// "$type" set to B's full name.
			Type declared = obj == null || obj.GetType().BaseType == typeof(object) || obj.GetType().IsValueType ? obj?.GetType() : typeof(object);
			if (!WriteValue(context, obj, declared ?? typeof(object), (flags & OptionFlags.WriteVersion) != 0))
			{
				// Failures are logged and return null rather than partial text.
				XDebug.LogWarning("Json.Write failed for {0}: {1}", obj, context.Error);
				return null;
			}

			return context.strb.ToString();
		}

		/// <summary>
		/// A null element type declares plain IEnumerable, so objects in the list are written with
		/// "$type".
		/// </summary>
		public static bool WriteList(WriteContext context, IEnumerable list, Type elementType) => WriteValue(context, list, elementType == null ? typeof(IEnumerable) : typeof(IEnumerable<>).MakeGenericType(elementType));

		public static bool WriteGenericDictionary(WriteContext context, IDictionary dictionary, Type keyType, Type valueType) => WriteValue(context, dictionary, typeof(IDictionary<,>).MakeGenericType(keyType, valueType));

		static void Separator(WriteContext context)
		{
			context.strb.Append(',');
			if ((context.options.flags & OptionFlags.NewLineSeparator) != 0)
			{
				context.strb.Append('\n');
			}
		}

		static void WriteString(StringBuilder builder, string text)
		{
			builder.Append('"');
			foreach (char character in text)
			{
				switch (character)
				{
					case '"':
						builder.Append("\\\"");
						break;
					case '\\':
						builder.Append("\\\\");
						break;
					case '\n':
						builder.Append("\\n");
						break;
					case '\r':
						builder.Append("\\r");
						break;
					case '\t':
						builder.Append("\\t");
						break;
					case '\b':
						builder.Append("\\b");
						break;
					case '\f':
						builder.Append("\\f");
						break;
					default:
						if (character < ' ')
						{
							builder.Append("\\u").Append(((int)character).ToString("x4"));
						}
						else
						{
							builder.Append(character);
						}

						break;
				}
			}

			builder.Append('"');
		}

		static string EnumText(object value, OptionFlags flags)
		{
			// Without WriteEnumsAsStrings the underlying number is written, so a member with value
			// 3 is written as 3.
			if ((flags & OptionFlags.WriteEnumsAsStrings) == 0)
			{
				return Convert.ToString(Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())), CultureInfo.InvariantCulture);
			}

			string text = value.ToString();
			// Flag combinations print as "A, B" and are rewritten as "A|B", which ParseEnum splits
			// again.
			return text.Contains(", ") ? text.Replace(", ", "|") : text;
		}

		static string KeyText(object key, OptionFlags flags)
		{
			if (key is string text)
			{
				return text;
			}

			// Enum keys are always written as names, whatever the flags say.
			if (key is Enum)
			{
				return EnumText(key, flags | OptionFlags.WriteEnumsAsStrings);
			}

			if (key is IFormattable formattable)
			{
				// The invariant culture keeps keys such as 1.5 from being written with a local
				// decimal comma.
				return formattable.ToString(null, CultureInfo.InvariantCulture);
			}

			return key.ToString();
		}

		/// <summary>
		/// Checks run from the most specific type to the least: custom, string, bool, enum, float
		/// and double in round-trip form, char as a one-character string, other primitives and
		/// decimal, dates, id structs, dictionaries, collections, and finally plain objects.
		/// </summary>
		static bool WriteValue(WriteContext context, object value, Type declared, bool version = false)
		{
			var builder = context.strb;
			if (value == null)
			{
				builder.Append("null");
				return true;
			}

			Type type = value.GetType();
			if (value is IJsonCustomSerialize custom)
			{
				// A failing custom writer keeps its own error message when it set one; otherwise a
				// generic message is stored.
				if (custom.Write(context))
				{
					return true;
				}

				if (context.Error == null)
				{
					context.Error = "Failed to write " + type;
				}

				return false;
			}

			if (value is string text)
			{
				WriteString(builder, text);
				return true;
			}

			if (value is bool boolean)
			{
				builder.Append(boolean ? "true" : "false");
				return true;
			}

			if (value is Enum)
			{
				string name = EnumText(value, context.options.flags);
				if ((context.options.flags & OptionFlags.WriteEnumsAsStrings) != 0)
				{
					WriteString(builder, name);
				}
				else
				{
					builder.Append(name);
				}

				return true;
			}

			// The "R" format round-trips, so reading the number back gives the same float or
			// double.
			if (value is float single)
			{
				builder.Append(single.ToString("R", CultureInfo.InvariantCulture));
				return true;
			}

			if (value is double number)
			{
				builder.Append(number.ToString("R", CultureInfo.InvariantCulture));
				return true;
			}

			if (value is char character)
			{
				WriteString(builder, character.ToString());
				return true;
			}

			if (type.IsPrimitive || value is decimal)
			{
				builder.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
				return true;
			}

			if (value is DateTime date)
			{
				WriteString(builder, date.ToString("o", CultureInfo.InvariantCulture));
				return true;
			}

			if (value is TimeSpan span)
			{
				WriteString(builder, span.ToString("c", CultureInfo.InvariantCulture));
				return true;
			}

			Type underlyingDeclared = Nullable.GetUnderlyingType(declared) ?? declared;
			// An id struct is written as a quoted number, for example "42", only where its
			// declared type, or its Nullable, matches. Under an object declaration it is written
			// as an object with "$type".
			if (underlyingDeclared == type && ScalarField(type) is FieldInfo scalar)
			{
				WriteString(builder, KeyText(scalar.GetValue(value), context.options.flags));
				return true;
			}

			// Dictionaries are tested before collections; values are declared by the generic value
			// type, or as object when there is none.
			if (value is IDictionary dictionary)
			{
				Type[] keyValueTypes = DictionaryTypes(type);
				builder.Append('{');
				bool first = true;
				foreach (DictionaryEntry entry in dictionary)
				{
					if (!first)
					{
						Separator(context);
					}

					first = false;
					WriteString(builder, KeyText(entry.Key, context.options.flags));
					builder.Append(':');
					if (!WriteValue(context, entry.Value, keyValueTypes?[1] ?? typeof(object)))
					{
						return false;
					}
				}

				builder.Append('}');
				return true;
			}

			// Only arrays, ICollections and types with a generic element type are written as
			// arrays; any other enumerable is written as an object.
			if (value is IEnumerable list && (type.IsArray || value is ICollection || ElementType(type) != null))
			{
				Type elementType = type.IsArray ? type.GetElementType() : ElementType(type) ?? typeof(object);
				builder.Append('[');
				bool first = true;
				foreach (object item in list)
				{
					if (!first)
					{
						Separator(context);
					}

					first = false;
					if (!WriteValue(context, item, elementType))
					{
						return false;
					}
				}

				builder.Append(']');
				return true;
			}

			// "$type" is written when the runtime type differs from the declared type after
			// Nullable is removed. The version flag only arrives from Write's top-level call.
			return WriteObject(context, value, type != underlyingDeclared, version);
		}

		/// <summary>
		/// OnBeforeJsonSerialize runs before any output is written. "$version" comes first, then
		/// "$type", then the fields, with commas placed only between entries.
		/// </summary>
		static bool WriteObject(WriteContext context, object value, bool writeType, bool version)
		{
			var builder = context.strb;
			var flags = context.options.flags;
			(value as IJsonSerializeReceiver)?.OnBeforeJsonSerialize(flags);
			Type type = value.GetType();
			builder.Append('{');
			bool first = true;
			if (version)
			{
				WriteString(builder, VersionKey);
				builder.Append(':').Append(XVersion.Current);
				first = false;
			}

			if (writeType)
			{
				if (!first)
				{
					Separator(context);
				}

				WriteString(builder, TypeKey);
				builder.Append(':');
				WriteString(builder, type.FullName);
				first = false;
			}

			foreach (var field in Reflection.GetFieldInfo(type).Values)
			{
				// Obsolete fields and delegate or pointer fields are always left out, whatever the
				// flags.
				if (field.Obsolete || Skip(field.Field.FieldType))
				{
					continue;
				}

				if ((flags & OptionFlags.Persistence) != 0 && field.DoNotPersist)
				{
					continue;
				}

				if ((flags & OptionFlags.Transmit) != 0 && field.DoNotTransmit)
				{
					continue;
				}

				object fieldValue = field.Field.GetValue(value);
				// An OmitIfDefault field whose value equals its default is left out entirely, key
				// included.
				if (field.OmitIfDefault && Equals(fieldValue, field.DefaultValue))
				{
					continue;
				}

				if (!first)
				{
					Separator(context);
				}

				first = false;
				WriteString(builder, field.Field.Name);
				builder.Append(':');
				// Password fields holding a string are written as asterisks unless DoNotMask is
				// set; a null password is written as null.
				if (field.PasswordField && fieldValue is string && (flags & OptionFlags.DoNotMask) == 0)
				{
					WriteString(builder, "********");
					continue;
				}

				if (!WriteValue(context, fieldValue, field.Field.FieldType))
				{
					// The field path is appended as the failure unwinds, so the message names each
					// object on the way to the bad value.
					context.Error = (context.Error ?? "") + " (field " + type.Name + "." + field.Field.Name + ")";
					return false;
				}
			}

			builder.Append('}');
			return true;
		}
	}
}

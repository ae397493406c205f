using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace BrisaTec.Util {
	/// <summary>
	/// Reflection-based JSON for the game's own objects: public fields and [SerializeToJson] ones (Reflection.GetFieldInfo),
	/// enums by name ("A|B" for flags), "$type" (full type name) where the runtime type differs from the declared one,
	/// "$version" (XVersion.Current) at the top when WriteVersion is set; PerformVersioning runs XVersion's conversions.
	/// </summary>
	public static class Json {
		[Flags]
		public enum OptionFlags { None = 0, PerformVersioning = 1, WriteEnumsAsStrings = 2, DoNotMask = 4, WriteVersion = 8, Persistence = 16, Transmit = 32, NewLineSeparator = 64 }

		public struct Options { public OptionFlags flags; }

		public class ReadContext {
			public string jsonStr;
			public int pos, line = 1, lineStart;
			public string error;
			public Options options;
			internal bool raw; // generic objects only: "$type" stays a plain key (versioning works on this form)
			public ReadContext(string json, OptionFlags flags = OptionFlags.None, int pos = 0) {
				jsonStr = json ?? ""; this.pos = pos; options.flags = flags;
				if (pos == 0 && jsonStr.Length > 0 && jsonStr[0] == '\uFEFF') this.pos = lineStart = 1;
			}
			public string GetString() => JsonUtil.GetString(this);
		}

		public class WriteContext {
			public StringBuilder strb = new StringBuilder();
			public Options options;
			public string Error;
			public WriteContext(OptionFlags flags = OptionFlags.None) { options.flags = flags; }
		}

		public const string TypeKey = "$type", VersionKey = "$version";

		// ---------------------------------------------------------------- resources
		public static T FromJsonResouceFile<T>(string name, bool versionThrow = false, OptionFlags options = OptionFlags.None) {
			string dir = Path.Combine(AppContext.BaseDirectory, "Resources");
			string path = Path.Combine(dir, "GameData", name + ".json");
			if (!File.Exists(path)) path = Path.Combine(dir, name + ".json");
			string error;
			if (!File.Exists(path)) error = "Json resource not found: " + name;
			else if (Parse(File.ReadAllText(path), out T obj, out error, options)) return obj;
			else error = "Json resource " + name + ": " + error;
			if (versionThrow) throw new InvalidDataException(error);
			XDebug.LogWarning(error);
			return default(T);
		}

		public static T FromJsonResouceFile<T>(string name, OptionFlags flags, bool throwExceptionIfNotFound) => FromJsonResouceFile<T>(name, throwExceptionIfNotFound, flags);

		// ---------------------------------------------------------------- parse
		public static bool Parse<T>(string json, out T obj, OptionFlags flags = OptionFlags.None) => Parse(json, out obj, out string _, flags);

		public static bool Parse<T>(string json, out T obj, out string error, OptionFlags flags = OptionFlags.None) {
			int pos = 0;
			return Parse(json, ref pos, out obj, out error, flags);
		}

		public static bool Parse<T>(string json, ref int pos, out T obj, out string error, OptionFlags flags = OptionFlags.None) {
			bool ok = Parse(json, ref pos, typeof(T), flags, out object o, out error);
			obj = ok && o is T t ? t : default(T);
			return ok;
		}

		public static bool Parse(string json, Type type, OptionFlags flags, out object obj, out string error) {
			int pos = 0;
			return Parse(json, ref pos, type, flags, out obj, out error);
		}

		static bool Parse(string json, ref int pos, Type type, OptionFlags flags, out object obj, out string error) {
			obj = null;
			if (json == null) { error = "Json text is null"; return false; }
			var c = new ReadContext(json, flags, pos);
			if ((flags & OptionFlags.PerformVersioning) != 0 && XVersion.HasVersioning(type)) {
				int start = c.pos;
				c.raw = true;
				if (!ParseValue(c, typeof(object), out object raw)) { error = c.error; return false; }
				c.raw = false;
				if (raw is Dictionary<string, object> data) {
					int version;
					try { version = DataVersion(data); } catch (Exception e) { error = "Bad " + VersionKey + ": " + e.Message; return false; }
					if (version < XVersion.Current) {
						pos = c.pos;
						data.Remove(VersionKey);
						return XVersion.PerformVersioning(version, type, data, out obj, out error);
					}
				}
				c = new ReadContext(json, flags, start);
			}
			bool ok = ParseValue(c, type, out obj);
			error = c.error;
			pos = c.pos;
			return ok;
		}

		static int DataVersion(Dictionary<string, object> data) =>
			data.TryGetValue(VersionKey, out object v) && v != null ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : XVersion.Current;

		/// <summary>The "$version" of a document; XVersion.Current when it has none, XVersion.Invalid when it is malformed.</summary>
		public static int ParseVersion(string json, out string error, OptionFlags flags = OptionFlags.None) {
			var c = new ReadContext(json, flags) { raw = true };
			if (!ParseValue(c, typeof(object), out object raw)) { error = c.error; return XVersion.Invalid; }
			error = null;
			try { return raw is Dictionary<string, object> d ? DataVersion(d) : XVersion.Current; }
			catch (Exception e) { error = "Bad " + VersionKey + ": " + e.Message; return XVersion.Invalid; }
		}

		public static bool TryGetValue<T>(Dictionary<string, object> data, string key, out T value, out string error) {
			value = default(T);
			error = null;
			if (data == null || !data.TryGetValue(key, out object o)) { error = "Missing key: " + key; return false; }
			if (o is T t) { value = t; return true; }
			try {
				if (o != null && typeof(T).IsPrimitive && o.GetType().IsPrimitive) { value = (T)Convert.ChangeType(o, typeof(T), CultureInfo.InvariantCulture); return true; }
			} catch (Exception) { }
			error = string.Format("Key {0} holds {1}, not {2}", key, o == null ? "null" : o.GetType().Name, typeof(T).Name);
			return false;
		}

		public static bool ParseArray(ReadContext context, Type type, out object obj) => ParseValue(context, type, out obj);
		public static bool ParseGenericDictionary(ReadContext context, Type type, Type declaredType, out object obj) => ParseValue(context, type ?? declaredType, out obj);

		static bool Fail(ReadContext c, string what) {
			if (c.error == null) c.error = what + " " + JsonUtil.GetErrorLine(c);
			return false;
		}

		static bool IsNull(ReadContext c) {
			if (!JsonUtil.PeekToken(c, "null")) return false;
			return JsonUtil.GetToken(c, "null");
		}

		static bool ParseValue(ReadContext c, Type t, out object v) {
			v = null;
			JsonUtil.SkipWhitespace(c);
			if (c.pos >= c.jsonStr.Length) return Fail(c, "Unexpected end of text");
			Type u = Nullable.GetUnderlyingType(t);
			if (u != null) { if (IsNull(c)) return true; t = u; }
			if (typeof(IJsonCustomSerialize).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract) {
				if (!t.IsValueType && IsNull(c)) return true;
				var custom = (IJsonCustomSerialize)New(t);
				if (custom == null || !custom.Parse(c)) return Fail(c, "Failed to parse " + t);
				v = custom;
				return true;
			}
			if (IsNull(c)) { if (t.IsValueType) v = Activator.CreateInstance(t); return true; }
			char ch = c.jsonStr[c.pos];
			if (t == typeof(object)) {
				if (ch == '{') return !c.raw && PeekTypeKey(c) ? ParseObject(c, t, out v) : ParseDictionary(c, typeof(Dictionary<string, object>), out v);
				if (ch == '[') return ParseCollection(c, typeof(List<object>), out v);
				if (ch == '"' || ch == '\'') return (v = JsonUtil.GetString(c)) != null || Fail(c, "Bad string");
				string tok = NumberToken(c);
				if (tok == "true" || tok == "false") { v = tok == "true"; return true; }
				return ParseNumber(c, tok, out v) || Fail(c, "Unexpected value '" + tok + "'");
			}
			if (t == typeof(string)) {
				if (ch == '"' || ch == '\'') return (v = JsonUtil.GetString(c)) != null || Fail(c, "Bad string");
				v = NumberToken(c);
				return v != null || Fail(c, "Expected string");
			}
			if (t.IsEnum) return ParseEnum(c, t, JsonUtil.GetTokenOrInsideString(c), out v);
			if (t == typeof(bool)) {
				string s = JsonUtil.GetTokenOrInsideString(c);
				if (bool.TryParse(s, out bool b)) { v = b; return true; }
				return Fail(c, "Expected true or false");
			}
			if (t.IsPrimitive || t == typeof(decimal)) {
				string s = ch == '"' || ch == '\'' ? JsonUtil.GetString(c) : NumberToken(c);
				try {
					if (t == typeof(char)) { v = s[0]; return true; }
					if (t == typeof(float) || t == typeof(double) || t == typeof(decimal)) v = Convert.ChangeType(double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture);
					else if (s.StartsWith("-")) v = Convert.ChangeType(ParseLong(s), t, CultureInfo.InvariantCulture);
					else v = Convert.ChangeType(ParseULong(s), t, CultureInfo.InvariantCulture);
					return true;
				} catch (Exception) { return Fail(c, "Expected " + t.Name + " value"); }
			}
			if (t == typeof(DateTime) || t == typeof(TimeSpan)) {
				string s = JsonUtil.GetTokenOrInsideString(c);
				if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks)) v = t == typeof(DateTime) ? (object)new DateTime(ticks, DateTimeKind.Utc) : new TimeSpan(ticks);
				else if (t == typeof(DateTime) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d)) v = d;
				else if (t == typeof(TimeSpan) && TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out TimeSpan ts)) v = ts;
				else return Fail(c, "Expected " + t.Name);
				return true;
			}
			FieldInfo scalar = ScalarField(t);
			if (scalar != null && ch != '{') {
				string s = ch == '"' || ch == '\'' ? JsonUtil.GetString(c) : NumberToken(c);
				if (!ParseKey(s, t, out v)) return Fail(c, "Expected " + t.Name + " value");
				return true;
			}
			if (t.IsArray) {
				if (!ParseCollection(c, typeof(List<>).MakeGenericType(t.GetElementType()), out object list)) return false;
				var src = (IList)list;
				var arr = Array.CreateInstance(t.GetElementType(), src.Count);
				src.CopyTo(arr, 0);
				v = arr;
				return true;
			}
			if (DictionaryTypes(t) != null) return ParseDictionary(c, t, out v);
			if (ElementType(t) != null) return ParseCollection(c, t, out v);
			return ParseObject(c, t, out v);
		}

		static string NumberToken(ReadContext c) {
			JsonUtil.SkipWhitespace(c);
			int start = c.pos;
			while (c.pos < c.jsonStr.Length && (char.IsLetterOrDigit(c.jsonStr[c.pos]) || "+-.".IndexOf(c.jsonStr[c.pos]) >= 0)) c.pos++;
			return c.pos == start ? null : c.jsonStr.Substring(start, c.pos - start);
		}

		static long ParseLong(string s) => s.StartsWith("-0x") ? -(long)ParseULong(s.Substring(1)) : long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
		static ulong ParseULong(string s) => XString.TryParse(s, CultureInfo.InvariantCulture, out ulong u) ? u : throw new FormatException("Expected an unsigned number: " + s);

		/// <summary>Generic numbers: int when it fits, else long or ulong; with a fraction or exponent, float.</summary>
		static bool ParseNumber(ReadContext c, string tok, out object v) {
			v = null;
			if (tok == null) return false;
			if (tok.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 && !tok.StartsWith("0x") && !tok.StartsWith("-0x")) {
				if (!double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return false;
				v = (float)d;
				return true;
			}
			try {
				if (tok.StartsWith("-")) { long l = ParseLong(tok); v = l >= int.MinValue ? (object)(int)l : l; }
				else { ulong ul = ParseULong(tok); v = ul <= int.MaxValue ? (object)(int)ul : ul <= long.MaxValue ? (object)(long)ul : ul; }
				return true;
			} catch (Exception) { return false; }
		}

		static bool ParseEnum(ReadContext c, Type t, string s, out object v) {
			v = null;
			if (s == null) return Fail(c, "Expected " + t.Name + " value");
			if (s.Length > 0 && (char.IsDigit(s[0]) || s[0] == '-')) {
				try { v = Enum.ToObject(t, s[0] == '-' ? (object)ParseLong(s) : ParseULong(s)); return true; }
				catch (Exception) { return Fail(c, "Bad " + t.Name + " value " + s); }
			}
			ulong bits = 0;
			foreach (string part in s.Split('|', ',')) {
				string name = part.Trim();
				if (name.Length == 0) continue;
				try { bits |= Convert.ToUInt64(Enum.Parse(t, name, true)) ; }
				catch (OverflowException) { bits |= (ulong)Convert.ToInt64(Enum.Parse(t, name, true)); }
				catch (Exception) { return Fail(c, "Unrecognized " + t.Name + " value '" + name + "'"); }
			}
			v = Enum.ToObject(t, bits);
			return true;
		}

		/// <summary>True when the object at pos starts with "$type" (after an optional "$version").</summary>
		static bool PeekTypeKey(ReadContext c) {
			int p = c.pos, l = c.line, ls = c.lineStart;
			string err = c.error;
			c.pos++;
			string key = JsonUtil.GetString(c);
			if (key == VersionKey && JsonUtil.GetChar(c, ':') && SkipValue(c) && JsonUtil.GetChar(c, ',')) key = JsonUtil.GetString(c);
			c.pos = p; c.line = l; c.lineStart = ls; c.error = err;
			return key == TypeKey;
		}

		static bool SkipValue(ReadContext c) {
			bool raw = c.raw;
			c.raw = true;
			bool ok = ParseValue(c, typeof(object), out object _);
			c.raw = raw;
			return ok;
		}

		static bool ParseDictionary(ReadContext c, Type t, out object v) {
			v = null;
			Type[] kv = DictionaryTypes(t) ?? new[] { typeof(string), typeof(object) };
			Type make = t.IsInterface || t.IsAbstract ? typeof(Dictionary<,>).MakeGenericType(kv) : t;
			var dict = New(make);
			MethodInfo add = make.GetMethod("Add", kv);
			if (dict == null || add == null) return Fail(c, "Cannot create " + t);
			if (!JsonUtil.ExpectChar(c, '{')) return Fail(c, "Expected '{'");
			var args = new object[2];
			if (!JsonUtil.GetChar(c, '}')) {
				do {
					string key = JsonUtil.GetTokenOrInsideString(c);
					if (key == null) return Fail(c, "Expected key");
					if (!JsonUtil.ExpectChar(c, ':')) return false;
					if (!ParseKey(key, kv[0], out args[0])) return Fail(c, "Bad key '" + key + "' for " + kv[0].Name);
					if (!ParseValue(c, kv[1], out args[1])) return false;
					try { add.Invoke(dict, args); }
					catch (TargetInvocationException e) { return Fail(c, "Key '" + key + "': " + e.InnerException?.Message); }
				} while (JsonUtil.GetChar(c, ','));
				if (!JsonUtil.ExpectChar(c, '}')) return false;
			}
			v = dict;
			return true;
		}

		static bool ParseKey(string s, Type t, out object v) {
			v = null;
			try {
				if (t == typeof(string) || t == typeof(object)) v = s;
				else if (t.IsEnum) return ParseEnum(new ReadContext(s), t, s, out v);
				else if (t.IsPrimitive) v = Convert.ChangeType(s.StartsWith("-") ? (object)ParseLong(s) : s.Contains(".") ? (object)double.Parse(s, CultureInfo.InvariantCulture) : ParseULong(s), t, CultureInfo.InvariantCulture);
				else if (ScalarField(t) is FieldInfo f) {
					v = Activator.CreateInstance(t);
					f.SetValue(v, Convert.ChangeType(s.StartsWith("-") ? (object)ParseLong(s) : ParseULong(s), f.FieldType, CultureInfo.InvariantCulture));
				}
				else return false;
				return true;
			} catch (Exception) { return false; }
		}

		static bool ParseCollection(ReadContext c, Type t, out object v) {
			v = null;
			Type e = ElementType(t) ?? typeof(object);
			Type make = t.IsInterface || t.IsAbstract ? typeof(List<>).MakeGenericType(e) : t;
			var list = New(make);
			MethodInfo add = make.GetMethod("Add", new[] { e });
			if (list == null || add == null) return Fail(c, "Cannot create " + t);
			if (!JsonUtil.ExpectChar(c, '[')) return false;
			var args = new object[1];
			if (!JsonUtil.GetChar(c, ']')) {
				do {
					if (!ParseValue(c, e, out args[0])) return false;
					add.Invoke(list, args);
				} while (JsonUtil.GetChar(c, ','));
				if (!JsonUtil.ExpectChar(c, ']')) return false;
			}
			v = list;
			return true;
		}

		static bool ParseObject(ReadContext c, Type t, out object v) {
			v = null;
			if (!JsonUtil.ExpectChar(c, '{')) return false;
			Type actual = t;
			while (PeekChar(c, '"') || PeekChar(c, '\'')) {
				int p = c.pos, l = c.line, ls = c.lineStart;
				string key = JsonUtil.GetString(c);
				if (key != TypeKey && key != VersionKey) { c.pos = p; c.line = l; c.lineStart = ls; break; }
				if (!JsonUtil.ExpectChar(c, ':')) return false;
				if (key == VersionKey) { if (!SkipValue(c)) return false; }
				else {
					string name = JsonUtil.GetString(c);
					actual = FindType(name);
					if (actual == null || !t.IsAssignableFrom(actual)) return Fail(c, "Unknown or unfitting " + TypeKey + " '" + name + "' for " + t);
				}
				JsonUtil.GetChar(c, ',');
			}
			if (actual.IsAbstract || actual.IsInterface || actual == typeof(object)) return Fail(c, "Missing " + TypeKey + " for " + t);
			object obj = New(actual);
			if (obj == null) return Fail(c, "Cannot create " + actual);
			var fields = Reflection.GetFieldInfo(actual);
			if (!JsonUtil.GetChar(c, '}')) {
				do {
					string key = JsonUtil.GetTokenOrInsideString(c);
					if (key == null) return Fail(c, "Expected field name in " + actual.Name);
					if (!JsonUtil.ExpectChar(c, ':')) return false;
					if (fields.TryGetValue(key, out Reflection.ExFieldInfo fi) && !Skip(fi.Field.FieldType)) {
						if (!ParseValue(c, fi.Field.FieldType, out object fv)) { c.error += " (field " + actual.Name + "." + key + ")"; return false; }
						fi.Field.SetValue(obj, fv);
					}
					else if (!SkipValue(c)) return false;
				} while (JsonUtil.GetChar(c, ','));
				if (!JsonUtil.ExpectChar(c, '}')) return false;
			}
			(obj as IJsonSerializeReceiver)?.OnAfterJsonDeserialize(c.options.flags);
			v = obj;
			return true;
		}

		/// <summary>The parameterless constructor (non-public too); a class without one is made blank, as the engine's serializer does.</summary>
		static object New(Type t) {
			try { return Activator.CreateInstance(t, true); }
			catch (MissingMethodException) { return t.IsAbstract || t.IsInterface ? null : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
		}

		static bool PeekChar(ReadContext c, char ch) { JsonUtil.SkipWhitespace(c); return c.pos < c.jsonStr.Length && c.jsonStr[c.pos] == ch; }

		static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
		static Type FindType(string name) {
			if (string.IsNullOrEmpty(name)) return null;
			lock (types) {
				if (types.TryGetValue(name, out Type t)) return t;
				t = Type.GetType(name);
				if (t == null)
					foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
						if ((t = a.GetType(name)) != null) break;
				return types[name] = t;
			}
		}

		static Type[] DictionaryTypes(Type t) {
			Type d = IsGeneric(t, typeof(IDictionary<,>)) ? t : Reflection.HasGenericInterface(t, typeof(IDictionary<,>));
			return d?.GetGenericArguments();
		}

		static Type ElementType(Type t) {
			if (t == typeof(string)) return null;
			if (IsGeneric(t, typeof(IEnumerable<>)) || IsGeneric(t, typeof(IList<>)) || IsGeneric(t, typeof(ICollection<>)) || IsGeneric(t, typeof(IReadOnlyList<>)) || IsGeneric(t, typeof(IReadOnlyCollection<>)) || IsGeneric(t, typeof(ISet<>)))
				return t.GetGenericArguments()[0];
			return Reflection.HasGenericInterface(t, typeof(ICollection<>))?.GetGenericArguments()[0];
		}

		static bool IsGeneric(Type t, Type def) => t.IsGenericType && t.GetGenericTypeDefinition() == def;
		static bool Skip(Type t) => typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t == typeof(IntPtr);

		/// <summary>Id structs such as DBID, GUID and IID (one integer field named value) are read and written as a string of that number.</summary>
		static readonly Dictionary<Type, FieldInfo> scalars = new Dictionary<Type, FieldInfo>();
		static FieldInfo ScalarField(Type t) {
			if (!t.IsValueType || t.IsPrimitive || t.IsEnum) return null;
			lock (scalars) {
				if (scalars.TryGetValue(t, out FieldInfo f)) return f;
				var fs = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				f = fs.Length == 1 && fs[0].Name == "value" && fs[0].FieldType.IsPrimitive && fs[0].FieldType != typeof(bool) && fs[0].FieldType != typeof(float) && fs[0].FieldType != typeof(double) ? fs[0] : null;
				return scalars[t] = f;
			}
		}

		// ---------------------------------------------------------------- write
		public static string Write(object obj, OptionFlags flags = OptionFlags.None) {
			var c = new WriteContext(flags);
			Type declared = obj == null || obj.GetType().BaseType == typeof(object) || obj.GetType().IsValueType ? obj?.GetType() : typeof(object);
			if (!WriteValue(c, obj, declared ?? typeof(object), (flags & OptionFlags.WriteVersion) != 0)) {
				XDebug.LogWarning("Json.Write failed for {0}: {1}", obj, c.Error);
				return null;
			}
			return c.strb.ToString();
		}

		public static bool WriteList(WriteContext context, IEnumerable list, Type elementType) => WriteValue(context, list, elementType == null ? typeof(IEnumerable) : typeof(IEnumerable<>).MakeGenericType(elementType));

		public static bool WriteGenericDictionary(WriteContext context, IDictionary dict, Type keyType, Type valueType) => WriteValue(context, dict, typeof(IDictionary<,>).MakeGenericType(keyType, valueType));

		static void Separator(WriteContext c) {
			c.strb.Append(',');
			if ((c.options.flags & OptionFlags.NewLineSeparator) != 0) c.strb.Append('\n');
		}

		static void WriteString(StringBuilder sb, string s) {
			sb.Append('"');
			foreach (char ch in s) {
				switch (ch) {
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					default:
						if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
						else sb.Append(ch);
						break;
				}
			}
			sb.Append('"');
		}

		static string EnumText(object e, OptionFlags flags) {
			if ((flags & OptionFlags.WriteEnumsAsStrings) == 0) return Convert.ToString(Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType())), CultureInfo.InvariantCulture);
			string s = e.ToString();
			return s.Contains(", ") ? s.Replace(", ", "|") : s;
		}

		static string KeyText(object k, OptionFlags flags) {
			if (k is string s) return s;
			if (k is Enum) return EnumText(k, flags | OptionFlags.WriteEnumsAsStrings);
			if (k is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
			return k.ToString();
		}

		static bool WriteValue(WriteContext c, object v, Type declared, bool version = false) {
			var sb = c.strb;
			if (v == null) { sb.Append("null"); return true; }
			Type t = v.GetType();
			if (v is IJsonCustomSerialize custom) {
				if (custom.Write(c)) return true;
				if (c.Error == null) c.Error = "Failed to write " + t;
				return false;
			}
			if (v is string str) { WriteString(sb, str); return true; }
			if (v is bool b) { sb.Append(b ? "true" : "false"); return true; }
			if (v is Enum) {
				string s = EnumText(v, c.options.flags);
				if ((c.options.flags & OptionFlags.WriteEnumsAsStrings) != 0) WriteString(sb, s); else sb.Append(s);
				return true;
			}
			if (v is float f) { sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return true; }
			if (v is double d) { sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return true; }
			if (v is char ch) { WriteString(sb, ch.ToString()); return true; }
			if (t.IsPrimitive || v is decimal) { sb.Append(((IFormattable)v).ToString(null, CultureInfo.InvariantCulture)); return true; }
			if (v is DateTime dt) { WriteString(sb, dt.ToString("o", CultureInfo.InvariantCulture)); return true; }
			if (v is TimeSpan ts) { WriteString(sb, ts.ToString("c", CultureInfo.InvariantCulture)); return true; }
			Type declaredU = Nullable.GetUnderlyingType(declared) ?? declared;
			if (declaredU == t && ScalarField(t) is FieldInfo sf) { WriteString(sb, KeyText(sf.GetValue(v), c.options.flags)); return true; }
			if (v is IDictionary dict) {
				Type[] kv = DictionaryTypes(t);
				sb.Append('{');
				bool first = true;
				foreach (DictionaryEntry e in dict) {
					if (!first) Separator(c);
					first = false;
					WriteString(sb, KeyText(e.Key, c.options.flags));
					sb.Append(':');
					if (!WriteValue(c, e.Value, kv?[1] ?? typeof(object))) return false;
				}
				sb.Append('}');
				return true;
			}
			if (v is IEnumerable list && (t.IsArray || v is ICollection || ElementType(t) != null)) {
				Type e = t.IsArray ? t.GetElementType() : ElementType(t) ?? typeof(object);
				sb.Append('[');
				bool first = true;
				foreach (object item in list) {
					if (!first) Separator(c);
					first = false;
					if (!WriteValue(c, item, e)) return false;
				}
				sb.Append(']');
				return true;
			}
			return WriteObject(c, v, t != declaredU, version);
		}

		static bool WriteObject(WriteContext c, object v, bool writeType, bool version) {
			var sb = c.strb;
			var flags = c.options.flags;
			(v as IJsonSerializeReceiver)?.OnBeforeJsonSerialize(flags);
			Type t = v.GetType();
			sb.Append('{');
			bool first = true;
			if (version) { WriteString(sb, VersionKey); sb.Append(':').Append(XVersion.Current); first = false; }
			if (writeType) {
				if (!first) Separator(c);
				WriteString(sb, TypeKey); sb.Append(':'); WriteString(sb, t.FullName);
				first = false;
			}
			foreach (var fi in Reflection.GetFieldInfo(t).Values) {
				if (fi.Obsolete || Skip(fi.Field.FieldType)) continue;
				if ((flags & OptionFlags.Persistence) != 0 && fi.DoNotPersist) continue;
				if ((flags & OptionFlags.Transmit) != 0 && fi.DoNotTransmit) continue;
				object fv = fi.Field.GetValue(v);
				if (fi.OmitIfDefault && Equals(fv, fi.DefaultValue)) continue;
				if (!first) Separator(c);
				first = false;
				WriteString(sb, fi.Field.Name);
				sb.Append(':');
				if (fi.PasswordField && fv is string && (flags & OptionFlags.DoNotMask) == 0) { WriteString(sb, "********"); continue; }
				if (!WriteValue(c, fv, fi.Field.FieldType)) { c.Error = (c.Error ?? "") + " (field " + t.Name + "." + fi.Field.Name + ")"; return false; }
			}
			sb.Append('}');
			return true;
		}
	}
}

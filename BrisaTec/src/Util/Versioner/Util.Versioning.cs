using System;
using System.Collections;
using System.Collections.Generic;

namespace BrisaTec.Util.Versioner
{
	/// <summary>
	/// Helpers for migrating untyped data trees (string-keyed dictionaries and object lists)
	/// between versions. Conversions edit the nested objects in place.
	/// </summary>
	internal static class VersionerUtil
	{
		/// <summary>
		/// A classic version update operation, needed when member types are incompatible and can't be converted with ready-made helpers.
		/// It's expected that `conversionFunction` will return false if the conversion failed. If `key` is missing or is not of type Dictionary/KeyValuePair, this will return false.
		/// </summary>
		public static bool ConvertSubobject(int dataVersion, int targetVersion, Dictionary<string, object> data, string key, XVersion.ConversionFunction conversionFunction)
		{
			if (!TryGetSubobject(data, key, out Dictionary<string, object> dataSubobject))
			{
				XDebug.LogWarning($"Failed to get {key} as Dictionary<string, object> to convert");
				return false;
			}

			return conversionFunction(dataVersion, targetVersion, dataSubobject);
		}

		/// <summary>
		/// A missing key, or a value that isn't a dictionary, counts as success and the conversion
		/// never runs.
		/// </summary>
		public static bool ConvertSubobjectOptional(int dataVersion, int targetVersion, Dictionary<string, object> data, string key, XVersion.ConversionFunction conversionFunction)
		{
			if (!TryGetSubobject(data, key, out Dictionary<string, object> dataSubobject))
			{
				return true;
			}

			return conversionFunction(dataVersion, targetVersion, dataSubobject);
		}

		/// <summary>
		/// As with the optional subobject, a missing or non-list value is treated as success.
		/// </summary>
		public static bool ConvertSubobjectListOptional(int dataVersion, int targetVersion, Dictionary<string, object> data, string key, XVersion.ConversionFunction conversionFunction, bool optionalValues = false)
		{
			if (!TryGetSubobject(data, key, out List<object> dataSubobject))
			{
				return true;
			}
			return ConvertSubobjectListItems(dataVersion, targetVersion, dataSubobject, key, conversionFunction, optionalValues);
		}

		public static bool ConvertSubobjectList(int dataVersion, int targetVersion, Dictionary<string, object> data, string key, XVersion.ConversionFunction conversionFunction, bool optionalValues = false)
		{
			if (!TryGetSubobject(data, key, out List<object> dataSubobject))
			{
				XDebug.LogWarning($"Failed to get {key} as List<object> to version from {dataVersion} to {targetVersion}");
				return false;
			}

			return ConvertSubobjectListItems(dataVersion, targetVersion, dataSubobject, key, conversionFunction, optionalValues);
		}

		/// <summary>
		/// Converts all of the items in a collection of objects (a "list")
		/// </summary>
		/// <param name="optionalValues">If set, items that are not key-value collections are skipped instead of failing the conversion.</param>
		static bool ConvertSubobjectListItems(int dataVersion, int targetVersion, List<object> items, string key, XVersion.ConversionFunction conversionFunction, bool optionalValues = false)
		{
			// Stops at the first failure. Items before it have already been converted in place, so
			// a false result leaves the list partly converted.
			for (int i = 0; i < items.Count; i++)
			{
				var listItemObject = items[i];
				var listItemDict = listItemObject as Dictionary<string, object>;

				if (listItemDict == null)
				{
					// Not an error if optionalValues is specified
					if(!optionalValues)
					{
						XDebug.LogWarning($"Failed to convert {key}[{i}] to Dictionary<string, object> for versioning from {dataVersion} to {targetVersion}. It is type {SafeGetTypeString(listItemObject)}");
						return false;
					}
					continue;
				}

				if (!conversionFunction(dataVersion, targetVersion, listItemDict))
				{
					XDebug.LogWarning($"Failed to version {key}[{i}] from {dataVersion} to {targetVersion}.");
					return false;
				}
			}

			return true;
		}

		public static bool ConvertSubobjectDictionaryValues(int dataVersion, int targetVersion, Dictionary<string, object> data, string key, XVersion.ConversionFunction conversionFunction, bool optionalDictionary = false, bool optionalValues = false)
		{
			if (!TryGetSubobject(data, key, out Dictionary<string, object> dataSubobject))
			{
				if (!optionalDictionary)
				{
					XDebug.LogWarning($"Failed to get {key} as Dictionary<string, object> to convert values from {dataVersion} to {targetVersion}");
				}
				// A missing dictionary is success only when optionalDictionary is set.
				return optionalDictionary;
			}
			// The conversion receives each nested dictionary, never dataSubobject itself, so it
			// cannot alter the collection being enumerated. It stops at the first failure, with
			// earlier values already converted.
			foreach(KeyValuePair<string, object> pair in dataSubobject)
			{
				var pairValueDict = pair.Value as Dictionary<string, object>;
				if (pairValueDict == null)
				{
					// Not an error if optionalValues is specified
					if (!optionalValues)
					{
						XDebug.LogWarning($"Failed to convert {key}[\"{pair.Key}\"] as Dictionary<string, object> to convert from {dataVersion} to {targetVersion}. It is type {SafeGetTypeString(pair.Value)}.");
						return false;
					}
					continue;
				}

				if (!conversionFunction(dataVersion, targetVersion, pairValueDict))
				{
					XDebug.LogWarning($"Failed to convert {key}[\"{pair.Key}\"] from {dataVersion} to {targetVersion}.");
					return false;
				}
			}

			return true;
		}




		/// <summary>
		/// Attempts to safely obtain subobject of a particular type from the sub-Dictionary with provided name.
		/// </summary>
		public static bool TryGetSubobject<T>(this Dictionary<string, object> data, string key, out T subobject)
		{
			subobject = default(T);

			var value = default(object);
			// `is` is false for null, so a key holding null fails even when T is a reference type.
			if (!data.TryGetValue(key, out value) || !(value is T))
			{
				return false;
			}
			subobject = (T)value;
			return true;
		}

		/// <summary>
		/// Replaces the value at `key` only if it already exists and is of type T.
		/// </summary>
		public static bool TrySetSubobjectIfExists<T>(Dictionary<string, object> data, string key, T value)
		{
			// Never adds a key. A null or differently typed existing value leaves the dictionary
			// untouched.
			if (!data.TryGetValue(key, out object existing) || !(existing is T))
			{
				return false;
			}
			data[key] = value;
			return true;
		}

		private static string SafeGetTypeString(object obj)
		{
			if (obj == null)
			{
				return "(null)";
			}
			return obj.GetType().ToString();
		}
	}

	internal static class VersioningDictionaryExtensions
	{
		/// <summary>
		/// Enhanced version of TryGetValue
		/// </summary>
		/// <typeparam name="T">You'll need this if using in VersionConvert functions to be able to pass around objects</typeparam>
		public static T GetOrNull<T>(this Dictionary<string, object> data, string key) where T : class
		{
			var value = default(object);
			if (data.TryGetValue(key, out value))
			{
				// Returns null both for a missing key and for a value of another type; callers
				// can't tell the two apart.
				return value as T;
			}
			return null;
		}

		/// <summary>
		/// Attempts to add a value to the dictionary and returns if it was successful. Returns false if key already exists.
		/// </summary>
		public static bool TryAdd(this Dictionary<string, object> data, string key, object value)
		{
			if (data.ContainsKey(key)) return false;
			data.Add(key, value);
			return true;
		}

		/// <summary>
		/// Renames a key in the Dictionary. Returns false if either the rename key didn't exist at start or if the new key already existed.
		/// </summary>
		public static bool Rename(this Dictionary<string, object> data, string oldKey, string newKey)
		{
			// Both conditions are checked before anything changes, so a false result leaves the
			// dictionary unchanged.
			if (data.TryGetValue(oldKey, out var value) && !data.ContainsKey(newKey))
			{
				data.Add(newKey, value);
				data.Remove(oldKey);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Renames a key in the Dictionary. If old key did *not* exist, returns true.
		/// Returns false if the new key already existed.
		/// </summary>
		public static bool RenameOptional(this Dictionary<string, object> data, string oldKey, string newKey)
		{
			// Only a clash with an existing newKey fails. A missing oldKey is a successful no-op.
			if (data.TryGetValue(oldKey, out var value))
			{
				if(data.ContainsKey(newKey))
				{
					return false;
				}
				data.Add(newKey, value);
				data.Remove(oldKey);
			}

			return true;
		}

		/// <summary>
		/// Convenience function for safely removing a key if it exists. Returns false if key didn't already exist
		/// </summary>
		public static bool TryDeleteKey(this Dictionary<string, object> data, string key)
		{
			if (data.ContainsKey(key))
			{
				data.Remove(key);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Removes the key if its value is of type T, and hands back the removed value.
		/// </summary>
		public static bool Remove<T>(this Dictionary<string, object> data, string key, out T value)
		{
			object found = null;
			if (data.TryGetValue(key, out found) && found is T)
			{
				value = (T)found;
				// The value is handed out before removal. This only returns false on a type
				// mismatch or a missing key.
				return data.Remove(key);
			}
			else
			{
				value = default(T);
				return false;
			}
		}

		public static DBID GetDbId(this Dictionary<string, object> data, string key)
		{
			var value = default(object);
			if (data.TryGetValue(key, out value) && value != null)
			{
				// Any non-null value is parsed from its string form, whatever its runtime type.
				return DBID.ParseHex(value.ToString());
			}
			return DBID.Invalid;
		}

		public static GUID GetGuid(this Dictionary<string, object> data, string key)
		{
			var value = default(object);
			var id = GUID.Invalid;
			// Both a null value and an unparsable string yield GUID.Invalid.
			if (data.TryGetValue(key, out value) && value != null && GUID.TryParse(value.ToString(), out id))
			{
				return id;
			}
			return GUID.Invalid;
		}
		
		/// <summary>
		/// Convenience function to safely obtain a typed list from the sub-Dictionary with provided name.
		/// </summary>
		/// <typeparam name="T">Type of items in the list. Use the runtime type for the target version, not the intended type for the original.</typeparam>
		/// <returns>Typed view of the list, or null if not found or if any item is not of type T.</returns>
		public static IList<T> GetList<T>(this Dictionary<string, object> data, string key)
		{
			// Only a List<object> value qualifies. Any other list type gives null.
			return ListAdapter<T>.TryCreate(data.GetOrNull<List<object>>(key));
		}

		/// <summary>
		/// IList adapter to allow this function to be used to return the internal list whose items are objects.
		/// </summary>
		private class ListAdapter<T> : IList<T>
		{
			/// <summary>
			/// Wraps the list without copying, so every write through the adapter changes the
			/// stored data.
			/// </summary>
			readonly IList<object> UntypedList;

			ListAdapter(IList<object> untypedList)
			{
				this.UntypedList = untypedList;
			}

			public static IList<T> TryCreate(IList<object> untypedList)
			{
				if (untypedList == null)
				{
					return null;
				}
				// Every item is checked up front. A null item fails the `is` test, so any list
				// containing null gives null. An empty list yields an empty adapter.
				foreach(var t in untypedList)
				{
					if (!(t is T))
					{
						return null;
					}
				}
				return new ListAdapter<T>(untypedList);

			}

			public T this[int index] { get => (T)UntypedList[index]; set => UntypedList[index] = value; }

			public int Count => UntypedList.Count;
			public bool IsReadOnly => UntypedList.IsReadOnly;

			public void Add(T item)
			{
				UntypedList.Add(item);
			}

			public void Clear()
			{
				UntypedList.Clear();
			}

			public bool Contains(T item)
			{
				return UntypedList.Contains(item);
			}

			public void CopyTo(T[] array, int arrayIndex)
			{
				// An array that is too short throws partway through, after earlier items were
				// already written.
				for (int i = 0; i < Count; i++)
				{
					array[arrayIndex + i] = (T)UntypedList[i];
				}
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			public IEnumerator<T> GetEnumerator()
			{
				foreach (var t in UntypedList)
				{
					yield return (T)t;
				}
			}

			public int IndexOf(T item)
			{
				return UntypedList.IndexOf(item);
			}

			public void Insert(int index, T item)
			{
				UntypedList.Insert(index, item);
			}

			public bool Remove(T item)
			{
				return UntypedList.Remove(item);
			}

			public void RemoveAt(int index)
			{
				UntypedList.RemoveAt(index);
			}
		}
	}
}

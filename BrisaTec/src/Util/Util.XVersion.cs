using System;
using System.Collections.Generic;

namespace BrisaTec.Util {
	// Versioning of the original data from JSON direct from disk/network/serialization stream.
	// This operation occurs before conversion to the native structure.
	// Conversion functions return a boolean telling whether the conversion was successful and take:
	//		int version of the incoming data, starting at 0
	//		int version of the version it will be converted to, as defined in the XVersion class
	//		the parsed JSON object to convert in place
	public static class XVersion {
		/// <summary>
		/// Every registered conversion is asked to reach this version.
		/// </summary>
		public static readonly int Current = 37;
		public static readonly int MinimumValidGameState = 37;
		public static readonly int Zero = 0;
		public static readonly int Invalid = -1;

		/// <summary>
		/// Keyed by exact type. Neither base types nor field types are looked up when converting.
		/// </summary>
		private static Dictionary<Type, ConversionFunction> ConversionFunctions = new Dictionary<Type, ConversionFunction>();

		// Before conversions, the data must be in parsed json format so it can be updated.
		// dataVersion is type-specific for whatever object being converted.
		// data is modified in place.
		public delegate bool ConversionFunction(int dataVersion, int targetVersion, Dictionary<string, object> data);

		/// <summary>
		/// A failed conversion returns false with obj left at default. A type with no registered
		/// conversion is still written out and parsed again unchanged.
		/// </summary>
		public static bool PerformVersioning<T>(int dataVersion, Dictionary<string, object> data, out T obj)
		{
			obj = default(T);

			string jsonText = PerformVersioningToJsonString(dataVersion, typeof(T), data);
			if(jsonText == null) 
				return false;

			return Json.Parse<T>(jsonText, out obj, Json.OptionFlags.None);
		}

		/// <summary>
		/// When the conversion itself fails, error stays null; only parse failures fill it.
		/// </summary>
		public static bool PerformVersioning(int dataVersion, Type objtype, Dictionary<string, object> data, out object obj, out string error)
		{
			obj = null;
			error = null;

			string jsonText = PerformVersioningToJsonString(dataVersion, objtype, data);
			if(jsonText == null) 
				return false;

			return Json.Parse(jsonText, objtype, Json.OptionFlags.None, out obj, out error);
		}

		private static string PerformVersioningToJsonString(int dataVersion, Type objtype, Dictionary<string, object> data)
		{
			// Run the registered conversion up to the current version, if there is one
			ConversionFunction function;
			// Only the conversion for objtype itself runs, always with Current as the target.
			if (ConversionFunctions.TryGetValue(objtype, out function) &&
				function(dataVersion, Current, data) == false)
				return null;

			// Write the data back to JSON text so it can be parsed into the target type
			return Json.Write(data, Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.NewLineSeparator | Json.OptionFlags.DoNotMask);
		}

		/// <summary>
		/// Breadth-first search over the field types, and dictionary or collection type arguments,
		/// reachable from objtype. Returns true as soon as any of them has a registered conversion.
		/// </summary>
		public static bool HasVersioning(Type objtype)
		{
			// We want to avoid infinite recursion on types that have already been examined
			HashSet<Type> typesExamined = new HashSet<Type>();

			// Poor man's recursion using the deferred execution of type scanning
			Queue<Type> typesQueued = new Queue<Type>();

			typesQueued.Enqueue(objtype);
			typesExamined.Add(objtype);

			while (typesQueued.Count > 0)
			{
				// Dequeue our current root type and inspect
				Type type = typesQueued.Dequeue();

				// If we have been defined in the version system, shouldn't need to look into generated type data
				if (ConversionFunctions.ContainsKey(type))
					return true;

				// Examine the type for any members that we will ultimately want to deserialize
				foreach (KeyValuePair<string, Reflection.ExFieldInfo> kvp in Reflection.GetFieldInfo(type))
				{
					// IsClass || !IsPrimitive admits every non-primitive type, so structs, enums
					// and string are queued too. GetFieldInfo already leaves out plain
					// [NonSerialized] fields, so the flag check below only skips those also marked
					// SerializeToJson.
					Type memberInfoType = kvp.Value.Field.FieldType;

					// We can only differentiate custom serializable classes by looking into class and non-primitive fields
					if (memberInfoType.IsClass || !memberInfoType.IsPrimitive)
					{
						// Skip fields marked as not serialized
						if (!kvp.Value.NonSerializedAttribute)
						{
							// If we haven't seen this type yet, queue it up for inspection
							if (typesExamined.Add(memberInfoType))
								typesQueued.Enqueue(memberInfoType);
						}
					}

					// Generic containers also need their contained types examined
					if (memberInfoType.IsGenericType)
					{
						// Members can often be generic types, should only need type specifics for containers
						if (Reflection.HasGenericInterface(memberInfoType, typeof (IDictionary<,>)) != null)
						{
							// Generic arguments of the field type itself are used: 0 as the key
							// type and 1 as the value type.
							Type[] containedTypes = memberInfoType.GetGenericArguments();
							if (containedTypes[0].IsClass || !containedTypes[0].IsPrimitive)
							{
								if (typesExamined.Add(containedTypes[0]))
									typesQueued.Enqueue(containedTypes[0]);
							}

							if (containedTypes[1].IsClass || !containedTypes[1].IsPrimitive)
							{
								if (typesExamined.Add(containedTypes[1]))
									typesQueued.Enqueue(containedTypes[1]);
							}
						}
						else if (Reflection.HasGenericInterface(memberInfoType, typeof(IList<>)) != null || Reflection.HasGenericInterface(memberInfoType, typeof(ICollection<>)) != null)
						{
							Type[] containedTypes = memberInfoType.GetGenericArguments();
							if (containedTypes[0].IsClass || !containedTypes[0].IsPrimitive)
							{
								if (typesExamined.Add(containedTypes[0]))
									typesQueued.Enqueue(containedTypes[0]);
							}
						}
					}
				}
			}

			// Ran out of types without coming upon anything that had been registered in the version conversion system
			return false;
		}

		// Reference code must provide type, version, and conversion to result version in parsed object format
		public static void RegisterVersioning<T>(ConversionFunction conversionFunction)
		{
			// Dictionary.Add throws on a second registration for the same type.
			ConversionFunctions.Add(typeof(T), conversionFunction);
		}
	}
}

#region ReSharper / StyleCop (Do not remove: influences how ReSharper and StyleCop operate on this file)
// ReSharper disable UnusedMember.Global
#endregion

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;


// Provides all of the Reflection functionality we need
// Util functionality that HAS to reside in Assembly-CSharp (i.e. must use non-FirstPass types) belongs here
namespace BrisaTec.Util
{
	public static class Reflection
	{
		/// <summary>
		/// Per-field cache entry. The flags mirror marker attributes on the field. DefaultValue is
		/// filled only for OmitIfDefault fields, and stays null if no instance of the owning type
		/// could be created.
		/// </summary>
		public class ExFieldInfo
		{
			public readonly FieldInfo Field;
			public bool DoNotTransmit;
			public bool DoNotPersist;
			public bool Obsolete;
			public bool OmitIfDefault;
			public bool PasswordField;
			public bool NonSerializedAttribute;
			public bool OmitFromChecksum;
			public object DefaultValue;

			public ExFieldInfo(FieldInfo fi)
			{
				Field = fi;
			}
		}

		private delegate Dictionary<string, ExFieldInfo> fieldBuilder(Type type);
		/// <summary>
		/// Walks from the given type up to, but not including, object. The most derived level is
		/// read first, so when a name appears at several levels the first one seen is kept.
		/// </summary>
		private static Dictionary<string, ExFieldInfo> buildClassInfo(Type type)
		{
			Dictionary<string, ExFieldInfo> fieldInfo = new Dictionary<string, ExFieldInfo>();
			object defaultInstance = null;
			for(Type objectType = type; objectType != null && objectType.Equals(typeof(object)) == false; objectType = objectType.BaseType)
			{
				foreach(var fi in objectType.GetFields( BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic ))
				{
					// Backing fields of auto-properties are compiler generated and are never
					// listed.
					if (fi.IsDefined(typeof(CompilerGeneratedAttribute), false))
						continue;

					bool serializeToJson = fi.IsDefined(typeof(SerializeToJson), false);

					// Non-public and [NonSerialized] fields are listed only when they also carry
					// SerializeToJson. As a result, NonSerializedAttribute below is only ever true
					// for such opted-in fields.
					if (fi.IsNotSerialized && !serializeToJson)
						continue;

					// The name check also drops inherited fields that come up again while walking
					// the base types.
					if ((!fi.IsPublic && !serializeToJson) || fieldInfo.ContainsKey(fi.Name))
						continue;

					ExFieldInfo efi = new ExFieldInfo(fi);
					efi.Obsolete = fi.IsDefined(typeof(ObsoleteAttribute), false);
					efi.DoNotTransmit = fi.IsDefined(typeof(DoNotTransmit), false);
					efi.DoNotPersist = fi.IsDefined(typeof(DoNotPersist), false);
					efi.OmitIfDefault = fi.IsDefined(typeof(OmitIfDefault), false);
					efi.PasswordField = fi.IsDefined(typeof(PasswordField), false);
					efi.OmitFromChecksum = fi.IsDefined(typeof(OmitFromChecksum), false);
					efi.NonSerializedAttribute = fi.IsDefined(typeof(NonSerializedAttribute), false);
					if(efi.OmitIfDefault)
					{
						// One default instance of the most derived type is built lazily and reused
						// for every field, base class fields included.
						if(defaultInstance == null)
						{
							defaultInstance = CreateInstance(type);
						}

						if(defaultInstance != null)
						{
							efi.DefaultValue = fi.GetValue(defaultInstance);
						}
					}

					fieldInfo.Add(fi.Name, efi);
				}
			}
			return fieldInfo;
		}

		/// <summary>
		/// Non-public parameterless constructors are accepted. Failures are logged and turned into
		/// null instead of thrown.
		/// </summary>
		public static object CreateInstance(Type type)
		{
			try
			{
				object instance = Activator.CreateInstance(type, true);
				XDebug.VerifyWarn(instance != null, "No parameterless constructor for type: {type}");
				return instance;
			}
			catch (MissingMethodException mex)
			{
				XDebug.LogWarning(
					String.Format("Reflection.CreateInstance() failed. Possibly missing default constructor for type:{0} exception:{1}",
								  type,
								  mex));
			}
			catch (Exception warningEx)
			{
				XDebug.LogWarning("exception: {0}", warningEx);
			}

			return null;
		}

		public static T CreateInstance<T>()
		{
			return (T) CreateInstance(typeof(T));
		}

		/// <summary>
		/// Enums get one plain entry per public field, with no attribute flags or defaults.
		/// </summary>
		private static Dictionary<string, ExFieldInfo> buildEnumInfo(Type type)
		{
			var fieldInfo = new Dictionary<string, ExFieldInfo>();
			var ufi = type.GetFields();
			foreach (var fi in ufi)
			{
				var efi = new ExFieldInfo(fi);
				fieldInfo.Add(fi.Name, efi);
			}
			return fieldInfo;
		}

		private static Dictionary<Type, Dictionary<string, ExFieldInfo>> s_fieldDb = new Dictionary<Type, Dictionary<string, ExFieldInfo>>();


		/// <summary>
		/// Results are cached per type and shared between all callers, so the returned dictionary
		/// must not be modified.
		/// </summary>
		public static Dictionary<string, ExFieldInfo> GetFieldInfo(Type type)
		{
			fieldBuilder builder = null;
			if (type.IsEnum)
				builder = buildEnumInfo;
			else
				builder = buildClassInfo;

			lock (s_fieldDb)
			{
				if (s_fieldDb.ContainsKey(type))
					return s_fieldDb[type];
			}

			// Built outside the lock so a slow build does not block lookups for other types. If
			// two threads build the same type at once, the first stored result wins and both
			// callers get that instance.
			Dictionary<string, ExFieldInfo> fieldInfo = builder(type);

			lock (s_fieldDb)
			{
				if (s_fieldDb.ContainsKey(type))
					return s_fieldDb[type];
				s_fieldDb[type] = fieldInfo;
				return fieldInfo;
			}
		}

		/// <summary>
		/// Later GetFieldInfo calls rebuild from reflection.
		/// </summary>
		public static void Clear()
		{
			lock (s_fieldDb)
			{
				s_fieldDb.Clear();
			}
		}

		
		/// <summary>
		/// Returns the constructed interface (for example IList&lt;int&gt;), not the definition, or
		/// null. Only interfaces the type implements are checked, not the type itself.
		/// </summary>
		public static Type HasGenericInterface(Type type, Type genericInterfaceType)
		{
			var interfaces = type.GetInterfaces();
			foreach (var iface in interfaces)
			{
				if (iface.IsGenericType)
				{
					var typedef = iface.GetGenericTypeDefinition();
					if (typedef == genericInterfaceType)
						return iface;
				}
			}
			return null;
		}
		public static bool IsGenericType(Type type, Type genericType) {
			return type.IsGenericType && type.GetGenericTypeDefinition() == genericType;
		}
		/// <summary>
		/// The starting type counts as an ancestor. The constructed generic type is returned.
		/// </summary>
		public static Type FindAncestorGenericType(this Type type, Type genericType) {
			// Recurse till done or found
			while (type != null)
			{
				if (IsGenericType(type, genericType))
					return type;
				type = type.BaseType;
			}
			// Ran out of types to search
			return null;
		}

		// Converts from "JSON Generic" objects (i.e. Dictionary<string, object>)
		public static bool ApplyFromGeneric<T>(out T obj, object data, out string error)
		{
			// Object prep
			StringBuilder errorBuilder = null;
			object outObj = null;

			// Conversion
			bool success = ApplyFromGenericInternal(ref outObj, typeof(T), data, ref errorBuilder);
			obj = default(T);

			// Pick out outputs
			error = errorBuilder?.ToString();

			// obj is set only when the conversion left no error and produced a T. A null result
			// fails the is-check, so obj stays default and error is filled while the returned flag
			// may still be true.
			if(error == null)
			{
				// Cast to output type
				if(outObj is T)
				{
					obj = (T)outObj;
				}
				else
				{
					error = string.Format("Failed to cast {0} to {1}", outObj, typeof(T));
				}
			}

			// Send back error condition
			return success;
		}

		/// <summary>
		/// Every false return leaves error non-null. Messages grow as the calls return: a failure
		/// in item 2 of field "cards" reads "cards Failed to assign ...[2]".
		/// </summary>
		private static bool ApplyFromGenericInternal(ref object obj, Type type, object data, ref StringBuilder error)
		{
			// Are we dealing with a primitive type?
			if(type == typeof(bool)	||
				type == typeof(byte)	|| type == typeof(sbyte)	||
				type == typeof(short)	|| type == typeof(ushort)	||
				type == typeof(int)		|| type == typeof(uint)		||
				type == typeof(long)	|| type == typeof(ulong)	||
				type == typeof(float)	||
				type == typeof(double)	||
				type == typeof(string))
			{
				// Values are passed through unconverted, so data must already have the exact
				// runtime type of the target, or SetValue fails later.
				obj = data;
			}
			// Are we dealing with a generic list class?
			else if (Reflection.HasGenericInterface(type, typeof(IList<>)) != null)
			{
				// Get reflection data for later 
				Type listType;
				if((listType = Reflection.HasGenericInterface(type, typeof(ICollection<>))) != null)
				{
					// The element type comes from ICollection<T>, and items are added through the
					// type's public Add method.
					Type containedType = listType.GetGenericArguments()[0];
					MethodInfo methodType = type.GetMethod("Add");

					// Are we dealing with data that has arrays?
					var targetList = data as List<object>;
					if (targetList != null) {

						// Create parameters, an instance of the returned type and  iterate through the set to
						// apply all values to the new type
						object[] parameters = new object[1];
						obj = Activator.CreateInstance(type, true);
						for(int i = 0; i < targetList.Count; ++i)
						{
							// Append data if there was an error
							object item = null;
							if(!ApplyFromGenericInternal(ref item, containedType, targetList[i], ref error))
							{
								error.AppendFormat("[{0}]", i);
								return false;
							}
							// Add the item to the output object
							parameters[0] = item;
							methodType.Invoke(obj, parameters);
						}
					}
					// Are we dealing with a single object
					else
					{
						// If, for some reason, we have a null list, then we will return null
						if(data == null)
						{
							// Null data for a list gives a null list and still counts as success.
							obj = null;
						}
						// Otherwise, this is a failure formatting the object incoming. This is not a list type
						else
						{
							error = new StringBuilder();
							error.AppendFormat("Failed to assign {0} from {1}", listType, data);
							return false;
						}
					}
				}
			}
			// We should be dealing with an object that is not primitive in nature
			else
			{
				// Only a string-keyed dictionary can fill an object; null or any other shape
				// fails. Fields missing from the data keep their constructor values. A key with no
				// matching public field fails the whole conversion.
				var targetDataList = data as Dictionary<string, object>;
				if (targetDataList != null)
				{
					// Create a new instance of the type we're iterating over
					obj = Activator.CreateInstance(type, true);

					// Iterate over the dictionary, we will apply matching values to the output object
					foreach(var pair in targetDataList)
					{
						// First thing is to find the member by name. We should be able to get that much from any of
						// our code generated members.
						FieldInfo fieldInfo = type.GetField(pair.Key);
						if(fieldInfo != null)
						{
							// Since we're in another function, we should instantiate, apply, then if the value is non-null, set
							object fieldObject = null;
							if(!ApplyFromGenericInternal(ref fieldObject, fieldInfo.FieldType, pair.Value, ref error))
							{
								// Prefixing the key builds up the path to the failing field.
								error.Insert(0, pair.Key);
								return false;
							}
							fieldInfo.SetValue(obj, fieldObject);
						}
						//We did not find the field in the object
						else
						{
							error = new StringBuilder();
							error.AppendFormat("{0} Failed to find field in obj: {1}", pair.Key, obj);
							return false;
						}
					}
				}
				else
				{
					error = new StringBuilder();
					error.AppendFormat(" Failed to assign {0} to {1}", data, obj);
					return false;
				}
			}

			return true;
		}
	}
}

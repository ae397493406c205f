/*
 * Computes CRC-32 checksums incrementally with a table lookup per byte. Each Add overload inverts
 * the running value cur, feeds the bytes of its argument least-significant first, and inverts the
 * result again. Results therefore chain: passing one call's result as the next call's cur
 * continues the same checksum, and starting from 0 gives the standard initial and final inversion.
 * AddObject walks an object through reflection and routes each primitive, string, collection
 * element or field value into the matching Add overload.
 */
using System;
using UnityEngine;
using System.Collections;

namespace BrisaTec.Util
{
	public static class CRC32
	{
		/// <summary>
		/// Reflected form of the standard CRC-32 polynomial, which matches the right-shifting table
		/// built below.
		/// </summary>
		private const uint Polynomial = 0xedb88320;
		
		// Lookup table, filled when the class is first used.
		private static readonly uint[] lookup = InitializeLookup();
		
		// Performs initialization of the crc lookup table.
		private static uint[] InitializeLookup()
		{
			uint[] lt = new uint[256];
			
			for(uint i = 0; i < 256; i++)
			{
				uint val = i;
				for (uint j = 0; j < 8; j++)
				{
					// -(int)(val & 1) is either 0 or all ones, so the polynomial is XORed in only
					// when the bit shifted out was 1, with no branch.
					val = (val >> 1) ^ (uint)(-(int)(val & 1) & Polynomial);
				}
				// Entry i holds the result of eight shift steps on byte value i, so Add can
				// process a whole byte with one lookup.
				lt[i] = val;
			}
			
			return lt;
		}
		
		public static uint Add(byte data, uint cur)
		{
		    uint result = ~cur;
		    // The low byte of the state, XORed with the input byte, selects the table entry, and
		    // the rest of the state shifts down 8 bits.
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ data];
		    return ~result;
		}

		public static uint Add(bool data, uint cur)
		{
			// A bool counts as a single byte, 0 or 1, so true gives the same checksum as (byte)1.
			return Add((byte)(data ? 1 : 0), cur);
		}

		public static uint Add(UInt32 data, uint cur)
		{
		    uint result = ~cur;
		    // Bytes go in least-significant first, the same order as a little-endian layout in
		    // memory.
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ (data & 0xff)];
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ ((data >> 8) & 0xff)];
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ ((data >> 16) & 0xff)];
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ ((data >> 24) & 0xff)];
		    return ~result;
		}
		
		public static uint Add(UInt64 data, uint cur)
		{
		    uint result = ~cur;
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ ((uint)(data & 0xff))];
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ ((uint)((data >> 8) & 0xff))];
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ ((uint)((data >> 16) & 0xff))];
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ ((uint)((data >> 24) & 0xff))];
			result = (result >> 8) ^ lookup[(result & 0xff) ^ ((uint)((data >> 32) & 0xff))];
			result = (result >> 8) ^ lookup[(result & 0xff) ^ ((uint)((data >> 40) & 0xff))];
			result = (result >> 8) ^ lookup[(result & 0xff) ^ ((uint)((data >> 48) & 0xff))];
			result = (result >> 8) ^ lookup[(result & 0xff) ^ ((uint)((data >> 56) & 0xff))];
		    return ~result;
		}

		public static uint Add(float data, uint cur)
		{
			uint result = ~cur;
			byte[] bytes = BitConverter.GetBytes(data);
			// BitConverter returns bytes in machine order. On big-endian machines they are fed in
			// reverse, so both byte orders feed the float's least-significant byte first and give
			// the same checksum.
			if (BitConverter.IsLittleEndian)
			{
				result = (result >> 8) ^ lookup[(result & 0xff) ^ bytes[0]];
				result = (result >> 8) ^ lookup[(result & 0xff) ^ bytes[1]];
				result = (result >> 8) ^ lookup[(result & 0xff) ^ bytes[2]];
				result = (result >> 8) ^ lookup[(result & 0xff) ^ bytes[3]];
			}
			else
			{
				result = (result >> 8) ^ lookup[(result & 0xff) ^ bytes[3]];
				result = (result >> 8) ^ lookup[(result & 0xff) ^ bytes[2]];
				result = (result >> 8) ^ lookup[(result & 0xff) ^ bytes[1]];
				result = (result >> 8) ^ lookup[(result & 0xff) ^ bytes[0]];
			}
			return ~result;
		}

		public static uint Add(string data, uint cur)
		{
			uint result = ~cur;
			// A null or empty string leaves cur unchanged, because the two inversions cancel.
			if (data != null)
			{
				foreach (char c in data)
				{
					// Only the low 8 bits of each UTF-16 char are fed, so chars that differ only
					// in their high byte add the same value.
					result = (result >> 8) ^ lookup[(result & 0xff) ^ (byte)c];
				}
			}
			return ~result;
		}

		public static uint Add(GUID guid, uint cur)
		{
			uint result = ~cur;
			// The value is shifted right by 32 and XORed onto itself, and the low 32 bits of the
			// result are fed like a uint, so only four bytes are added.
			uint data = (uint)(guid.value ^ (guid.value >> 32));
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ (data & 0xff)];
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ ((data >> 8) & 0xff)];
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ ((data >> 16) & 0xff)];
		    result = (result >> 8) ^ lookup[(result & 0xff) ^ ((data >> 24) & 0xff)];
		    return ~result;
		}

		public static uint Add(IID iid, uint cur)
		{
			uint result = ~cur;
			uint data = iid.value;
			result = (result >> 8) ^ lookup[(result & 0xff) ^ (data & 0xff)];
			result = (result >> 8) ^ lookup[(result & 0xff) ^ ((data >> 8) & 0xff)];
			result = (result >> 8) ^ lookup[(result & 0xff) ^ ((data >> 16) & 0xff)];
			result = (result >> 8) ^ lookup[(result & 0xff) ^ ((data >> 24) & 0xff)];
			return ~result;
		}

		public static uint Add(DBID dbid, uint cur)
		{
			uint result = ~cur;
			// Both halves are cast to int before the XOR, and the result is then fed as four bytes
			// like a uint.
			uint data = (uint)((int)dbid.value ^ (int)(dbid.value >> 32));
			result = (result >> 8) ^ lookup[(result & 0xff) ^ (data & 0xff)];
			result = (result >> 8) ^ lookup[(result & 0xff) ^ ((data >> 8) & 0xff)];
			result = (result >> 8) ^ lookup[(result & 0xff) ^ ((data >> 16) & 0xff)];
			result = (result >> 8) ^ lookup[(result & 0xff) ^ ((data >> 24) & 0xff)];
			return ~result;
		}

		public static uint AddObject(object obj, uint cur = 0, string name = null, Reflection.ExFieldInfo fieldInfo = null)
		{
			// Unlike Add, this method does no inversion of its own; each nested Add call inverts
			// for itself, so cur chains straight through. A null obj returns cur unchanged.
			uint result = cur;
			if(obj != null)
			{
				// A field flagged OmitFromChecksum adds nothing, and neither does anything below
				// it.
				if(fieldInfo == null || !fieldInfo.OmitFromChecksum)
				{
					Type type = obj.GetType();

					if (name == null)
					{
						name = type.FullName;
					}

					//try checking primitives
					if (type == typeof(byte) || type == typeof(bool))
					{
						// Byte and bool both pass through Convert.ToByte, so true adds the same
						// byte as 1.
						result = Add(Convert.ToByte(obj), result);
					}
					else if (obj is Int32)
					{
						result = Add((UInt32)(Int32)obj, result);
					}
					else if (obj is UInt32)
					{
						result = Add((UInt32)obj, result);
					}
					else if (type.IsEnum)
					{
						Type baseType = Enum.GetUnderlyingType(type);
						// Enums with a 64-bit underlying type add eight bytes; all others go
						// through Convert.ToInt32 and add four.
						if (baseType == typeof(Int64) || baseType == typeof(UInt64))
						{
							result = Add((UInt64)Convert.ToInt64(obj), result);
						}
						else
						{
							result = Add((UInt32)Convert.ToInt32(obj), result);
						}
					}
					else if (type == typeof(uint))
					{
						result = Add(Convert.ToUInt32(obj), result);
					}
					else if (obj is Int64)
					{
						result = Add((UInt64)(Int64)obj, result);
					}
					else if (obj is UInt64)
					{
						result = Add((UInt64)obj, result);
					}					
					else if (obj is float)
					{
						result = Add((float)obj, result);
					}					
					else if (type == typeof(string))
					{
						result = Add(Convert.ToString(obj), result);
					}

					//try checking enumerables
					else if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
					{
						//try read as list to read in order
						if (Reflection.HasGenericInterface(type, typeof(System.Collections.Generic.IList<>)) != null)
						{
							int i = 0;
							foreach (object element in (obj as System.Collections.IEnumerable))
							{
								result = AddObject(element, result, name, null);
								i++;
							}
						}
						else if (Reflection.HasGenericInterface(type, typeof(System.Collections.Generic.IDictionary<,>)) != null)
						{
							// Each entry adds its key and then its value, in the dictionary's
							// enumeration order.
							System.Collections.IDictionary dict = obj as System.Collections.IDictionary;
							if (XDebug.Verify(dict != null))
							{
								foreach (System.Collections.DictionaryEntry pair in dict)
								{
									result = AddObject(pair.Key, result, name, null);
									result = AddObject(pair.Value, result, name, null);
								}
							}
						}//otherwise, no ordered support
						else if (Reflection.HasGenericInterface(type, typeof(System.Collections.Generic.ICollection<>)) != null)
						{
							// Other generic collections are fed in enumeration order. An
							// enumerable that matches none of these three interfaces adds nothing.
							int i = 0;
							foreach (object element in (obj as System.Collections.IEnumerable))
							{
								result = AddObject(element, result, name, null);
								i++;
							}
						}
					}

					//otherwise, recurse through members
					else if (type.IsClass || !type.IsPrimitive)
					{

						Type baseType = obj.GetType();
						var info = Reflection.GetFieldInfo(baseType);
						foreach (var kvp in info.Values)
						{
							if (!kvp.OmitFromChecksum)
							{
								// Each field value is added recursively together with its field
								// info, so nested objects are walked field by field in the order
								// that the Values of Reflection.GetFieldInfo yield them.
								result = AddObject(kvp.Field.GetValue(obj), result, kvp.Field.Name, kvp);
							}
						}
					}
				}

			}
			return result;
		}
	}
}

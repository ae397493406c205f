/*
 * Converts a value to a requested Type using rules chosen by the value's runtime type. Strings go
 * through each primitive's TryParse or through enum parsing, while int, long and double go through
 * numeric casts. Enums go through Convert. An enumerable can be copied into a new List of the
 * target's element type, with this method called again for each element. When no rule matches or
 * parsing fails, the input comes back unchanged, so callers must check the result's type, and null
 * returns null.
 */
using System;
using System.Collections;
using BrisaTec.Util;

namespace BrisaTec
{
    public class Lexical
    {
        /// <summary>
        /// Matches the standard TryParse signature so bool.TryParse, int.TryParse and the like can
        /// be passed as method groups.
        /// </summary>
        private delegate bool TryParse<T>(string str, out T value);

        /// <summary>
        /// Acts only when type is exactly T and replaces obj with the parsed value on success; a
        /// failed parse leaves obj as the original string and returns false.
        /// </summary>
        private static bool Cast<T>(Type type, ref object obj, TryParse<T> tryParse)
        {
            if (type == typeof(T))
            {
                T value;
                if (tryParse(obj.ToString(), out value))
                {
                    obj = value;
                    return true;
                }
            }
            return false;
        }

        public static object Cast(Type type, object obj)
        {
            if (obj != null)
            {
                Type fromtype = obj.GetType();
                if (fromtype == typeof(string))
                {
                    // Only the entry whose T equals type can act, so the order does not change the
                    // result; if that parse fails, every later check misses and the string reaches
                    // the end unchanged. E.g. type int with "42" returns 42, with "abc" returns
                    // "abc". Decimal, double, float and DateTime parsing use the current culture.
                    if (Cast<bool>(type, ref obj, bool.TryParse)) return obj;
                    if (Cast<byte>(type, ref obj, byte.TryParse)) return obj;
                    if (Cast<sbyte>(type, ref obj, sbyte.TryParse)) return obj;
                    if (Cast<char>(type, ref obj, char.TryParse)) return obj;
                    if (Cast<decimal>(type, ref obj, decimal.TryParse)) return obj;
                    if (Cast<double>(type, ref obj, double.TryParse)) return obj;
                    if (Cast<float>(type, ref obj, float.TryParse)) return obj;
                    if (Cast<int>(type, ref obj, int.TryParse)) return obj;
                    if (Cast<uint>(type, ref obj, uint.TryParse)) return obj;
                    if (Cast<long>(type, ref obj, long.TryParse)) return obj;
                    if (Cast<ulong>(type, ref obj, ulong.TryParse)) return obj;
                    if (Cast<short>(type, ref obj, short.TryParse)) return obj;
                    if (Cast<ushort>(type, ref obj, ushort.TryParse)) return obj;
                    if (Cast<DateTime>(type, ref obj, DateTime.TryParse)) return obj;
                    if (Cast<TimeSpan>(type, ref obj, TimeSpan.TryParse)) return obj;
                    if (type == typeof(string)) return obj;
                    if (type.IsEnum)
                    {
                        // IsDefined matches member names case-sensitively; any other string is
                        // first converted to the enum's underlying type, e.g. "3" for an
                        // int-backed enum becomes 3 and then the enum value 3, whether a member
                        // has that value or not.
                        if (Enum.IsDefined(type, (string)obj))
                            return Enum.Parse(type, (string)obj);
                        else
                        {
                            var value = Cast(Enum.GetUnderlyingType(type), obj);
                            return Enum.ToObject(type, value);
                        }
                    }
                    return obj;  // Don't know how to convert
                }
                else if (fromtype == typeof(int))
                {
                    int value = (int)obj;
                    // Narrowing casts keep the low bits in the default unchecked context: 300 to
                    // byte gives 44, and -1 to uint gives 4294967295.
                    if (type == typeof(bool)) return value != 0;
                    if (type == typeof(sbyte)) return (sbyte)value;
                    if (type == typeof(byte)) return (byte)value;
                    if (type == typeof(short)) return (short)value;
                    if (type == typeof(ushort)) return (ushort)value;
                    if (type == typeof(int)) return value;
                    if (type == typeof(uint)) return (uint)value;
                    if (type == typeof(long)) return (long)value;
                    if (type == typeof(ulong)) return (ulong)value;
                    if (type == typeof(float)) return (float)value;
                    if (type == typeof(double)) return (double)value;
                    if (type == typeof(decimal)) return (decimal)value;
                    if (type == typeof(string)) return value.ToString();
                    // The number is handed to XTime as a millisecond timestamp.
                    if (type == typeof(DateTime)) return XTime.TimestampMillisecondsToDateTime(value);
                }
                else if (fromtype == typeof(long))
                {
                    long value = (long)obj;
                    if (type == typeof(bool)) return value != 0;
                    if (type == typeof(sbyte)) return (sbyte)value;
                    if (type == typeof(byte)) return (byte)value;
                    if (type == typeof(short)) return (short)value;
                    if (type == typeof(ushort)) return (ushort)value;
                    if (type == typeof(int)) return (int)value;
                    if (type == typeof(uint)) return (uint)value;
                    if (type == typeof(long)) return value;
                    if (type == typeof(ulong)) return (ulong)value;
                    if (type == typeof(float)) return (float)value;
                    if (type == typeof(double)) return (double)value;
                    if (type == typeof(decimal)) return (decimal)value;
                    if (type == typeof(string)) return value.ToString();
                    if (type == typeof(DateTime)) return XTime.TimestampMillisecondsToDateTime((long)obj);
                }
                else if (fromtype == typeof(double))
                {
                    double value = (double)obj;
                    if (type == typeof(bool)) return value != 0;
                    // Casting to an integer type drops the fraction, e.g. 2.9 to int gives 2.
                    if (type == typeof(sbyte)) return (sbyte)value;
                    if (type == typeof(byte)) return (byte)value;
                    if (type == typeof(short)) return (short)value;
                    if (type == typeof(ushort)) return (ushort)value;
                    if (type == typeof(int)) return (int)value;
                    if (type == typeof(uint)) return (uint)value;
                    if (type == typeof(long)) return (long)value;
                    if (type == typeof(ulong)) return (ulong)value;
                    if (type == typeof(float)) return (float)value;
                    if (type == typeof(double)) return value;
                    if (type == typeof(decimal)) return (decimal)value;
                    if (type == typeof(string)) return value.ToString();
                    // Fractional milliseconds are dropped by the long cast before conversion.
                    if (type == typeof(DateTime)) return XTime.TimestampMillisecondsToDateTime((long)(double)obj);
                }
                else if (fromtype.IsEnum)
                {
                    // Convert works on the enum's numeric value, so a member with value 2 gives
                    // int 2, while string gives the member name.
                    if (type == typeof(bool)) return Convert.ToBoolean(obj);
                    if (type == typeof(sbyte)) return Convert.ToSByte(obj);
                    if (type == typeof(byte)) return Convert.ToByte(obj);
                    if (type == typeof(short)) return Convert.ToInt16(obj);
                    if (type == typeof(ushort)) return Convert.ToUInt16(obj);
                    if (type == typeof(int)) return Convert.ToInt32(obj);
                    if (type == typeof(uint)) return Convert.ToUInt32(obj);
                    if (type == typeof(long)) return Convert.ToInt64(obj);
                    if (type == typeof(ulong)) return Convert.ToUInt64(obj);
                    if (type == typeof(string)) return obj.ToString();
                }
                else
                {
                    // Non-null only when the target implements IList<>; its first generic argument
                    // becomes the element type below.
                    var list = Reflection.HasGenericInterface(type, typeof(System.Collections.Generic.IList<>));
                    if (list != null)
                    {
                        if (type.IsAssignableFrom(fromtype)) // fromtype is list some subclass
                            return obj;                      // Don't bother attempting to convert to another list
                        var source = obj as IEnumerable;
                        if (source != null)
                        {
                            var contentType = list.GetGenericArguments()[0];
                            var listType = (typeof(System.Collections.Generic.List<>)).MakeGenericType(contentType);
                            // The result is always a List of the element type, built by
                            // reflection, and items that Cast cannot convert are passed to Add
                            // unchanged.
                            var newList = Activator.CreateInstance(listType);
                            var add = (newList.GetType()).GetMethod("Add");
                            var args = new object[1];
                            foreach (var item in source)
                            {
                                args[0] = Lexical.Cast(contentType, item);
                                add.Invoke(newList, args);
                            }
                            return newList;
                        }
                    }
                }
            }
            // Null input and every unmatched source and target pair end here with the input
            // returned as is.
            return obj;
        }
    }
}

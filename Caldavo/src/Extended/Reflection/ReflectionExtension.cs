using UnityEngine;

namespace Caldavo.Extended.Reflection
{
    public static class ReflectionExtension
    {
        /// <summary>
        /// Get field value via Reflection
        /// </summary>
        /// <typeparam name="T"> The type you want to cast the value to </typeparam>
        /// <param name="obj"> This object </param>
        /// <param name="fieldName"> The field name </param>
        public static T GetField<T>(this object obj, string fieldName)
        {
            // Searches the runtime type's instance fields, public or not. Private fields declared
            // on a base class are not found. An unknown name or a failed cast to T throws.
            return (T)obj.GetType().GetField(fieldName,
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic)
                    .GetValue(obj);
        }
        // Extension method to call a method with reflection
        public static void InvokeMethod(this object obj, string methodName, params object[] args)
        {
            // Unlike GetField, an unknown method name is silently ignored. Overloaded names make
            // GetMethod throw.
            var methodInfo = obj.GetType().GetMethod(methodName,
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);
            methodInfo?.Invoke(obj, args);
        }
    }
}

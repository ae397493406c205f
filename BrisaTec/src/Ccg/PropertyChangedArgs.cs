/*
 * Event argument types for property and collection change notifications, plus helpers that assign
 * a backing field and raise a PropertyChangedArgs event only when the value changes. Each helper
 * returns true whenever it detects a change, even if the handler is null and nothing is invoked.
 */
using System;

namespace BrisaTec.Ccg
{
    public class PropertyChangedArgs : EventArgs
    {
        public readonly string PropertyName;

        public PropertyChangedArgs(string propertyName)
        {
            this.PropertyName = propertyName;
        }
    }

    public class CollectionChangedArgs : EventArgs
    {
        public readonly CollectionChangeType Type;

        public CollectionChangedArgs(CollectionChangeType changeType)
        {
            this.Type = changeType;
        }
    }

    public static class PropertyChangedUtil
    {
        /// <summary>Assigns and raises when the value differs by default equality.</summary>
        public static bool RaiseIf<T>(object sender, EventHandler<PropertyChangedArgs> handler, ref T field, T value, string propertyName)
        {
            // Delegates to the comparer overload with the type's default equality comparer.
            return RaiseIf(sender, handler, ref field, value, System.Collections.Generic.EqualityComparer<T>.Default.Equals, propertyName);
        }

        public static bool RaiseIf<T>(object sender, EventHandler<PropertyChangedArgs> handler,
            ref T field, T value, Func<T, T, bool> comparer, string propertyName)
        {
            // The comparer returns true for equal values; in that case the field is left untouched
            // and no event is raised.
            if (!comparer(field, value))
            {
                field = value;
                handler?.Invoke(sender, new PropertyChangedArgs(propertyName));

                return true;
            }

            return false;
        }

        public static bool RaiseIf<T>(object sender, EventHandler<PropertyChangedArgs> handler,
            ref T? field, T? value, string propertyName) where T : struct
        {
            // A change means exactly one side has a value, or both have values that differ by
            // Equals. So null to 5 raises the event, while null to null does not.
            if ((field.HasValue && value.HasValue && !field.Value.Equals(value.Value))
                || field.HasValue != value.HasValue)
            {
                field = value;
                handler?.Invoke(sender, new PropertyChangedArgs(propertyName));

                return true;
            }

            return false;
        }

        /// <summary>
        /// Never assigns a field; it is meant for derived values where the caller computes the old
        /// and new results itself.
        /// </summary>
        public static bool RaiseIfComputedChanged<T>(object sender, EventHandler<PropertyChangedArgs> handler,
            T oldValue, T newValue, Func<T, T, bool> comparer, string propertyName)
        {
            if(!comparer(oldValue, newValue))
            {
                handler?.Invoke(sender, new PropertyChangedArgs(propertyName));

                return true;
            }

            return false;
        }
    }
}

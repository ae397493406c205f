namespace BrisaTec.Ccg {
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Maintains a response lookup table for messages of a specified type.
    /// Messages without a registered handler are ignored.
    /// </summary>
    public class PropertyChangeResponseTable {
        /// <summary>
        /// A method with the following signature (void, Property, T).
        /// </summary>
        public delegate void MessageHandler<T>(Property property, T value);

        /// <summary>
        /// Maintains a list of query response handlers requested by this instance.
        /// </summary>
        /// <remarks>
        /// MessageHandlers are of type void, Property and int. The Property
        /// parameter will be the Property being registered for.
        /// </remarks>
        [SuppressMessage("Microsoft.Performance", "CA1051:DoNotDeclareVisibleInstanceFields")]
        [SuppressMessage("Microsoft.Reliability", "CA2006:UseSafeHandleToEncapsulateNativeResources")]
        private readonly Dictionary<Property, MessageHandler<int>> tableInt = new Dictionary<Property, MessageHandler<int>>();
        private readonly Dictionary<Property, int> lastValueInt = new Dictionary<Property, int>();

        /// <summary>
        /// A late subscriber receives the last known value immediately, before it is added to the
        /// table. It is not called if the property was never activated.
        /// </summary>
        private void register<T>(Dictionary<Property, MessageHandler<T>> table, Dictionary<Property, T> lastValueTable, Property property, MessageHandler<T> handler) {
            T lastValue;
            if (lastValueTable.TryGetValue(property, out lastValue)) {
                handler(property, lastValue);
            }

            if (!table.ContainsKey(property)) {
                table.Add(property, null);
            }

            // Remove the handler before adding it. This prevents the event handler
            // from being added more than once.
            table[property] -= handler;
            table[property] += handler;
        }

        /// <summary>
        /// Registers a response for the given message code.
        /// </summary>
        /// <param name="property">The property to register for.</param>
        /// <param name="handler">A MessageHandler method.</param>
        public void Register(Property property, MessageHandler<int> handler) {
            register<int>(tableInt, lastValueInt, property, handler);
        }

        private void unregister<T>(Dictionary<Property, MessageHandler<T>> table, Property property, MessageHandler<T> handler) {
            if (table.ContainsKey(property)) {
                // The cached last value is kept after unregistering, so registering again replays
                // it.
                table[property] -= handler;
            }
        }

        /// <summary>
        /// Removes a response for the given message code.
        /// </summary>
        /// <param name="property">The message code.</param>
        /// <param name="handler">The MessageHandler method to remove.</param>
        public void Unregister(Property property, MessageHandler<int> handler) {
            unregister<int>(tableInt, property, handler);
        }

        private void activate<T>(Dictionary<Property, MessageHandler<T>> table, Dictionary<Property, T> lastValueTable, Property property, T value) {
            // Handlers see the new value before the cache is updated. If a handler registers
            // another handler during the call, the new one gets the old value replayed.
            if (table.ContainsKey(property) && table[property] != null) {
                table[property](property, value);
            }
            // The value is cached even when no handler is registered, so later registrations still
            // receive it.
            lastValueTable[property] = value;
        }

        /// <summary>
        /// Activates any response handlers associated with the message code.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="value">The value.</param>
        /// <remarks>
        /// To be notified when the value changes use <see cref="Register(Property, MessageHandler{int})"/>.
        /// </remarks>
        public void Activate(Property property, int value) {
            activate<int>(tableInt, lastValueInt, property, value);
        }
    }
}

namespace BrisaTec.Ccg {
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Maintains a response lookup table for messages of a specified type.
    /// Messages without a registered handler are ignored.
    /// </summary>
    public class MessageResponseTable {
        /// <summary>
        /// Maintains a list of query response handlers requested by this instance.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1051:DoNotDeclareVisibleInstanceFields")]
        [SuppressMessage("Microsoft.Reliability", "CA2006:UseSafeHandleToEncapsulateNativeResources")]
        private Dictionary<EMessage, MessageHandler> table = new Dictionary<EMessage, MessageHandler>();

        /// <summary>
        /// A method with the following signature (void, NetMessage).
        /// </summary>
        public delegate void MessageHandler(NetMessage untypedMessage);

        /// <summary>
        /// Registers a response for the given message code.
        /// </summary>
        /// <param name="emsg">The message code.</param>
        /// <param name="handler">A MessageHandler method.</param>
        public void Register(EMessage emsg, MessageHandler handler) {
            // A null entry is added first because the indexer would throw on a missing key before
            // -= could run.
            if (!this.table.ContainsKey(emsg)) {
                this.table.Add(emsg, null);
            }

            // Remove the handler before adding it. This prevents the event handler
            // from being added more than once.
            this.table[emsg] -= handler;
            this.table[emsg] += handler;
        }

        /// <summary>
        /// Removes a response for the given message code.
        /// </summary>
        /// <param name="emsg">The message code.</param>
        /// <param name="handler">The MessageHandler method to remove.</param>
        public void Unregister(EMessage emsg, MessageHandler handler) {
            if (this.table.ContainsKey(emsg)) {
                // Removing the last handler leaves null under the key. Activate checks for that.
                this.table[emsg] -= handler;
            }
        }

        /// <summary>
        /// Activates any response handlers associated with the message code.
        /// </summary>
        /// <param name="untypedMessage">Untyped network message.</param>
        public void Activate(NetMessage untypedMessage) {
            // Filter messages without a registered response.
            if (this.table.ContainsKey(untypedMessage.EMessage) && this.table[untypedMessage.EMessage] != null) {
                // All handlers run synchronously in registration order. An exception thrown by one
                // handler stops the ones after it.
                this.table[untypedMessage.EMessage](untypedMessage);
            }
        }
    }
}

/*
 * Keeps a scene-level record of the message handlers it registers with the client's global message
 * handler. On destruction, every handler still recorded is unregistered from the global handler.
 * Register and Unregister forward each call to the global handler and keep the local list in step.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class SceneMessageHandlers : SceneSingleton<SceneMessageHandlers>
	{
		private class RegisteredMessageHandler
		{
			public EMessage EMessage;
			public MessageResponseTable.MessageHandler Handler;

			public RegisteredMessageHandler(EMessage emessage, MessageResponseTable.MessageHandler handler)
			{
				EMessage = emessage;
				Handler = handler;
			}
		}

		private readonly List<RegisteredMessageHandler> RegisteredHandlers = new List<RegisteredMessageHandler>();

		public void RegisterMessageHandler(EMessage emessage, MessageResponseTable.MessageHandler handler)
		{
			RegisteredHandlers.Add(new RegisteredMessageHandler(emessage, handler));
			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(emessage, handler);
		}

		public void UnregisterMessageHandler(EMessage emessage, MessageResponseTable.MessageHandler handler)
		{
			// The index advances only when nothing is removed, so every matching pair is dropped,
			// including duplicates left by repeated registration.
			for (int i = 0; i < RegisteredHandlers.Count;)
			{
				var registered = RegisteredHandlers[i];
				if (registered.EMessage == emessage && registered.Handler == handler)
				{
					RegisteredHandlers.RemoveAt(i);
				}
				else
				{
					i++;
				}
			}
			GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(emessage, handler);
		}

		public override void OnDestroy()
		{
			foreach (var registered in RegisteredHandlers)
			{
				// This unregisters each recorded pair once, so a handler that was registered twice
				// is unregistered twice.
				GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(registered.EMessage, registered.Handler);
			}
			RegisteredHandlers.Clear();

			base.OnDestroy();
		}
	}
}

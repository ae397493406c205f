/*
 * Lets a panel act through a button: it finds the XButton on the same object, or through a
 * ProxyButton's Instance, and forwards interactable, text and click action to it. Reading
 * Interactable also shows the panel first when it is inactive.
 */
using UnityEngine;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
	public class XButtonExtender : XPanel
	{
		public XButton Button
		{
			get
			{
				// A direct XButton wins over a ProxyButton; with neither present the result is
				// null.
				XButton button = GetComponent<XButton>();
				if (button == null)
				{
					ProxyButton PButton = GetComponent<ProxyButton>();
					if (PButton != null)
						button = PButton.Instance;
				}
				return button;
			}
		}

		public override bool Interactable
		{
			get
			{
				// Reading the flag has a side effect: an inactive panel is shown before the
				// button's state is returned.
				if (!IsActive())
				{
					// this ensures we can click on this panel; we should rationalize this and ProxyButton
					Show();
				}
				return Button.Interactable;
			}
			set
			{
				Button.Interactable = value;
			}
		}

		public void SetText(string text)
		{
			Button.SetText(text);
		}

		public void SetClickAction(UnityEngine.Events.UnityAction action)
		{
			Button.SetClickAction(action);
		}
	}
}

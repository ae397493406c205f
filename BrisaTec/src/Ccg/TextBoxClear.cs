using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Text box with a clear button.
	/// </summary>
	public class TextBoxClear : MonoBehaviour
	{
		#region Public Attributes

		/// <summary>
		/// Source text box.
		/// </summary>
		public InputField TextBox;

		/// <summary>
		/// Input display.
		/// </summary>
		public RectTransform Text;

		/// <summary>
		/// Clear button.
		/// </summary>
		public Button ClearButton;

		#endregion

		#region Private Attributes

		private float TextBoxWidth;
		private float ClearButtonWidth;
		private float PivotDx;

		#endregion

		#region Public Methods

		/// <summary>
		/// Awakes, called when the script instance is being loaded.
		/// </summary>
		private void Awake()
		{
			// This cannot be done in the Start() method.
			// In Start() component transforms may not have been adjusted yet.
			CalculateSizes();
		}

		/// <summary>
		/// Calculates sizes of underlying components.
		/// </summary>
		public void CalculateSizes()
		{
			// sizeDelta equals the real width only when the anchors do not stretch horizontally.
			ClearButtonWidth = ClearButton.GetComponent<RectTransform>().sizeDelta.x;
			TextBoxWidth = TextBox.GetComponent<RectTransform>().sizeDelta.x;
			// Pivot shift is half the button's share of the box. For example, a 200 box with a 40
			// button gives (1 - 160/200) * 0.5 = 0.1. A zero width avoids division by zero.
			PivotDx = TextBoxWidth != 0 ? (1 - (TextBoxWidth - ClearButtonWidth) / TextBoxWidth) * .5f : 0;
		}

		/// <summary>
		/// Adjusts widget appearance.
		/// </summary>
		/// <param name="value">Text box value.</param>
		public void OnTextChanged(string value)
		{
			// The activeSelf check makes the shift happen once per empty-to-text change, so
			// repeated typing does not keep moving the display.
			if (!string.IsNullOrEmpty(value) && !ClearButton.gameObject.activeSelf)
			{
				// Move input display to not collide with clear button.

				ClearButton.gameObject.SetActive(true);

				var offsetMaxX = Text.offsetMax.x;
				var offsetMinX = Text.offsetMin.x;

				// The pivot shift and right offset must be undone with the same values below, or
				// the display drifts on every cycle.
				Text.pivot = new Vector2(Text.pivot.x + PivotDx, Text.pivot.y);
				Text.offsetMax = new Vector2(offsetMaxX - ClearButtonWidth, Text.offsetMax.y);
				// Reassigning offsetMin with its saved x keeps the left edge where it was after
				// the pivot change.
				Text.offsetMin = new Vector2(offsetMinX, Text.offsetMin.y);
			}
			else if (string.IsNullOrEmpty(value) && ClearButton.gameObject.activeSelf)
			{
				// Move back input display as clear button is no longer necessary.

				ClearButton.gameObject.SetActive(false);

				var offsetMaxX = Text.offsetMax.x;
				var offsetMinX = Text.offsetMin.x;

				Text.pivot = new Vector2(Text.pivot.x - PivotDx, Text.pivot.y);
				Text.offsetMax = new Vector2(offsetMaxX + ClearButtonWidth, Text.offsetMax.y);
				Text.offsetMin = new Vector2(offsetMinX, Text.offsetMin.y);
			}
		}

		/// <summary>
		/// Clear source text box.
		/// </summary>
		public void Clear()
		{
			TextBox.text = string.Empty;
		}

		#endregion
	}
}

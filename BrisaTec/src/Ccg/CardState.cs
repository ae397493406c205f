namespace BrisaTec.Ccg {
	/// <summary>
	/// Defines the state that a card can be in.
	/// </summary>
	public enum CardState {
		/// <summary>
		/// Zoom moves through Zooming, Zoomed and Unzooming, and AltZoomed is a separate state.
		/// </summary>
		None,
		Drawing,
		Adjusting,
		SnapToHand,
		IdleInHand,
		Dragging,
		Targeting,
		Zooming,
		Zoomed,
		Unzooming,
		AltZoomed,
		Burning,
		Casting,
		InPlay,
		PendingCast,
		Animating,
		IdleInGraveyard,
		IdleInLibrary,
		CardWheel,
		PendingDestruction,
		DisplayOnly
	}
}

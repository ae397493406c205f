namespace BrisaTec.Ccg {
	/// <summary>
	/// Card refers to cards in the deck, not to cards on the board.
	/// </summary>
	public enum GameEventTargetType {
		Creature,
		LaneEnchantment,
		Player,
		Card, // cards in deck
	}
}

namespace BrisaTec.Ccg {
	// Must be in sync with the table CardBurnStyles.
	// Defines how a card goes back into IPlayer.Library object
	// when it gets burned
	public enum CardBurnStyle {
		// The card is thrown into the deck and shuffled
		ShuffleIntoLibrary = 0,

		// The card is placed at the bottom of the deck, like London Tribute
		AddToLibraryBottom = 1
	}
}

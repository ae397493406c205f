namespace BrisaTec.Ccg {
	/// <summary>
	/// The trailing comments give the targeting pattern each style stands for.
	/// </summary>
	public enum AiStyle {
		None,
		Buff, //One Target
		Infuse, //One Friendly Target
		Debuff, //One Enemy Target
		Foul, //All Enemy Targets - think Arctic Chill
		Allfather, //Draw a total of (2) cards for you and/or all allies. - buffs hand cards
		MassAttackBuff, //multiple friendly targets
		MassBuff, //globals and Hand Buffs
		Kolobok, //heal or protect only if target would die on their turn
		UseMe, //use this first (or close) in hand fixed draw order
		NoOccupy, //don't use this on divination or draw and shuffle
	}
}

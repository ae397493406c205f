/*
 * Four rarity tiers in order; Count equals 4, the tier count.
 */
namespace BrisaTec.Ccg {
	public enum CardRarity {
		Common,
		Uncommon,
		Rare,
		Epic,
		Count,
	}
}

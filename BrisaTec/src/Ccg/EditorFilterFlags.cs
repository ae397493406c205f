/*
 * Editor filter bit flags, one bit per filter from ShowUnowned at 1 up to ShowWild at 1 << 25,
 * plus combined masks.
 */
using System;

namespace BrisaTec.Ccg {
	[Flags]
	public enum EditorFilterFlags {
		ShowUnowned = 1,

		ShowMana0 = 1 << 1,
		ShowMana1 = 1 << 2,
		ShowMana2 = 1 << 3,
		ShowMana3 = 1 << 4,
		ShowMana4 = 1 << 5,
		ShowMana5 = 1 << 6,

		ShowCreatures = 1 << 7,
		ShowSpells = 1 << 8,
		ShowLaneEnchantments = 1 << 9,
		ShowArtifacts = 1 << 10,

		ShowCommons = 1 << 11,
		ShowUncommons = 1 << 12,
		ShowRares = 1 << 13,
		ShowMythics = 1 << 14,

		ShowCost1 = 1 << 15,
		ShowCost2 = 1 << 16,
		ShowCost3 = 1 << 17,
		ShowCost4 = 1 << 18,
		ShowCost5 = 1 << 19,
		ShowCost6Plus = 1 << 20,

		ShowCraftingUnmake = 1 << 21,
		ShowCraftingMake = 1 << 22,

		HideZero = 1 << 23, //don't show glowing card for 0 count cards

		ShowPathsAndPowers = 1 << 24,
		ShowWild = 1 << 25,

		/// <summary>
		/// All is ~0, so every bit is set, including bits no member names.
		/// </summary>
		All = ~0,

		/// <summary>
		/// Grouping masks built by OR; AllMana is bits 1 to 6, 2+4+8+16+32+64 = 126.
		/// </summary>
		AllMana = ShowMana0 | ShowMana1 | ShowMana2 | ShowMana3 | ShowMana4 | ShowMana5,
		AllTypes = ShowCreatures | ShowSpells | ShowLaneEnchantments | ShowArtifacts,
		AllRarities = ShowCommons | ShowUncommons | ShowRares | ShowMythics,
		AllCosts = ShowCost1 | ShowCost2 | ShowCost3 | ShowCost4 | ShowCost5 | ShowCost6Plus,
	}
}

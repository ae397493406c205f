/*
 * Describes what an ability costs to activate, with value equality so
 * CardAbilityDatabase.MapAbilityCost can use costs as costmap keys and swap each equal cost for
 * the first one registered. HasCost reports whether any field asks for something, and
 * CostGemsRemaining reads one bit of a mana-type mask. GetHashCode and Equals must stay in step:
 * costs that Equals accepts need the same hash.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using UnityEngine;

namespace BrisaTec.Ccg {
	[Serializable]
	public class SCardAbilityCost : IEquatable<SCardAbilityCost> {
		[OmitIfDefault] public bool costAction;
		[OmitIfDefault] public bool costEnergyAction;
		[OmitIfDefault] public bool costSacrificeSelf;
		[OmitIfDefault] public bool costManaRemaining;
		public int[] costMana;
		[OmitIfDefault] public int costDiscardCards;
		[OmitIfDefault] public int costSacrificeGem;
		[OmitIfDefault] public int costSacrificeCreature;
		[OmitIfDefault] public int costCreatureLife;
		[OmitIfDefault] public int costPlayerLife;
		[OmitIfDefault] public int costEnergy;


		// Bit mask of mana types, one bit per ManaType.
		[OmitIfDefault] public byte costGemsRemaining;


		/// <summary>
		/// Returns crc as given, so a cost adds nothing to a running checksum.
		/// </summary>
		public uint Checksum(uint crc, ChecksumFlags checksumFlags) {
			return crc;
		}

		public uint Print(System.Text.StringBuilder strb, uint crc, ChecksumFlags checksumFlags) {
			return crc;
		}

		/// <summary>
		/// A non-null costMana counts as a cost even if every entry is zero.
		/// </summary>
		public bool HasCost {
			get {
				return costAction ||
					   costEnergyAction ||
					   costSacrificeSelf ||
					   costManaRemaining ||
					   costMana != null ||
					   costDiscardCards > 0 ||
					   costSacrificeGem > 0 ||
					   costSacrificeCreature > 0 ||
					   costPlayerLife > 0 ||
					   costCreatureLife > 0 ||
					   costEnergy > 0 ||
					   costGemsRemaining > 0;
			}
		}

		/// <summary>
		/// Example: a manaType of 2 tests mask 4, so costGemsRemaining 5 (bits 0 and 2) gives true,
		/// while a manaType of 1 gives false.
		/// </summary>
		public bool CostGemsRemaining(ManaType manaType) {
			return (costGemsRemaining & (1 << (int)manaType)) != 0;
		}

		public override int GetHashCode() {
			var hash = 0;

			// Each bool hashes as 0 when set and 1 when clear. costManaRemaining and
			// costGemsRemaining are left out of the hash but still compared by Equals, so equal
			// costs still hash alike.
			hash = Algorithm.HashCombine(hash, costAction ? 0 : 1);
			hash = Algorithm.HashCombine(hash, costEnergyAction ? 0 : 1);
			hash = Algorithm.HashCombine(hash, costSacrificeSelf ? 0 : 1);
			if (costMana != null) {
				foreach(var cost in costMana) {
					hash = Algorithm.HashCombine(hash, cost);
				}
			}
			hash = Algorithm.HashCombine(hash, costDiscardCards);
			hash = Algorithm.HashCombine(hash, costSacrificeGem);
			hash = Algorithm.HashCombine(hash, costSacrificeCreature);
			hash = Algorithm.HashCombine(hash, costCreatureLife);
			hash = Algorithm.HashCombine(hash, costPlayerLife);
			hash = Algorithm.HashCombine(hash, costEnergy);

			return hash;
		}

		public bool Equals(SCardAbilityCost other) {
			if (other == null) {
				return false;
			}

			if (ReferenceEquals(this, other)) {
				return true;
			}

			// A null costMana and an empty one both count as length 0 and are equal, matching the
			// hash, where neither adds anything.
			if (costMana != null || other.costMana != null) {
				var costManaLength = costMana != null ? costMana.Length : 0;
				var otherCostManaLength = other.costMana != null ? other.costMana.Length : 0;

				if (costManaLength != otherCostManaLength) {
					return false;
				}

				for (var index = 0; index < costManaLength; index++) {
					if (costMana[index] != other.costMana[index]) {
						return false;
					}
				}
			}

			if (costAction != other.costAction ||
				costEnergyAction != other.costEnergyAction ||
				costSacrificeSelf != other.costSacrificeSelf ||
				costManaRemaining != other.costManaRemaining ||
				costDiscardCards != other.costDiscardCards ||
				costSacrificeGem != other.costSacrificeGem ||
				costSacrificeCreature != other.costSacrificeCreature ||
				costCreatureLife != other.costCreatureLife ||
				costPlayerLife != other.costPlayerLife ||
				costEnergy != other.costEnergy ||
				costGemsRemaining != other.costGemsRemaining) {

				return false;
			}

			return true;
		}

		public override bool Equals(object obj) {
			if (obj == null) {
				return false;
			}

			var asCardAbilityCost = obj as SCardAbilityCost;
			if (asCardAbilityCost == null) {
				return false;
			}

			return Equals(asCardAbilityCost);
		}
	}
}

/*
 * Read-only inputs for building card text: editor flag, highlighted ability index, font sizes,
 * area height, flavor materials and stealth state.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
	public interface IBuildCardTextData {
		bool IsEditor { get; }
		int HighlightedAbilityIndex { get; }
		float CardTextFontSize { get; }
		float CardTextMinFontSize { get; }

		float CardTextAreaHeight { get; }

		Material FlavorMaterial { get; }
		Material HighlightedAbilityFlavorMaterial { get; }

		bool HasBrokenStealth { get; }
	}
}

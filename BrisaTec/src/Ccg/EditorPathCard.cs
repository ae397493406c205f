/*
 * Path-card variant of the editor card. After the base setup it shows a lock plate on unowned
 * cards, colors the name differently for phantom cards, writes the localized path type and lays an
 * extra text-art texture from the card's relic data over the normal art. Its nested text-build
 * data feeds path-card font sizes, text area height and flavor material to the base text builder.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	#region Types

	#region Classes

	#region Public

	public class EditorPathCard : BaseEditorCard {
		#region Fields

		public MeshRenderer textArtMesh;

		#endregion

		#region Properties

		#region View

		/// <summary>
		/// Art proportions come from the path-card UI setting, and the gallery is turned off for
		/// this card type.
		/// </summary>
		public override float ArtInverseAspectRatio => GameDatabase.Instance.uiData.PathCardArtInverseAspectRatio;
		public override bool AllowGallery => false;

		#endregion

		#endregion

		#region Methods

		#region MonoBehaviour implementation

		public void Awake() {
			awake();
		}

		#endregion

		#region BaseEditorCard implementation

		/// <summary>
		/// The extra steps run only when the base setup reports that it ran, so a skipped setup
		/// leaves lock plate, art and name color as they were; the base result is returned
		/// unchanged.
		/// </summary>
		public override bool Setup(bool force = false, bool unselect = true) {
			var setup = base.Setup(force, unselect);
			if (setup) {
				ShowLockPlate(!IsOwned);
				setupArt(CardData);
				if (nameText != null) {
					nameText.color = Phantom ? GameDatabase.UiData.CardNameColorPhantom : GameDatabase.UiData.CardNameColor;
				}
			}
			return setup;
		}

		protected override void setupType(CardData carddata) {
			// Both the card data and the type label must exist; otherwise Verify fails and the
			// label keeps its old text.
			if (XDebug.Verify(carddata != null && typeText != null)) {
				typeText.Text = CardData.LocalizedPathCardTypeString;
			}
		}

		#endregion

		#region Drag

		public void BeginDrag() {
		}

		public void EndDrag() {
		}

		#endregion

		#region Other methods

		protected override IBuildCardTextData getBuildCardTextData() {
			return new BuildCardTextDataEditorPathCard(this);
		}

		public override string ToString() {
			return string.Format("EditorPathCard({0})", Name);
		}

		protected override void setupArt(CardData carddata) {
			base.setupArt(carddata);

			// Text art is looked up among relic data by the card's guid; with no entry or an empty
			// textart, textArtMesh is left untouched.
			var relicData = CardDatabase.Instance.Relics.GetRelicData(carddata.guid);
			if (relicData != null && !string.IsNullOrEmpty(relicData.textart)) {
				CardUtil.SetupMeshArt(textArtMesh, relicData.textart, IsGray,
					true, ArtTextureQuality.Default, ArtInverseAspectRatio, info.Data.name);
			}
		}

		#endregion

		#endregion

		#region Other

		#region BuildCardTextDataEditorPathCard

		private class BuildCardTextDataEditorPathCard : BuildCardTextDataBaseEditorCard {
			#region Fields

			private readonly EditorPathCard Card;

			#endregion

			#region Properties

			public override float CardTextFontSize => GameDatabase.UiData.PathCardFontSize;
			public override float CardTextMinFontSize => GameDatabase.UiData.PathCardFontSizeMin;
			public override float CardTextAreaHeight => GameDatabase.UiData.PathCardTextAreaHeight;
			public override Material FlavorMaterial => GameDatabase.UiData.PathCardFlavorTextMaterial;

			#endregion

			public BuildCardTextDataEditorPathCard(EditorPathCard card) {
				Card = card;
			}
		}

		#endregion

		#endregion
	}

	#endregion

	#endregion

	#endregion
}

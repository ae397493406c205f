/*
 * One tile in the art gallery grid: Init stores the owning ArtCollectionUi, the art framing, the
 * hidden flag and the name, then SetupArt builds the tile's art material and texture, and clicks
 * are forwarded to the owning ArtCollectionUi. SetupArt does its work once per tile unless forced,
 * and marks itself done only when the framing is valid.
 */
using UnityEngine;

using BrisaTec.Util;

namespace BrisaTec.Ccg {
	using UnityEngine.Events;

	using UnityEngine.EventSystems;

	public class ArtCollectionSlug : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
	{
		public MeshRenderer artMesh;

		public Transform ArtMeshParent;
		public Material CardArtHiddenMaterial;

		bool artSetup;

		public ArtCollectionUi ArtCollectionUi { get; private set; }

		public float ArtInverseAspectRatio => 1f;

		public GUID Framing { get; private set; }
		public bool Hidden { get; private set; }
		public string Name { get; private set; }

		/// <summary>
		/// The getter lazily takes the renderer's own material instance; the setter assigns a
		/// shared material and destroys that instance, so the next get copies the new shared
		/// material.
		/// </summary>
		protected Material ArtMaterial
		{
			get
			{
				if (artMaterialInstance == null)
				{
					artMaterialInstance = artMesh.material;
				}
				return artMaterialInstance;
			}
			set
			{
				artMesh.sharedMaterial = value;
				GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
			}
		}
		Material artMaterialInstance;

		void OnDestroy()
		{
			GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
		}

		void OnEnable()
		{
			SetupArt(false, ArtTextureQuality.Low);
		}

		public void Init(ArtCollectionUi artCollectionUi, GUID framing, bool hidden, string name)
		{
			ArtCollectionUi = artCollectionUi;
			Framing = framing;
			Hidden = hidden;
			Name = name;

			SetupArt(false, ArtTextureQuality.Low);
		}

		public void SetupArt(bool force, ArtTextureQuality textureQuality)
		{
			// With an invalid Framing, artSetup stays false, so every later call, including the
			// one from OnEnable, tries again.
			if (!artSetup || force)
			{
				if (Framing.IsValid)
				{
					if (XDebug.Verify(artMesh != null))
					{
						ArtMaterial = Hidden ? CardArtHiddenMaterial : GlobalSingleton<GameDatabase>.Instance.uiData.ArtMaterial;

						CardUtil.SetupMeshArt(ArtMaterial, Framing, CardUtil.LoadTexture(Framing, textureQuality), ArtInverseAspectRatio, Name);
					}

					artSetup = true;
				}
			}
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (XDebug.Verify(ArtCollectionUi != null))
				ArtCollectionUi.OnPointerClick(this);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
		}

		public void OnPointerExit(PointerEventData eventData)
		{
		}
	}
}

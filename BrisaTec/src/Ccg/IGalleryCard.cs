using UnityEngine;

namespace BrisaTec.Ccg {
	public interface IGalleryCard {
		GameObject GameObject { get; }

		/// <summary>
		/// Framing is a GUID that identifies the frame.
		/// </summary>
		Transform Transform { get; }
		GUID Framing { get; }

		MeshRenderer ArtMesh { get; }
		/// <summary>
		/// Height over width of the art, used to size the art mesh.
		/// </summary>
		float ArtInverseAspectRatio { get; }

		Transform ArtMeshParent { get; }
		IGalleryCard Prefab { get; }

		/// <summary>
		/// This collider is the visual card collider.
		/// </summary>
		Collider Collider { get; }

		/// <summary>
		/// This collider is the gallery button collider. 
		/// </summary>
		Collider GalleryButtonCollider { get; }

		bool Owned { get; }
		string Name { get; }

		/// <summary>
		/// alpha is the target opacity; lerp makes the change gradual.
		/// </summary>
		void ShowCard(float alpha, bool lerp);
		void OnGalleryShow(bool show);
	}
}

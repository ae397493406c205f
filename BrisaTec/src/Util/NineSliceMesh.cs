/*
 * Builds a nine-slice quad mesh in the XY plane from a 4×4 grid of vertices split into nine cells.
 * The corner cells keep a fixed size while the middle row and column stretch to fill Width and
 * Height. The slice fractions set the cuts in UV space, and, multiplied by BorderScale, the border
 * sizes in mesh units. The mesh is built in Start and rebuilt from OnValidate when inspector
 * values change on an active, enabled object.
 */
using UnityEngine;


namespace BrisaTec.Util
{
	[RequireComponent(typeof(MeshRenderer))]
	[RequireComponent(typeof(MeshFilter))]
	public class NineSliceMesh : MonoBehaviour
	{
		public float Width = 1;
		public float Height = 1;
		public float BorderScale = 1.0f;

		// Source image slicing parameters
		[Header("Source Image Slicing Parameters")]
		[Range(0.0f, 1.0f)]
		public float LeftSlice = 0.3333f;
		[Range(0.0f, 1.0f)]
		public float RightSlice = 0.3333f;
		[Range(0.0f, 1.0f)]
		public float TopSlice = 0.3333f;
		[Range(0.0f, 1.0f)]
		public float BottomSlice = 0.3333f;


		public void Start()
		{
			CreateMesh();
		}

		public void OnValidate()
		{
			if (isActiveAndEnabled)
			{
				CreateMesh();
			}
		}

		public void CreateMesh()
		{
			// Each call creates a new Mesh instead of editing the one already on the MeshFilter.
			Mesh mesh = new Mesh();
			mesh.name = "Nine Sliced Mesh";

			// Example: Width 4, BorderScale 1, and LeftSlice and RightSlice 0.25 give columns at x
			// 0, 0.25, 3.75 and 4 with UVs 0, 0.25, 0.75 and 1. The middle half of the image then
			// spans 3.5 units. The columns stay in order only while Width is at least leftX +
			// rightX, and the same holds for Height with the rows.
			float leftX = BorderScale * LeftSlice;
			float rightX = BorderScale * RightSlice;
			float topY = BorderScale * TopSlice;
			float bottomY = BorderScale * BottomSlice;

			// A vertex's index is row * 4 + column, with rows counted upward from y 0 and columns
			// from x 0. The UV array and the triangle list both depend on this order.
			mesh.vertices = new Vector3 []
			{
				// Row 1
				new Vector3(0, 0, 0),
				new Vector3(leftX, 0, 0),
				new Vector3(Width - rightX, 0, 0),
				new Vector3(Width, 0, 0),
		                       
				// Row 2
				new Vector3(0, bottomY, 0),
				new Vector3(leftX, bottomY, 0),
				new Vector3(Width - rightX, bottomY, 0),
				new Vector3(Width, bottomY, 0),
		                       		                       
				// Row 3                 
				new Vector3(0, Height - topY, 0),
				new Vector3(leftX, Height - topY, 0),
				new Vector3(Width - rightX, Height - topY, 0),
				new Vector3(Width, Height - topY, 0),
		                       
				// Row 4
				new Vector3(0, Height, 0),
				new Vector3(leftX, Height, 0),
				new Vector3(Width - rightX, Height, 0),
				new Vector3(Width, Height, 0)                       
			};

			mesh.uv = new Vector2 []
			{
				// Row 1
				new Vector2(0, 0),
				new Vector2(LeftSlice, 0),
				new Vector2(1.0f - RightSlice, 0),
				new Vector2(1, 0),

				// Row 2
				new Vector2(0, BottomSlice),
				new Vector2(LeftSlice, BottomSlice),
				new Vector2(1.0f - RightSlice, BottomSlice),
				new Vector2(1, BottomSlice),

				// Row 3 
				new Vector2(0, 1.0f - TopSlice),
				new Vector2(LeftSlice, 1.0f - TopSlice),
				new Vector2(1.0f - RightSlice, 1.0f - TopSlice),
				new Vector2(1, 1.0f - TopSlice),

				// Row 4
				new Vector2(0, 1.0f),
				new Vector2(LeftSlice, 1.0f ),
				new Vector2(1.0f - RightSlice, 1.0f),
				new Vector2(1, 1.0f),
			};


			// The cell at row r and column c uses the corners i = r*4+c, i+4, i+5 and i+1, split
			// into two triangles, which makes 18 triangles in all.
			mesh.triangles = new int[]
			{
				// Row 1
				0, 4, 5,
				0, 5, 1,
				1, 5, 6,
				1, 6, 2,
				2, 6, 7,
				2, 7, 3,

				// Row 2 
				4, 8, 9,
				4, 9, 5,
				5, 9, 10,
				5, 10, 6,
				6, 10, 11,
				6, 11, 7,

				// Row 3
				8, 12, 13,
				8, 13, 9,
				9, 13, 14,
				9, 14, 10,
				10, 14, 15,
				10, 15, 11
			};

			// set mesh
			GetComponent<MeshFilter>().mesh = mesh;
		}
	}
}

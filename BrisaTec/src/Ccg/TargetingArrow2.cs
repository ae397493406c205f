/*
 * Draws a targeting arrow as one dynamic mesh with head, body and tail parts, rebuilt on every
 * Update from an origin point to a target point. Update works out both endpoints, often by
 * projecting them onto the y=0 plane along camera rays, and clamps the head and tail lengths. It
 * then fills shared vertex, UV and color buffers through SetVertexTuple, three vertices per
 * cross-section, and builds index lists for submeshes 0, 1 and 2 in head, body, tail order. Start
 * must run first: it creates the mesh, the overlay child renderer that draws the same mesh with a
 * second material set, and the head and tail index arrays.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [RequireComponent(typeof(MeshFilter))]
    [RequireComponent(typeof(MeshRenderer))]
    public class TargetingArrow2 : TargetingArrowBase
    {
        // Consts ==============================================================

        const int kMaxTesselation               = 1000;
        
        public float HeadLength;
        public float TailLength;
        float TaperLength;
        /// <summary>
        /// Spacing in world units between body cross-sections, not a count: a body 3.25 long with
        /// 0.25 gives 13 steps, plus 2, for 15 cross-sections.
        /// </summary>
        [Range(0, 2)]   public float Tesselation= 0.25f;
        [Range(0, 1)]   public float MaxHeadRatio= 0.5f;
        public float Width                      = 0.5f;
        /// <summary>
        /// Distance from the source over which alpha ramps up from 0 to full.
        /// </summary>
        public float TailFadeDistance;
        /// <summary>
        /// Distance before the head starts over which the body alpha falls to 0.
        /// </summary>
        public float BodyHeadFadeDistance;
                
        [SerializeField] private Color tintColor= Color.white;

        /// <summary>
        /// Fraction of the width removed at the far end when tapering applies; 1 narrows the end to
        /// a point.
        /// </summary>
        [Range(0, 1)]           private float TaperAmount       = 1.0f;
        /// <summary>
        /// A direction shorter than this is treated as self-targeting, and a horizontal extent
        /// shorter than this turns the arc off.
        /// </summary>
        [Range(0, 10)]          public float MinLengthThreshold  = 0.1f;
        /// <summary>
        /// Added to the origin in the self-target case, so the arrow runs from origin plus offset
        /// back to the origin.
        /// </summary>
        public Vector3 SelfTargetOffset                 = new Vector3(0.5f, 0, 1);
        public bool BodyTextureRepeat                   = true;
        public float BodyTextureScale                   = 1;
        /// <summary>
        /// The midpoint height is -ParabolicArc/4, so the default -2 lifts the middle of the arrow
        /// by 0.5.
        /// </summary>
        [Range(-10, 10)] public float ParabolicArc      = -2;
        public Color BodyTintColor                      = Color.white;
        public Color HeadTintColor                      = Color.white;
        /// <summary>
        /// Optional object moved to the arrow tip on each Update and turned to face along the arc
        /// just past the tip.
        /// </summary>
        public GameObject HeadObject                    = null;
                
        [SerializeField] private Material headMaterial          = null;
        [SerializeField] private Material bodyMaterial          = null;
        [SerializeField] private Material tailMaterial          = null;
        [SerializeField] private Material headMaterialOverlay   = null;
        [SerializeField] private Material bodyMaterialOverlay   = null;
        [SerializeField] private Material tailMaterialOverlay   = null;

        /// <summary>
        /// Shared zero-length index array, used for empty submeshes and as the value before Start
        /// allocates the head and tail arrays.
        /// </summary>
        private static int[] EmptyTriangles = new int[]{};

        int[] headTriangles                     = EmptyTriangles;
        int[] bodyTriangles                     = EmptyTriangles;
        int[] tailTriangles                     = EmptyTriangles;
        /// <summary>
        /// Index pattern for one strip segment between two cross-sections: vertices 0, 1, 2 are
        /// left, centre and right of one tuple and 3, 4, 5 those of the next. This gives four
        /// triangles split along the centre line, and adding 3 to every entry moves to the next
        /// pair.
        /// </summary>
        int[] triIndexOffsets                   = new int[]{ 0, 1, 3, 1, 4, 3, 1, 2, 5, 1, 5, 4 };

        /// <summary>
        /// Each setter pushes the full material set to the renderers at once; before Start the
        /// renderers are null, so only the field is stored and Start applies it.
        /// </summary>
        public Material HeadMaterial            { get => headMaterial;          set { headMaterial= value;         UpdateMaterials(); } }
        public Material BodyMaterial            { get => bodyMaterial;          set { bodyMaterial= value;         UpdateMaterials(); } }
        public Material TailMaterial            { get => tailMaterial;          set { tailMaterial= value;         UpdateMaterials(); } }
        public Material HeadMaterialOverlay     { get => headMaterialOverlay;   set { headMaterialOverlay= value;  UpdateMaterials(); } }
        public Material BodyMaterialOverlay     { get => bodyMaterialOverlay;   set { bodyMaterialOverlay= value;  UpdateMaterials(); } }
        public Material TailMaterialOverlay     { get => tailMaterialOverlay;   set { tailMaterialOverlay= value;  UpdateMaterials(); } }
        /// <summary>
        /// The tint reaches only the overlay's _TintColor through a property block; vertex colors
        /// come from HeadTintColor and BodyTintColor instead.
        /// </summary>
        public override Color TintColor         { get => tintColor;             set { tintColor= value;            UpdateMaterialParams(); } }

        MeshRenderer meshRenderer               = null;
        GameObject meshRendererOverlayContainer = null;
        MeshRenderer meshRendererOverlay        = null;
        MeshFilter meshFilter                   = null;
        Mesh meshCombined                       = null;
                
        /// <summary>
        /// Buffers kept across frames through ReuseBuffer, so they can be longer than the vertex
        /// count used in the current frame.
        /// </summary>
        Vector3[] vertices                      = null;
        Vector2 [] uv                           = null;
        Color [] colors                         = null;


        /// <summary>
        /// When true, endpoints are projected onto the y=0 plane and the ribbon's side vector stays
        /// horizontal; when false, the pointer uses a physics hit and the side turns toward a
        /// camera-facing vector near the tip.
        /// </summary>
        bool lieFlatOnBoard                     = true;

        /// <summary>
        /// Vector3.zero means unset: a non-zero value replaces the resolved endpoint after all
        /// projection, so a manual position exactly at the world origin cannot be given.
        /// </summary>
        public Vector3 ManualSourcePosition     = Vector3.zero;
        public Vector3 ManualTargetPosition     = Vector3.zero;

        /// <summary>
        /// The array order must match the submesh indices set in Update: 0 head, 1 body, 2 tail.
        /// </summary>
        void UpdateMaterials()
        {
            if (meshRenderer != null)
            {
                meshRenderer.sharedMaterials = new Material[]{ headMaterial, bodyMaterial, tailMaterial };
            }
            if (meshRendererOverlay != null)
            {
                meshRendererOverlay.sharedMaterials = new Material[]{ headMaterialOverlay, bodyMaterialOverlay, tailMaterialOverlay };
            }
        }

        void UpdateMaterialParams()
        {
            if (meshRendererOverlay != null)
            {
                // Reading the current block first keeps any other values already set on the
                // renderer; only _TintColor is replaced.
                var propBlock = TempObject.MaterialPropertyBlock;
                meshRendererOverlay.GetComponent<Renderer>().GetPropertyBlock(propBlock);
                propBlock.SetColor("_TintColor", TintColor);
                meshRendererOverlay.GetComponent<Renderer>().SetPropertyBlock(propBlock);
            }
        }

        /// <summary>
        /// Update returns at once while meshCombined is null, so no geometry is built for calls
        /// made through Begin or the base setters before Start.
        /// </summary>
        public void Start()
        {
            if (meshCombined == null)
            {
                meshCombined = new Mesh();
            }
            // The mesh is rewritten on every frame, which is what MarkDynamic is for.
            meshCombined.MarkDynamic();

            meshRenderer = base.gameObject.GetComponent<MeshRenderer>();

            // The overlay child takes the same layer so that any camera that draws the arrow also
            // draws its overlay.
            meshRendererOverlayContainer = new GameObject("Overlay");
            meshRendererOverlayContainer.layer = base.gameObject.layer;
            meshRendererOverlayContainer.transform.SetParent(base.transform);
            meshRendererOverlay = meshRendererOverlayContainer.AddComponent<MeshRenderer>();
            meshRendererOverlay.sortingOrder = meshRenderer.sortingOrder + 1; // overlay must be in front of antialiase edges
            var meshFilterOverlay = meshRendererOverlayContainer.AddComponent<MeshFilter>();
            meshFilterOverlay.sharedMesh = meshCombined; // re-use same mesh no need to make a copy

            meshFilter                  = base.gameObject.GetComponent<MeshFilter>();
            meshFilter.sharedMesh       = meshCombined;

            // Head and tail each always use exactly one 12-entry index pattern; the body index
            // array is sized per frame instead.
            headTriangles       = new int[12];
            tailTriangles       = new int[12];

            // Applies materials and tint that were assigned while the renderers were still null.
            UpdateMaterials();
            UpdateMaterialParams();
        }

        // Main Methods ============================================================

        public override void Begin(Color tintColor, Transform anchor, Transform optionalStickTarget= null)
        {
            base.Begin(tintColor, anchor, optionalStickTarget);
        }

        public override void End()
        {
            base.End();
        }

        /// <summary>
        /// Keeps the array when its length lies between bufferSize and twice that: a 40-element
        /// buffer is kept for 30 but replaced for 19 (40 &gt; 38) or 45. Entries past bufferSize
        /// hold stale data, but no triangle refers to them because the tail indices are counted
        /// from totalVerts.
        /// </summary>
        T[] ReuseBuffer<T>(T[] buffer, int bufferSize)
        {
            if (buffer == null || buffer.Length < bufferSize || buffer.Length > (bufferSize * 2))
            {
                return new T[bufferSize];
            }
            return buffer;
        }

        /// <summary>
        /// Needs an exact length because SetTriangles uses the whole array, so extra entries would
        /// be drawn as triangles.
        /// </summary>
        T[] ReuseBufferNoSlack<T>(T[] buffer, int bufferSize)
        {
            if (buffer == null || buffer.Length != bufferSize)
            {
                return new T[bufferSize];
            }
            return buffer;
        }

        /// <summary>
        /// Zero at t=0 and t=1, with its extreme -a/4 at t=0.5: for a=-2, t=0.5 gives 0 - (-0.5) =
        /// 0.5.
        /// </summary>
        float GetParabolicHeight(float t, float a) => a * (t - 0.5f) * (t - 0.5f) - a * 0.5f * 0.5f;

        /// <summary>
        /// Per-frame parameters passed by ref to SetVertexTuple; Update changes tintColor and the
        /// body-head fade fields between the head, body and tail calls.
        /// </summary>
        struct MeshGenerationContext
        {
            public Color tintColor;
            public Vector3 sourcePosition;
            public Vector3 sideVector;
            public Vector3 targetSideVector;
            public Vector3 scaledDirVector;
            public float parabolicArc;
            public float arcLength;
            public float tailFadeDistance;
            public float bodyHeadFadeDistanceStart;
            public float bodyHeadFadeDistance;
            public float bodyHeadFadeDistanceEnd;
            public float taperDistance;
            public float taperDistanceEnd;
            public float halfWidth;
        }

        // vert_index is index of the first vert from tuple
        void SetVertexTuple(int vert_index, float t, float texCoord, ref MeshGenerationContext c)
        {
            // The point lies at fraction t of the straight line from the source, raised by the
            // parabola; the three vertices are left, centre and right of it.
            Vector3 pos = c.sourcePosition + c.scaledDirVector * t + new Vector3(0, GetParabolicHeight(t, c.parabolicArc), 0);
            var side = default(Vector3);
            if (lieFlatOnBoard)
            {
                side = c.sideVector * c.halfWidth;
            }
            else
            {
                // The turn grows with t, from 0 at the source to 72 degrees at t=1, so the ribbon
                // twists toward targetSideVector as it nears the tip.
                side = Camera.main == null ? c.sideVector * c.halfWidth : Vector3.RotateTowards(c.sideVector, c.targetSideVector, 72 * Mathf.Deg2Rad * t, 1000) * c.halfWidth;
            }

            // Distance along the straight line, not along the arc; the fades and the taper are
            // measured with it.
            var currentDist = t * c.arcLength;
            // The taper covers only the last taperDistance of the length, going from full width at
            // taperDistanceEnd to 1 - TaperAmount at the end.
            if (TaperLength > 0 && currentDist > c.taperDistanceEnd)
            {
                side *= Mathf.Lerp(1.0f, 1.0f - TaperAmount, Mathf.Clamp01((currentDist - c.taperDistanceEnd) / c.taperDistance));
            }
            
            int v0 = vert_index + 0;
            int v1 = vert_index + 1;
            int v2 = vert_index + 2;

            vertices[v0] = pos - side;
            vertices[v1] = pos;
            vertices[v2] = pos + side;
            uv      [v0] = new Vector2(0, texCoord);
            uv      [v1] = new Vector2(0.5f, texCoord);
            uv      [v2] = new Vector2(1, texCoord);

            float alpha = 1;
            // Inside the first tailFadeDistance, alpha is distance divided by fade distance: 0.25
            // from the source with a fade of 1 gives 0.25. A fade distance of 0 never enters,
            // since the distance is not negative.
            if (currentDist < c.tailFadeDistance)
            {
                alpha *= currentDist / c.tailFadeDistance;
                colors[v0] = new Color(c.tintColor.r, c.tintColor.g, c.tintColor.b, c.tintColor.a * alpha);
                colors[v1] = new Color(c.tintColor.r, c.tintColor.g, c.tintColor.b, c.tintColor.a * alpha);
                colors[v2] = new Color(c.tintColor.r, c.tintColor.g, c.tintColor.b, c.tintColor.a * alpha);
            }
            // Is 0 for the head tuples, because Update sets these fields only after writing the
            // head. With length 4, head 0.5 and fade 0.5, the end is 3.0, so distance 3.25 gives
            // alpha 0.5.
            if (c.bodyHeadFadeDistance > 0 && currentDist > c.bodyHeadFadeDistanceEnd)
            {
                alpha *= 1.0f - Mathf.Clamp01((currentDist - c.bodyHeadFadeDistanceEnd) / c.bodyHeadFadeDistance);
            }
            colors[v0] = new Color(c.tintColor.r, c.tintColor.g, c.tintColor.b, c.tintColor.a * alpha);
            colors[v1] = new Color(c.tintColor.r, c.tintColor.g, c.tintColor.b, c.tintColor.a * alpha);
            colors[v2] = new Color(c.tintColor.r, c.tintColor.g, c.tintColor.b, c.tintColor.a * alpha);
        }

        // Methods =================================================================
        
        public void OnValidate()
        {
            // Unity calls this when inspector values change; negative lengths, width and fades are
            // clamped to 0.
            HeadLength              = Mathf.Max(0, HeadLength);
            TailLength              = Mathf.Max(0, TailLength);
            Width                   = Mathf.Max(0, Width);
            TailFadeDistance        = Mathf.Max(0, TailFadeDistance);
            BodyHeadFadeDistance    = Mathf.Max(0, BodyHeadFadeDistance);
            UpdateMaterials();
            UpdateMaterialParams();
        }

        public override void Update()
        {
            base.Update();

            // The mesh exists only after Start, and Begin and the base setters can call Update
            // earlier.
            if (meshCombined == null) { return; }


            var stickyTargetPos = Vector3.zero;
            if (stickyTarget != null)
            {
                stickyTargetPos = stickyTarget.position;
                if (lieFlatOnBoard)
                {
                    // The target's screen point is cast back onto the y=0 plane, so the tip lands
                    // on the board where the target appears on screen; if the ray misses the
                    // plane, the raw position stays.
                    var screenPoint = Camera.main.WorldToScreenPoint(stickyTargetPos);
                    var ray = Camera.main.ScreenPointToRay( screenPoint );
                    var plane = new Plane(Vector3.up, 0);
                    if (plane.Raycast(ray, out var enter))
                    {
                        stickyTargetPos = ray.GetPoint(enter);
                    }
                }
            }
            else
            {
                if (DestroyIfNullTarget)
                {
                    // End deactivates the object, and returning here skips building a mesh without
                    // a target.
                    End();
                    return;
                }
                if (lieFlatOnBoard)
                {
                    var screenPoint = default(Vector3);
                    // The pointer is clamped to the screen, so a cursor outside the window still
                    // projects from the nearest edge; if the ray misses the plane, the target
                    // stays at world zero.
                    screenPoint.x = Mathf.Clamp( Input.mousePosition.x, 0, Screen.width );
                    screenPoint.y = Mathf.Clamp( Input.mousePosition.y, 0, Screen.height );

                    var ray = Camera.main.ScreenPointToRay( screenPoint );
                    var plane = new Plane( Vector3.up, 0 );
                    if (plane.Raycast( ray, out var enter ))
                    {
                        stickyTargetPos = ray.GetPoint( enter );
                    }
                }

                else
                {
                    // In the raised mode a physics hit under the pointer comes first, with the
                    // board plane as the fallback.
                    var raycastHit = FramePointerData.Current.GetMainCameraPhysicsRaycastHit();
                    if (raycastHit.collider != null)
                    {
                        stickyTargetPos = raycastHit.point;
                    }
                    else
                    {
                        var screenPoint = default(Vector3);
                        screenPoint.x = Mathf.Clamp( Input.mousePosition.x, 0, Screen.width );
                        screenPoint.y = Mathf.Clamp( Input.mousePosition.y, 0, Screen.height );

                        var ray = Camera.main.ScreenPointToRay( screenPoint );
                        var plane = new Plane( Vector3.up, 0 );
                        if (plane.Raycast( ray, out var enter ))
                        {
                            stickyTargetPos = ray.GetPoint( enter );
                        }

                    }
                }
            }

            // Without an anchor the origin is world zero; it is projected onto the board the same
            // way as the target.
            var origin = anchor != null ? anchor.position : Vector3.zero;
            if (lieFlatOnBoard)
            {
                var screenPoint = Camera.main.WorldToScreenPoint(origin);
                var ray = Camera.main.ScreenPointToRay( screenPoint );
                var plane = new Plane(Vector3.up, 0);
                if (plane.Raycast( ray, out var enter ))
                {
                    origin = ray.GetPoint( enter );
                }
            }



            if (ManualTargetPosition != Vector3.zero)
            {
                stickyTargetPos = ManualTargetPosition;
            }
            if (ManualSourcePosition != Vector3.zero)
            {
                origin = ManualSourcePosition;
            }

            float arc = this.ParabolicArc;

            Vector3 directionVector = stickyTargetPos - origin;
            bool bSelfTarget = anchor != null && anchor == stickyTarget;
            // For a near-zero length or an anchor aimed at itself, the tip is put on the origin
            // and the source moved by SelfTargetOffset; the default offset gives a direction of
            // (-0.5, 0, -1).
            if (directionVector.magnitude < MinLengthThreshold || bSelfTarget)
            {
                stickyTargetPos = origin;
                origin += SelfTargetOffset;
                directionVector = stickyTargetPos - origin;
            }
            else if (Vector3.ProjectOnPlane(directionVector, Vector3.up).magnitude < MinLengthThreshold)
            {
                arc = 0;
            }

            float directionLength   = directionVector.magnitude;
            // The width is capped at the length, so a short arrow is never wider than it is long.
            float width             = Mathf.Min(Width, directionLength);
            Vector3 dirVector       = directionVector.normalized;
            Vector3 scaledDirVector = dirVector * directionLength;

            // The head is capped by the width and by MaxHeadRatio of the length: HeadLength 1,
            // Width 0.5, length 4 and ratio 0.5 give 0.5.
            float headLength        = HeadLength;
            headLength              = Mathf.Min(headLength, width);                         // clamp head size
            headLength              = Mathf.Min(headLength, MaxHeadRatio * directionLength);// clamp head size

            float tailLength        = TailLength;
            tailLength              = Mathf.Min(tailLength, width);                         // clamp tail size

            if (headLength + tailLength > directionLength)                                   // head and tail must not overlap
            {
                // Both parts shrink in proportion: head 0.4 and tail 0.4 on a length of 0.6 give a
                // factor of 0.75, or 0.3 each; a zero length gives a factor of 0.
                var shrinkFactor = directionLength > 0 ? (directionLength / (headLength + tailLength)) : 0;
                headLength *= shrinkFactor;
                tailLength *= shrinkFactor;
            }

            bool hasHead            = headLength > 0;
            bool hasTail            = tailLength > 0;
            // Line fractions where the body meets the head and the tail: length 4, head 0.5 and
            // tail 0.25 give 0.875 and 0.0625.
            float bodyStart         = directionLength > 0 ? (directionLength - headLength) / directionLength : 1;
            float bodyEnd           = directionLength > 0 ? tailLength / directionLength : 0;
            int maxTesselationVerts = Tesselation > 0 ? Mathf.Min((int)((directionLength - (headLength + tailLength)) / Tesselation) + 2, kMaxTesselation) : 0;
            // The arc reaches full height only when the body spans at least 5 Tesselation steps; 2
            // steps give 0.4 of it, which flattens short arrows.
            arc                     = Mathf.Lerp( 0, arc, Mathf.Min( 1, ((directionLength - (headLength + tailLength)) / Tesselation) / 5 ) );


            // Build mesh

            int totalVerts = 0;
            // Head and tail each take two tuples (6 vertices); each body cross-section takes 3.
            totalVerts += hasHead ? 6 : 0;
            totalVerts += hasTail ? 6 : 0;
            totalVerts += maxTesselationVerts * 3;

            vertices                = ReuseBuffer(this.vertices,    totalVerts);
            uv                      = ReuseBuffer(this.uv,          totalVerts);
            colors                  = ReuseBuffer(this.colors,      totalVerts);

            var meshGenerationContext = new MeshGenerationContext
            {
                arcLength   = directionLength,
                parabolicArc= arc,
                scaledDirVector = scaledDirVector,
                sourcePosition = origin,
                tailFadeDistance= TailFadeDistance,
                taperDistance   = Mathf.Clamp(TaperLength, 0, directionLength),
                halfWidth       = width * 0.5f
            };
            // Point along the length where tapering begins.
            meshGenerationContext.taperDistanceEnd = directionLength - meshGenerationContext.taperDistance;
            // The horizontal side direction perpendicular to the arrow; it is zero when the
            // direction is vertical.
            var sideVector = Vector3.Cross(dirVector, Vector3.up);
            meshGenerationContext.sideVector = sideVector.normalized;

            // calculate target stuff
            float targetT       = 1.0f;
            // t=1 is the tip, and t=1.05 extends the same parabola 5% beyond it to get the heading
            // at the tip.
            var targetPos       = origin + scaledDirVector*targetT + new Vector3(0, GetParabolicHeight(targetT, arc), 0);
            var nextTargetPos   = targetT + 0.05f;
            var secondTargetPos = origin + scaledDirVector*nextTargetPos + new Vector3(0, GetParabolicHeight(nextTargetPos, arc), 0);
            if (Camera.main != null)
            {
                var targetDir           = (secondTargetPos - targetPos).normalized;
                var dirToCam            = (targetPos - Camera.main.transform.position).normalized;
                // Perpendicular to both the view ray and that heading, then flipped to point
                // upward, so the tip's ribbon faces the camera.
                var targetSideDir       = Vector3.Cross(dirToCam, targetDir).normalized;
                meshGenerationContext.targetSideVector      = targetSideDir.normalized;
                if (Vector3.Dot(meshGenerationContext.targetSideVector, Vector3.up) < 0) {
                    meshGenerationContext.targetSideVector = -meshGenerationContext.targetSideVector;
                }
                // A vertical direction has no horizontal side, so the camera-facing side is used
                // instead.
                if (meshGenerationContext.sideVector.magnitude < Mathf.Epsilon) {
                    meshGenerationContext.sideVector = meshGenerationContext.targetSideVector;
                }
                // The flip keeps the left and right order of each tuple the same relative to the
                // camera view.
                if (Vector3.Cross(dirToCam, dirVector).y < 0) {
                    meshGenerationContext.sideVector = -meshGenerationContext.sideVector;
                }
            }
            else
            {
                // Without a camera, a vertical direction falls back to world right.
                if (meshGenerationContext.sideVector.magnitude < Mathf.Epsilon) {
                    meshGenerationContext.sideVector = Vector3.right;
                }
                meshGenerationContext.targetSideVector = meshGenerationContext.sideVector;
            }
            if (HeadObject != null)
            {   //move head pivot to target, and aim at next - very cheap workaround, but works in most cases
                HeadObject.transform.position   = targetPos;
                HeadObject.transform.LookAt(secondTargetPos);
            }

            int vertCounter = 0;

            // Head tuples: the tip at t=1 with V=1 and the head base at bodyStart with V=0, tinted
            // HeadTintColor; the body-head fade fields are still zero here.
            if (hasHead)
            {
                meshGenerationContext.tintColor = HeadTintColor;
                SetVertexTuple(vertCounter, 1, 1, ref meshGenerationContext);
                vertCounter += 3;
                SetVertexTuple(vertCounter, bodyStart, 0, ref meshGenerationContext);
                vertCounter += 3;
            }

            // The body and the tail both use BodyTintColor and these fade settings.
            meshGenerationContext.tintColor = BodyTintColor;
            meshGenerationContext.bodyHeadFadeDistanceStart     = directionLength - headLength;
            meshGenerationContext.bodyHeadFadeDistanceEnd       = meshGenerationContext.bodyHeadFadeDistanceStart - BodyHeadFadeDistance;
            meshGenerationContext.bodyHeadFadeDistance          = BodyHeadFadeDistance;
            for (int i = 0; i < maxTesselationVerts; ++i)
            {
                // t goes from 0 to 1 across the tuples and maps from bodyStart down to bodyEnd, so
                // the body runs from the head toward the tail in vertex order.
                float t = i / (float)(maxTesselationVerts - 1);
                float it = Mathf.Lerp(bodyStart, bodyEnd, t);
                // V starts at 1 and, with repeat on, falls by BodyTextureScale per world unit:
                // length 4 and scale 1 run from 1 to -3. With repeat off it ends at 1 -
                // BodyTextureScale.
                SetVertexTuple(vertCounter, it, (1.0f - t * BodyTextureScale * (BodyTextureRepeat ? directionLength : 1)), ref meshGenerationContext);
                vertCounter += 3;
            }

            if (hasTail)
            {
                // Tail tuples: from bodyEnd with V=1 down to the source with V=0.
                SetVertexTuple(vertCounter, bodyEnd, 1, ref meshGenerationContext);
                vertCounter += 3;
                SetVertexTuple(vertCounter, 0, 0, ref meshGenerationContext);
                vertCounter += 3;
            }

            if (hasHead)
            {                                               // head verts are first
                // The head vertices are 0 to 5, so the pattern is used with no offset.
                for (int i = 0; i < triIndexOffsets.Length; ++i)
                {
                    headTriangles[i] = triIndexOffsets[i];
                }
            }

            if (maxTesselationVerts > 0)
            {
                int baseVertexOffset = hasHead ? 6 : 0;
                // Each pair of neighbouring tuples adds 12 indices: 15 tuples give 14 × 12 = 168.
                int bodyTrisSize = ((maxTesselationVerts - 1) * 4 * 3);
                bodyTriangles = ReuseBufferNoSlack(this.bodyTriangles, bodyTrisSize);
                for (int i = 0; i < bodyTrisSize;)
                {
                    for (int x = 0; x < triIndexOffsets.Length; ++x)
                    {
                        bodyTriangles[i + x] = baseVertexOffset + triIndexOffsets[x];
                    }
                    baseVertexOffset += 3;                  // skip ahead a row
                    i += triIndexOffsets.Length;
                }
            }

            if (hasTail)
            {
                // The tail is counted from totalVerts, not from the buffer length, since the
                // buffer may carry unused slack.
                int baseVertexOffset = totalVerts - 6;
                for (int i = 0; i < triIndexOffsets.Length; ++i)
                {
                    tailTriangles[i] = baseVertexOffset + triIndexOffsets[i];
                }
            }

            // apply mesh

            meshCombined.Clear();
            // The Clear above drops the old index data first, so a shorter vertex array does not
            // leave triangles pointing past its end.
            meshCombined.vertices   = vertices;
            meshCombined.uv         = uv;
            meshCombined.colors     = colors;

            // Three submeshes match the three materials; empty arrays keep a slot when a part is
            // absent.
            meshCombined.subMeshCount = 3;
            meshCombined.SetTriangles(hasHead ? headTriangles : EmptyTriangles, 0);
            meshCombined.SetTriangles(maxTesselationVerts > 0 ? bodyTriangles : EmptyTriangles, 1);
            meshCombined.SetTriangles(hasTail ? tailTriangles : EmptyTriangles, 2);
            // The vertices move every frame, so the bounds are recomputed to keep culling correct.
            meshCombined.RecalculateBounds();
        }
    }
}

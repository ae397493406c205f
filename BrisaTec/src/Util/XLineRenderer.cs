/*
 * Keeps a polyline as points in this object's local space and turns it into a triangle mesh on the
 * sibling MeshFilter. Setting one of the style properties to a new value, or calling Build,
 * schedules at most one coroutine rebuild; that rebuild yields once and then runs buildMesh. The
 * point-editing methods change the points without scheduling anything. buildMesh calls precompute,
 * which turns the points into a VertexInfo list holding neighbour directions, edge lengths, corner
 * normals and angles. precompute then either fits rounded-corner arcs into that list or writes a
 * width strip into the shared tempV/tempT buffers, and buildMesh copies those buffers into a fresh
 * Mesh. A second set of methods works in projected screen space through the MeshBuilder struct: it
 * offsets each point by a miter so the line keeps its on-screen width, then maps the offsets back
 * to local space with uv coordinates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Util {

	// Line drawing in Camera space with uv coordinate and round corner
	[RequireComponent(typeof(MeshFilter))]
	[RequireComponent(typeof(MeshRenderer))]
	public class XLineRenderer : MonoBehaviour {
		/// <summary>
		/// Each setter below schedules a rebuild only when the value really changes, so setting the
		/// same value again does nothing; a rebuild while not visible assigns an empty mesh.
		/// </summary>
		public bool Visible {
			get { return visible; }
			set {
				if (value != visible) {
					visible = value;
					setVerticesDirty();
				}
			}
		}

		/// <summary>
		/// A null camera is replaced by Camera.main at the next rebuild, and that choice is then
		/// kept in the field.
		/// </summary>
		public Camera Camera {
			get { return camera; }
			set {
				if (value != camera) {
					camera = value;
					setVerticesDirty();
				}
			}
		}

		/// <summary>
		/// In the width-strip path, vertices sit lineWidth/2 on each side of a point in local
		/// units; in the MeshBuilder path the same value is in projected units, where 2 spans the
		/// screen height.
		/// </summary>
		public float LineWidth {
			get { return lineWidth; }
			set {
				if (value != lineWidth) {
					lineWidth = value;
					setVerticesDirty();
				}
			}
		}

		public float CornerRadius {
			get { return cornerRadius; }
			set {
				if (value != cornerRadius) {
					cornerRadius = value;
					setVerticesDirty();
				}
			}
		}

		/// <summary>
		/// Rounded corners are used only when both this and CornerRadius are above zero; each
		/// rounded corner then gets CornerSegments + 2 arc points.
		/// </summary>
		public int CornerSegments {
			get { return cornerSegments; }
			set {
				if (value != cornerSegments) {
					cornerSegments = value;
					setVerticesDirty();
				}
			}
		}

		/// <summary>
		/// A closed line needs at least three points before a rebuild is scheduled, and its last
		/// point also joins back to the first.
		/// </summary>
		public bool Closed {
			get { return closed; }
			set {
				if (value != closed) {
					closed = value;
					setVerticesDirty();
				}
			}
		}

		/// <summary>
		/// The getter returns a copy. Like ClearVertices and AddVertices, the setter replaces the
		/// points without scheduling a rebuild, so call Build afterwards.
		/// </summary>
		public Vector3[] Vertices {
			get {
				return points.ToArray();
			}
			set {
				ClearVertices();
				AddVertices(value);
			}
		}

		public void ClearVertices() {
			points.Clear();
		}

		public void AddVertices(IEnumerable<Vector3> range) {
			foreach (var v in range) {
				points.Add(v);
			}
		}

		/// <summary>
		/// Converts a world point into local space. The first point is always kept; a later point
		/// is kept only when XDebug.VerifyWarn returns true for its squared distance to the last
		/// point exceeding 0.01, i.e. more than 0.1 local units.
		/// </summary>
		public void AddWorldVertex(Vector3 pt) {
			var localpt = transform.InverseTransformPoint(pt);
			// difference in local
			if (points.Count == 0 || XDebug.VerifyWarn((localpt - points[points.Count - 1]).sqrMagnitude > 0.01f)) {
				points.Add(localpt);
			}
		}

		public void AddWorldVertices(IEnumerable<Vector3> range) {
			foreach (var v in range) {
				AddWorldVertex(v);
			}
		}

		/// <summary>
		/// Requests a rebuild from the current points; needed after the point-editing methods,
		/// which do not do this themselves.
		/// </summary>
		public void Build() {
			setVerticesDirty();
		}

		[SerializeField]
		protected bool visible = true;

		[SerializeField]
		protected Camera camera;

		[SerializeField]
		protected float lineWidth = 1;

		[SerializeField]
		protected float cornerRadius;

		[SerializeField]
		protected int cornerSegments;

		[SerializeField]
		protected bool closed = false;

		/// <summary>
		/// Local-space points; they are not serialized, so they have to be supplied from code at
		/// run time.
		/// </summary>
		[NonSerialized]
		List<Vector3> points = new List<Vector3>();

		[NonSerialized]
		protected MeshFilter meshFilter;

		/// <summary>
		/// Non-null while a rebuild is pending, so later change requests in the same window share
		/// that one rebuild.
		/// </summary>
		[NonSerialized]
		protected Coroutine rebuildCoroutine;

		/// <summary>
		/// Only a visible renderer builds on start; an invisible one keeps whatever mesh the filter
		/// already has until something else schedules a rebuild.
		/// </summary>
		protected void Start() {
			if (visible) {
				setVerticesDirty();
			}
		}

		// Dirty dispatcher
		void setVerticesDirty() {
			// Too few points for a line (two, or three when closed) return early and leave any
			// existing mesh untouched rather than clearing it.
			if (points == null || points.Count < 2 || (closed && points.Count < 3)) {
				return;
			}

			if (rebuildCoroutine == null) {
				rebuildCoroutine = StartCoroutine(rebuildMesh());
			}
		}
		/// <summary>
		/// Clears the handle before building, so a change made during buildMesh schedules a fresh
		/// rebuild instead of being lost.
		/// </summary>
		IEnumerator rebuildMesh() {
			yield return TempObject.WaitForFixedUpdate;
			rebuildCoroutine = null;
			buildMesh();
		}

		/// <summary>
		/// The Vector2 cast drops the projected depth; getLocal puts a depth back before mapping
		/// the point to local space.
		/// </summary>
		Vector2 getProjected(Vector3 localPosition, Matrix4x4 localToCameraMatrix) {
			return localToCameraMatrix.MultiplyPoint(localPosition);
		}
		Vector3 getLocal(Vector2 projectedPosition, float dist, Matrix4x4 cameraToLocalMatrix) {
			return cameraToLocalMatrix.MultiplyPoint(new Vector3(projectedPosition.x, projectedPosition.y, dist));
		}

		/// <summary>
		/// Emits the two edge vertices at ctx.p1 for a miter join between the incoming direction
		/// ctx.d0 and the direction to nextPt, then shifts the window so nextPt becomes ctx.p1. The
		/// offset runs along the normal of the averaged direction and is stretched by 1/|dot| of
		/// that normal with the incoming normal. On a straight run the dot is 1 and the width stays
		/// lineWidth; at a right turn it is about 0.707, so the width grows to about 1.414 ×
		/// lineWidth.
		/// </summary>
		protected void extendVertices(int ii, Vector3 nextPt, ref MeshBuilder ctx) {
			var p2 = (Vector2)ctx.localToCameraMatrix.MultiplyPoint(nextPt);

			var d1 = (p2 - ctx.p1).normalized;
			var normal0 = new Vector2(-ctx.d0.y, ctx.d0.x);
			var d2 = ((ctx.d0 + d1) / 2).normalized;
			var normal = new Vector2(-d2.y, d2.x);
			var sinTheta = XMath.Abs(Vector2.Dot(normal, normal0));
			var miterWidth = lineWidth / sinTheta; // linewidth * sec(theta/2)
			var dp = new Vector2(normal.x * ctx.inverseAspectRatio * miterWidth / 2, normal.y * miterWidth / 2);
			var pw1 = ctx.p1 + dp;
			var pw2 = ctx.p1 - dp;

			ctx.vertices.Add(ctx.cameraToLocalMatrix.MultiplyPoint(new Vector3(pw1.x, pw1.y, ctx.dist)));
			ctx.vertices.Add(ctx.cameraToLocalMatrix.MultiplyPoint(new Vector3(pw2.x, pw2.y, ctx.dist)));
			// u alternates between 0 and 1 from one pair to the next, so a texture spans one
			// segment and runs back across the next; v is 1 on the + side and 0 on the − side.
			if(ii%2 == 0) {
				ctx.uvs.Add(new Vector2(0, 1));
				ctx.uvs.Add(new Vector2(0, 0));
			} else {
				ctx.uvs.Add(new Vector2(1, 1));
				ctx.uvs.Add(new Vector2(1, 0));
			}

			ctx.p0 = ctx.p1;
			ctx.p1 = p2;
			ctx.d0 = d1;
		}

		/// <summary>
		/// Builds the join at ctx.p1 by intersecting the two offset edges: the incoming edge from
		/// ctx.p0, and the outgoing edge to nextPt, whose direction d2 points back from nextPt to
		/// the corner.
		/// </summary>
		protected void extendVertices2(int ii, Vector3 nextPt, ref MeshBuilder ctx) {
			var pCur = ctx.p0;
			var p1 = ctx.p1;
			var p2 = (Vector2)ctx.localToCameraMatrix.MultiplyPoint(nextPt);
			var tip = p1;

			// cur,p1 and p2 are (x,y,1)
			var d1 = (p1 - pCur).normalized; // prev
			var d2 = (tip - p2).normalized; // next
			var normal1 = new Vector2(-d1.y, d1.x);
			var normal2 = new Vector2(-d2.y, d2.x);
			// When d1 is almost perpendicular to normal2, the two edges are parallel and their
			// offset lines never cross, so the plain perpendicular offset at p1 is used.
			if (XMath.Abs(Vector2.Dot(d1, normal2)) < 0.001f ) {
				var dp = new Vector2(normal1.x * ctx.inverseAspectRatio * lineWidth / 2, normal1.y * lineWidth / 2);
				var pw1 = p1 + dp;
				var pw2 = p1 - dp;
				ctx.vertices.Add(ctx.cameraToLocalMatrix.MultiplyPoint(new Vector3(pw1.x, pw1.y, ctx.dist)));
				ctx.vertices.Add(ctx.cameraToLocalMatrix.MultiplyPoint(new Vector3(pw2.x, pw2.y, ctx.dist)));
			} else {
				// tip1 = p2 − dp2 lies on the same side as cur1 because d2 points backwards, which
				// flips normal2. ta solves cur1 + d1·t = tip1 + d2·s, and the denominator is
				// cross(d1, d2). Example with aspect 1 and half width 0.1: p0 (0,0), p1 (1,0) and
				// p2 (1,1) give cur1 (0,0.1), tip1 (0.9,1), ta 0.9 and pa (0.9,0.1), the inner
				// corner.
				var dp = new Vector2(normal1.x * ctx.inverseAspectRatio * lineWidth / 2, normal1.y * lineWidth / 2);
				var cur1 = pCur + dp;
				var cur2 = pCur - dp;
				var dp2 = new Vector2(normal2.x * ctx.inverseAspectRatio * lineWidth / 2, normal2.y * lineWidth / 2);
				var tip1 = p2 - dp2;
				var tip2 = p2 + dp2;

				var ta = ((cur1.y * d2.x + d2.y * tip1.x - tip1.y * d2.x - d2.y * cur1.x)/(d1.x * d2.y - d1.y * d2.x));
				var ta2 = ((cur2.y * d2.x + d2.y * tip2.x - tip2.y * d2.x - d2.y * cur2.x) / (d1.x * d2.y - d1.y * d2.x));

				var pa = cur1 + d1 * ta;
				var pa2 = cur2 + d1 * ta2;

				ctx.vertices.Add(ctx.cameraToLocalMatrix.MultiplyPoint(new Vector3(pa.x, pa.y, ctx.dist)));
				ctx.vertices.Add(ctx.cameraToLocalMatrix.MultiplyPoint(new Vector3(pa2.x, pa2.y, ctx.dist)));
			}

			if (ii % 2 == 0) {
				ctx.uvs.Add(new Vector2(0, 1));
				ctx.uvs.Add(new Vector2(0, 0));
			} else {
				ctx.uvs.Add(new Vector2(1, 1));
				ctx.uvs.Add(new Vector2(1, 0));
			}

			// Stores d2, which points back along the outgoing edge; this method reads only p0 and
			// p1 from the window, not d0.
			ctx.p0 = ctx.p1;
			ctx.p1 = p2;
			ctx.d0 = d2;
		}

		/// <summary>
		/// Square cap: places both edge vertices at pt, offset perpendicular to the segment
		/// ctx.p0→ctx.p1 with no miter stretching. It is used at the start with pt = p0 and at the
		/// end with pt = p1.
		/// </summary>
		protected void endCap(int ii, Vector2 pt, ref MeshBuilder ctx) {
			var d = ctx.p1 - ctx.p0;
			var normal = new Vector2(-d.y, d.x).normalized;
			var dp = new Vector2(normal.x * ctx.inverseAspectRatio * lineWidth / 2, normal.y * lineWidth / 2);
			var pw1 = pt + dp;
			var pw2 = pt - dp;

			ctx.vertices.Add(ctx.cameraToLocalMatrix.MultiplyPoint(new Vector3(pw1.x, pw1.y, ctx.dist)));
			ctx.vertices.Add(ctx.cameraToLocalMatrix.MultiplyPoint(new Vector3(pw2.x, pw2.y, ctx.dist)));
			if (ii % 2 == 0) {
				ctx.uvs.Add(new Vector2(0, 1));
				ctx.uvs.Add(new Vector2(0, 0));
			} else {
				ctx.uvs.Add(new Vector2(1, 1));
				ctx.uvs.Add(new Vector2(1, 0));
			}
		}

		Vector3 computeNormal(Vector3 p, Vector3 p1, Vector3 p2) {			
			return Vector3.Cross(p - p1, p2 - p).normalized;
		}

		/// <summary>
		/// Points from the centre of the view back toward the camera; it serves as the fallback
		/// normal when no corner has one.
		/// </summary>
		Vector3 computeScreenNormal() {
			return -camera.ViewportPointToRay(new Vector3(0.5f, 0.5f)).direction;
		}

		#region line drawing with round corners extension
		/// <summary>
		/// Per-point data for the local-space path. d1 and d2 are unit directions toward the
		/// previous and next point, zero for a missing or zero-length edge, and l1 and l2 are those
		/// edge lengths. angle is the angle between d1 and d2: NaN until computed, π on a straight
		/// run. segment is the distance from the point to each tangent point of its rounded corner,
		/// and radius is that corner's arc radius.
		/// </summary>
		class VertexInfo {
			public Vector3 pos;
			public Vector3 d1;	// in points
			public Vector3 d2;	// out points
			public Vector3 normal;
			public float angle;
			public float l1;	// in length
			public float l2;	// out length
			public float radius;
			public float segment;
			public Vector3 cornerCenter;
			public List<Vector3> cornerPoints;

			public VertexInfo(Vector3 p) {
				pos = p;
				angle = float.NaN;
				radius = 0;
				segment = 0;
			}
		}

		/// <summary>
		/// First point: only its outgoing edge is known here, and for a closed line makeEnd fills
		/// in the incoming edge later. Needs at least two points.
		/// </summary>
		VertexInfo makeBegin() {
			var v = new VertexInfo(points[0]);
			var dp = points[1] - points[0];
			v.l2 = dp.magnitude;
			if (v.l2 > 0) {
				v.d2 = dp / v.l2;
			} else { // equal to prev
				v.d2 = Vector3.zero;
			}
			return v;
		}

		// Assert(0 < ii && ii < lvist.Count)
		VertexInfo makeInner(VertexInfo prev, int ii) {
			var v = new VertexInfo(points[ii]);

			v.l1 = prev.l2;
			v.d1 = -prev.d2;
			var dp = points[ii+1] - points[ii];
			v.l2 = dp.magnitude; // distance to next
			if (v.l2 > 0) {
				v.d2 = dp / v.l2;
				computeNormalAndAngle(v);
			} else { // equal to prev
				v.d2 = Vector3.zero;
				v.normal = Vector3.zero;
				v.angle = 0;
			}

			return v;
		}
		/// <summary>
		/// Must run after the first point and all inner points are in vlist, since it reads the
		/// previous entry. For a closed line it also computes the closing edge back to points[0],
		/// and with it the normal and angle of vlist[0], which makeBegin could not.
		/// </summary>
		VertexInfo makeEnd() {
			var v = new VertexInfo(points[points.Count - 1]);
			int prevIndex = vlist.Count - 1;
			v.l1 = vlist[prevIndex].l2;
			v.d1 = -vlist[prevIndex].d2;
			if(closed) { // loop
				var dp = points[0] - v.pos;
				v.l2 = dp.magnitude;
				if (v.l2 > 0) {
					v.d2 = dp / v.l2;
					computeNormalAndAngle(v);
				} else { // equal to prev
					v.d2 = Vector3.zero;
					v.normal = Vector3.zero;
					v.angle = 0;
				}

				vlist[0].l1 = v.l2;
				vlist[0].d1 = -v.d2;
				computeNormalAndAngle(vlist[0]);
			} else {
				v.l2 = 0;
				v.d2 = Vector3.zero;
				v.normal = Vector3.zero;
				v.angle = 0;
			}
			return v;
		}

		// Fix beginning normal which is zero
		void fixNormals(Vector3 screenNormal) {
			Vector3 n = screenNormal;
			for(int ii=0; ii<vlist.Count; ii++) {
				if(vlist[ii].normal.sqrMagnitude > 0.001f) {
					n = vlist[ii].normal;
					continue;
				}
				int jj;
				for(jj = ii+1; jj<vlist.Count; jj++) {
					if(vlist[jj].normal.sqrMagnitude > 0.001f) {
						break;
					}
				}
				if(jj < vlist.Count) {
					n = vlist[jj].normal;
					for(int kk = ii; kk<jj; kk++) {
						vlist[kk].normal = n;
					}
				} else {
					for( ; ii<vlist.Count; ii++) {
						vlist[ii].normal = n;
					}
					return;
				}
			}
		}

		/// <summary>
		/// angle is the angle between the two directions to the neighbours: π on a straight run,
		/// π/2 at a right corner, and toward 0 as the line folds back. The normal is perpendicular
		/// to the corner's plane, and its sign follows the turn direction.
		/// </summary>
		void computeNormalAndAngle(VertexInfo vi) {
			if(vi.l1 <= 0 || vi.l2 <= 0) {
				vi.normal = Vector3.zero;
				vi.angle = 0;
				return;
			}
			var dp0 = vi.d1*vi.l1;
			var dp1 = vi.d2*vi.l2;
			vi.normal = Vector3.Cross(dp0, dp1).normalized;
			var cos = Vector3.Dot(dp0, dp1) / (vi.l1 * vi.l2);
			vi.angle = Mathf.Acos(cos);
		}

		/// <summary>
		/// segment is the tangent length r / tan(angle/2) of an arc with radius cornerRadius: it
		/// equals the radius at a right angle and is about 1.73 × radius at 60°. If it exceeds the
		/// shorter edge, it is clamped to that edge and the radius shrinks to match. Angles within
		/// 0.01 of 0, and NaN, keep radius and segment at 0.
		/// </summary>
		void roundCornerPrepass(VertexInfo vi) {
			if(vi.angle > 0.01f || vi.angle < -0.01f) {
				vi.radius = cornerRadius;
				vi.segment = vi.radius / XMath.Abs(Mathf.Tan(vi.angle / 2));
				var maxLen = XMath.Min(vi.l1, vi.l2);
				if(maxLen < vi.segment) {
					vi.segment = maxLen;
					vi.radius = vi.segment * XMath.Abs(Mathf.Tan(vi.angle / 2));
				}
			}
		}

		/// <summary>
		/// Makes the tangent lengths of this corner and each neighbour fit the edge they share,
		/// scaling both by edge / sum when they overflow. Example: an edge of 2 with segments 1.5
		/// and 1.5 gives a ratio of 2/3, so both become 1.0 and their radii are recomputed. Scaling
		/// only ever shrinks segments, so an edge fitted earlier stays fitted.
		/// </summary>
		void roundCornerFit(VertexInfo vi, VertexInfo v1, VertexInfo v2) {
			var spare1 = vi.segment + v1.segment <= vi.l1;
			var spare2 = vi.segment + v2.segment <= vi.l2;

			// When both edges are too short, the worse overflow (the smaller ratio) is handled
			// first by swapping so v1 is that side and outVlen the other edge. The other side is
			// then checked again with the reduced segment.
			if (!spare1 && !spare2) { // Both side is out so fit larger side to smaller + 
				var ratio1 = vi.l1 / (vi.segment + v1.segment);
				var ratio2 = vi.l2 / (vi.segment + v2.segment);
				var outVlen = vi.l2;
				if(ratio2 < ratio1) {
					var vt = v1; v1 = v2; v2 = vt;
					var t = ratio1; ratio1 = ratio2; ratio2 = t;
					outVlen = vi.l1; 
				}
				vi.segment = vi.segment * ratio1;
				vi.radius = vi.segment * XMath.Abs(Mathf.Tan(vi.angle / 2));

				// vi.seg(reduced) + v1.seg(new) = vi.l1 by ratio1
				v1.segment = v1.segment * ratio1;
				v1.radius = v1.segment * XMath.Abs(Mathf.Tan(v1.angle / 2));

				// still v2 side is out
				if (vi.segment + v2.segment > outVlen) {
					var ratio3 = outVlen / (vi.segment + v2.segment);
					vi.segment = vi.segment * ratio3;
					vi.radius = vi.segment * XMath.Abs(Mathf.Tan(vi.angle / 2));
					v2.segment = v2.segment * ratio3;
					v2.radius = v2.segment * XMath.Abs(Mathf.Tan(v2.angle / 2));
				}
			} else if (!spare1) {
				var ratio = vi.l1 / (vi.segment + v1.segment);
				vi.segment = vi.segment * ratio;
				vi.radius = vi.segment * XMath.Abs(Mathf.Tan(vi.angle / 2));

				v1.segment = v1.segment * ratio;
				v1.radius = v1.segment * XMath.Abs(Mathf.Tan(v1.angle / 2));
			} else if (!spare2) {
				var ratio = vi.l2 / (vi.segment + v2.segment);
				vi.segment = vi.segment * ratio;
				vi.radius = vi.segment * XMath.Abs(Mathf.Tan(vi.angle / 2));

				v2.segment = v2.segment * ratio;
				v2.radius = v2.segment * XMath.Abs(Mathf.Tan(v2.angle / 2));
			}
		}

		/// <summary>
		/// The arc centre lies on the bisector of d1 and d2, at sqrt(r² + s²) from the point. cnr
		/// points from that centre back to the arc's midpoint, and top lies across it in the
		/// corner's plane, turned toward d1. The sweep is π − angle, sampled from +half to −half in
		/// cornerSegments + 1 steps. At a right angle with one segment this gives 45°, 0 and −45°:
		/// the incoming tangent point, the midpoint and the outgoing tangent point.
		/// </summary>
		void roundCorner(VertexInfo vi, int index) {
			if (vi.radius > 0) {
				var center = (vi.d1 * vi.segment + vi.d2 * vi.segment).normalized;
				var length = Mathf.Sqrt(vi.radius * vi.radius + vi.segment * vi.segment);
				vi.cornerCenter = vi.pos + center * length;

				var cnr = -center * vi.radius;
				var top = Vector3.Cross(cnr, vi.normal).normalized * vi.radius;
				if (Vector3.Dot(top, vi.d1) < 0) {
					top = -top;
				}

				vi.cornerPoints = new List<Vector3>(cornerSegments + 2);
				var arcAngle = Mathf.PI - vi.angle;
				var a = arcAngle / 2;
				var da = arcAngle / (cornerSegments + 1);
				for(int ii=0; ii<cornerSegments + 2; ii++) {
					vi.cornerPoints.Add(vi.cornerCenter + cnr * Mathf.Cos(a) + top * Mathf.Sin(a));
					a = a - da;
				}
			}
		}

		/// <summary>
		/// Order matters: all tangent lengths are computed before any fitting, and all fitting
		/// finishes before arcs are built, because fitting changes neighbours' segments and radii.
		/// A closed line treats every point as a corner and wraps neighbours at both ends; an open
		/// line leaves both end points at radius 0.
		/// </summary>
		void roundCorners() {
			if (closed) {
				// 1. prepass - compute segment points and radius for each corner
				// reduce radius if current line is so short
				for(int ii=0; ii<vlist.Count; ii++) {
					// To compute angle at edge
					roundCornerPrepass(vlist[ii]);
				}

				// 2-A Both end side is over than given roundCorner segment[out], [out]
				roundCornerFit(vlist[0], vlist[vlist.Count - 1], vlist[1]);

				// 2-B middle points
				for (int ii = 1; ii < vlist.Count - 1; ii++) {
					roundCornerFit(vlist[ii], vlist[ii - 1], vlist[ii + 1]);
				}

				// 2-C
				roundCornerFit(vlist[vlist.Count - 1], vlist[vlist.Count - 2], vlist[0]);

				// 3. fill corner points around matched vertex
				for (int ii = 0; ii < vlist.Count; ii++) {
					roundCorner(vlist[ii], ii);
				}
			} else {
				for (int ii = 1; ii < vlist.Count - 1; ii++) {
					roundCornerPrepass(vlist[ii]);
				}

				for (int ii = 1; ii < vlist.Count - 1; ii++) {
					roundCornerFit(vlist[ii], vlist[ii - 1], vlist[ii + 1]);
				}

				for (int ii = 1; ii < vlist.Count - 1; ii++) {
					roundCorner(vlist[ii], ii);
				}
			}
		}

		/// <summary>
		/// Builds a ribbon for a closed line only, without rounding. Each offset points from a
		/// point toward where its angle bisector meets the chord from the previous to the next
		/// point, which lies at fraction l1 / (l1 + l2) along that chord. Example: prev (0,0), cur
		/// (0,1) and next (1,1) give l1 = l2 = 1, a target of (0.5,0.5), and a diagonal offset.
		/// </summary>
		protected void addWidth() {
			if(closed) {
				for(int ii=0; ii<vlist.Count; ii++) {
					var vprev = (ii > 0) ? vlist[ii - 1].pos : vlist[vlist.Count - 1].pos;
					var vcur = vlist[ii].pos;
					var vnext = (ii < vlist.Count-1) ? vlist[ii + 1].pos : vlist[0].pos;
					Vector3 vout;
					var va = vnext - vprev;
					var vbegin = vprev;

					vout = vbegin + va * vlist[ii].l1 / (vlist[ii].l1 + vlist[ii].l2);
					var n = (vout - vcur).normalized;
					if(vlist[ii].angle > Mathf.PI) {
						n = -n;
					}
					
					tempV.Add(vcur + n * lineWidth / 2);
					tempV.Add(vcur - n * lineWidth / 2);

					// Each pair after the first closes a quad with the pair before it, as
					// triangles (0,1,2) and (1,3,2) over the last four vertices.
					if(tempV.Count >= 4) {
						int tstart = tempV.Count - 4;
						tempT.AddRange(new int[] { tstart, tstart + 1, tstart + 2, tstart + 1, tstart + 3, tstart + 2 });
					}
				}
				// Repeats the first pair at the end so one more quad joins the last point back to
				// the first; n points give 2n + 2 vertices and 2n triangles.
				if(tempV.Count >= 2) {
					tempV.Add(tempV[0]);
					tempV.Add(tempV[1]);

					int tstart = tempV.Count - 4;
					tempT.AddRange(new int[] { tstart, tstart + 1, tstart + 2, tstart + 1, tstart + 3, tstart + 2 });
				}	
			}
		}

		/// <summary>
		/// Rebuilds vlist from the points, which must number at least two, and clears the shared
		/// buffers before filling them. Normals must be fixed first, because roundCorner builds
		/// each arc's plane from its normal.
		/// </summary>
		protected void precompute() {
			vlist = new List<VertexInfo>(points.Count);
			vlist.Add(makeBegin());
			for(int ii=1; ii<points.Count-1; ii++) {
				vlist.Add(makeInner(vlist[vlist.Count - 1], ii));
			}
			vlist.Add(makeEnd());

			var nscreen = computeScreenNormal();
			fixNormals(nscreen);
			if(cornerRadius > 0 && cornerSegments > 0) {
				tempV.Clear();
				tempT.Clear();
				roundCorners();
			} else {
				tempV.Clear();
				tempT.Clear();
				addWidth();
			}

		}

		protected void extendVertices3(ref MeshBuilder ctx, Vector3 nextPt) {
		}

		void buildMeshBegin(ref MeshBuilder ctx) {
			if (closed) {
				if (vlist[vlist.Count - 1].cornerPoints != null) {
					ctx.p0 = vlist[vlist.Count - 1].cornerPoints[vlist[vlist.Count - 1].cornerPoints.Count - 1];

					if (vlist[0].cornerPoints != null) {
						ctx.p1 = vlist[0].cornerPoints[0];
						var p2 = vlist[0].cornerPoints[1];
						extendVertices3(ref ctx, p2);
					}
					ctx.p1 = (vlist[0].cornerPoints != null) ? vlist[0].cornerPoints[0] : vlist[0].pos;
				} else {
					ctx.p0 = vlist[vlist.Count - 1].pos;
					ctx.p1 = (vlist[0].cornerPoints != null) ? vlist[0].cornerPoints[0] : vlist[0].pos;
				}
				ctx.d0 = (ctx.p1 - ctx.p0).normalized;
			}
			else {
				// For an open line, the first two points are projected and a start cap is emitted
				// at the first one.
				ctx.p0 = ctx.localToCameraMatrix.MultiplyPoint(points[0]);
				ctx.p1 = ctx.localToCameraMatrix.MultiplyPoint(points[1]);
				ctx.d0 = (ctx.p1 - ctx.p0).normalized;
				endCap(0, ctx.p0, ref ctx);
			} 
		}

		protected void buildCornerMesh(Vector3 p, Vector3 p1, Vector3 p2) {
			var dp1 = p1 - p;
			var dp2 = p2 - p;
			var l1 = dp1.magnitude;
			var l2 = dp2.magnitude;
			var chord = p2 - p1;
			var d1 = (chord * l1 / l2 - p).normalized;
		}

		/// <summary>
		/// Same strip walk as the buildMesh overload that takes a builder, but it starts from
		/// buildMeshBegin and runs only when vlist holds at least two entries.
		/// </summary>
		protected void buildMesh2(ref MeshBuilder ctx) {
			if (XDebug.Verify(vlist != null && vlist.Count >= 2)) {
				buildMeshBegin(ref ctx);

				int ii = 1;
				for (; ii < points.Count - 1; ii++) {
					extendVertices2(ii, points[ii + 1], ref ctx);
					ctx.extendQuad();
				}
				if (closed) {
					extendVertices2(ii, points[0], ref ctx);
					ctx.extendQuad();
					extendVertices2(ii + 1, points[1], ref ctx);
					ctx.extendQuad();
				} else {
					endCap(ii, ctx.p1, ref ctx);
					ctx.extendQuad();
				}
			}
		}

		/// <summary>
		/// Walks the points with a sliding p0/p1 window, where each extendVertices2 emits a pair
		/// and each extendQuad links it to the previous pair. Open: start cap, one join per inner
		/// point and an end cap, so n points give n pairs and n − 1 quads. Closed: the window
		/// starts at (last, first), and the tail emits joins at the last point and again at
		/// points[0], giving n + 1 pairs and n quads.
		/// </summary>
		protected void buildMesh(ref MeshBuilder ctx) {
			if (XDebug.Verify(points != null && points.Count >= 2)) {
				if (closed) {
					ctx.p0 = ctx.localToCameraMatrix.MultiplyPoint(points[points.Count - 1]);
					ctx.p1 = ctx.localToCameraMatrix.MultiplyPoint(points[0]);
					ctx.d0 = (ctx.p1 - ctx.p0).normalized;
					extendVertices2(0, points[1], ref ctx);
				} else {
					ctx.p0 = ctx.localToCameraMatrix.MultiplyPoint(points[0]);
					ctx.p1 = ctx.localToCameraMatrix.MultiplyPoint(points[1]);
					ctx.d0 = (ctx.p1 - ctx.p0).normalized;
					endCap(0, ctx.p0, ref ctx);
				}

				int ii = 1;
				for (; ii < points.Count - 1; ii++) {
					extendVertices2(ii, points[ii + 1], ref ctx);
					ctx.extendQuad();
				}
				if (closed) {
					extendVertices2(ii, points[0], ref ctx);
					ctx.extendQuad();
					extendVertices2(ii + 1, points[1], ref ctx);
					ctx.extendQuad();
				} else {
					endCap(ii, ctx.p1, ref ctx);
					ctx.extendQuad();
				}
			}
		}

		// Points to be testerd
		protected void setTestPoints(float dist) {
			// Replaces the points with ten world positions, each dist units along a camera ray:
			// one through the screen centre, then nine at 10% to 90% of the width and a random
			// height. They pass through AddWorldVertex, so near duplicates are dropped, and no
			// rebuild is scheduled.
			ClearVertices();
			var rng = new Rng(Rng.GetClockSeed());
			var r = camera.ScreenPointToRay(new Vector3(camera.pixelWidth * 0.5f, camera.pixelHeight * 0.5f, 0));
			AddWorldVertex(camera.transform.position + r.direction * dist);
			for (int ii = 1, ilen = 10; ii < ilen; ii++) {
				var r2 = camera.ScreenPointToRay(new Vector3((float)camera.pixelWidth * ii / ilen, camera.pixelHeight * rng.GenerateSingle(), 0));
				AddWorldVertex(camera.transform.position + r2.direction * dist);
			}
		}
		#endregion

		/// <summary>
		/// Working state for the projected path: growing vertex, uv and triangle lists, the
		/// local↔projected matrices, and the sliding window p0, p1, d0. As a struct it is passed by
		/// ref so that updates to the window fields persist between steps.
		/// </summary>
		protected struct MeshBuilder {
			public MeshBuilder(XLineRenderer lr, float dist) {
				vertices = new List<Vector3>(lr.points.Count * 2);
				uvs = new List<Vector2>(lr.points.Count * 2);
				triangles = new List<int>((lr.points.Count - 1) * 6);

				// Projection × view × local-to-world. MultiplyPoint divides by w, so x and y run
				// from −1 to 1 across the screen, and the inverse maps points back to local space.
				localToCameraMatrix = lr.camera.projectionMatrix * lr.camera.worldToCameraMatrix * lr.transform.localToWorldMatrix;
				cameraToLocalMatrix = localToCameraMatrix.inverse;
				// Multiplying x offsets by this keeps widths equal on screen; at 16:9, an x offset
				// is scaled by 0.5625.
				inverseAspectRatio = 1f / lr.camera.aspect;
				this.dist = dist;

				var ssr = lr.camera.ViewportPointToRay(new Vector3(0.5f, 0.5f));
				screenNormal = -ssr.direction;

				// Compute projection distance
				var worldPosition = lr.camera.transform.position + ssr.direction * dist;
				var localPosition = lr.transform.InverseTransformPoint(worldPosition);
				var projectedPosition = localToCameraMatrix.MultiplyPoint(localPosition);
				this.dist = projectedPosition.z;

				p0 = Vector2.zero;
				p1 = Vector2.zero;
				d0 = Vector2.zero;
				faruv = 0;
				nearuv = 0;
			}
			/// <summary>
			/// Vertices are assigned before triangles so that every index refers to an existing
			/// vertex.
			/// </summary>
			public void Apply(Mesh mesh) {
				mesh.vertices = vertices.ToArray();
				mesh.uv = uvs.ToArray();
				mesh.triangles = triangles.ToArray();
			}

			/// <summary>
			/// Uses the last four vertices, so it must follow the appending of a second pair: the
			/// previous pair is 0 and 1, the new pair 2 and 3.
			/// </summary>
			public void extendQuad() {
				// 2 3
				//
				// 0 1
				int vstart = vertices.Count - 4;
				triangles.AddRange(new[] { vstart, vstart + 2, vstart + 1, vstart + 1, vstart + 2, vstart + 3 });
			}

			public List<Vector3> vertices;
			public List<Vector2> uvs;
			public List<int> triangles;
			public Matrix4x4 localToCameraMatrix;
			public Matrix4x4 cameraToLocalMatrix;
			public float inverseAspectRatio;
			public float dist;
			public Vector3 screenNormal;

			public Vector2 p0;
			public Vector2 p1;
			public Vector2 d0;
			public int faruv;
			public int nearuv;
		}

		/// <summary>
		/// Fetches the MeshFilter and assigns a new Mesh on every rebuild; while not visible the
		/// mesh stays empty. Only positions and triangles from tempV/tempT are set here.
		/// </summary>
		protected void buildMesh() {
			meshFilter = GetComponent<MeshFilter>();
			if(camera == null) {
				camera = Camera.main;
			}
			if (XDebug.VerifyWarn(meshFilter != null && camera != null)) {
				var mesh = new Mesh();

				if (visible) {
					if (XDebug.Verify(points.Count >= 2)) {
						precompute();
						mesh.vertices = tempV.ToArray();
						mesh.triangles = tempT.ToArray();
					}
				}

				meshFilter.mesh = mesh;
			}
		}

		/// <summary>
		/// Output buffers of precompute, reused across rebuilds and cleared at its start.
		/// </summary>
		List<Vector3> tempV = new List<Vector3>();
		List<int> tempT = new List<int>();
		[NonSerialized]
		List<VertexInfo> vlist;
	}
}

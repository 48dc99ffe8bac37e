using UnityEngine;
using System;
using System.Collections.Generic;
using BaroqueUI;

namespace VRSketch4 {
	public class CircularRuler : MonoBehaviour {

		public const float DEFAULT_SIZE = 0.075f;
		const float CURVE_RESOLUTION = 0.08726647f;     // radian (about 5 degrees)
		public const float DEFAULT_INNER_SIZE = 0.06f;
		const float DEFAULT_INNER_BIG_SIZE = 0.069f;
		const float INNER_CIRCLE_SIZE = 0.05f;

		public int meshVariant = 0;    // 0 or 1

		static Mesh[] ruler_meshes = new Mesh[2];


		static Mesh GetRulerMesh(int mesh_variant) {
			if (ruler_meshes[mesh_variant] != null)
				return ruler_meshes[mesh_variant];

			var vertices = new List<Vector3>();
			var indices = new List<int>();


			for (int i = 0; i < 72; i++) {
				float angle = i * CURVE_RESOLUTION;
				var v = new Vector3(
					Mathf.Cos(angle) * DEFAULT_SIZE, Mathf.Sin(angle) * DEFAULT_SIZE, 0);

				vertices.Add(v);
				indices.Add(vertices.Count - 1);
				indices.Add(i < 71 ? vertices.Count : 0);
			}

			if (mesh_variant == 0) {

				/* Tick marks going inwards from the outer circle; every third
				 * one is longer than the others.
				 */
				for (int i = 0; i < 72; i++) {
					bool is_big = ((i % 3) == 0);
					float size = is_big ? DEFAULT_INNER_SIZE : DEFAULT_INNER_BIG_SIZE;
					vertices.Add(vertices[i] * (size / DEFAULT_SIZE));
					indices.Add(i);
					indices.Add(vertices.Count - 1);
				}

				/* Two mirrored arcs of the inner circle, each closed by a chord.
				 */
				int start = vertices.Count;
				for (int ii = 3; ii <= 33; ii++) {
					float angle = ii * CURVE_RESOLUTION;
					var vv = new Vector3(
						Mathf.Cos(angle) * INNER_CIRCLE_SIZE,
						Mathf.Sin(angle) * INNER_CIRCLE_SIZE, 0);
					vertices.Add(vv);

					vv.y = -vv.y;
					vertices.Add(vv);

					if (ii < 33) {
						indices.Add(vertices.Count - 2);  indices.Add(vertices.Count);
						indices.Add(vertices.Count - 1);  indices.Add(vertices.Count + 1);
					}
				}
				indices.Add(start);      indices.Add(vertices.Count - 2);
				indices.Add(start + 1);  indices.Add(vertices.Count - 1);

			} // end if mesh_variant == 0
			
			var mesh = new Mesh();
			mesh.SetVertices(vertices);
			mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);

			ruler_meshes[mesh_variant] = mesh;

			return mesh;
		}

		void Start() {
			this.GetComponent<MeshFilter>().sharedMesh = GetRulerMesh(this.meshVariant);
		}


		public struct RulerOrientation {

			public Vector3d axis;

			public Vector3d start;

			public void SetOrientation(Vector3d axis) {
				SetOrientation(axis, Vector3d.zero);
			}

			public void SetOrientation(Quaternion rot) {
				SetOrientation((Vector3d)(rot * Vector3.forward), (Vector3d)(rot * Vector3.right));
			}

			public void SetOrientation(Vector3d axis, Vector3d start) {
				axis = axis.normalized;

				/* decompose 'start' into a part that is along 'axis', and another
				 * part 'new_start' that is not; the vector returned as 'start' is
				 * the latter part
				 */
				start = Vector3d.ProjectOnPlane(start, axis);

				const double EPS = 1.0E-5;
				if (start.sqrMagnitude < EPS * EPS) {
					start = new Vector3d(axis.z, 0, -axis.x);
					start = Vector3d.ProjectOnPlane(start, axis);
					if (start.sqrMagnitude < EPS * EPS) {
						start = Vector3d.right;
						start = Vector3d.ProjectOnPlane(start, axis);
					}
				}

				this.axis = axis;
				this.start = start.normalized;
			}

			public Vector3d Upwards() {
				return Vector3d.Cross(axis, start);
			}

			public Quaternion GetRot() {
				return Quaternion.LookRotation((Vector3)axis, (Vector3)Upwards());
			}
		}


		public static void GetRulerOrientation(Selection.Select closest, Quaternion ctrl_rotation,
				                               ref RulerOrientation orientation) {

			var geoms = closest.GetAbstractGeometries(true);
			Vector3d plane_normal = Vector3d.zero;
			double align_dot = -1;

			if (orientation.axis == Vector3d.zero)
				orientation.axis = Vector3d.up;

			if (geoms != null) {
				foreach (var g in geoms) {
					if (g is FaceGeometry) {
						var fgeom = (FaceGeometry)g;
						var face_normal = fgeom.GetLocalPlane().normal;
						double dot = Math.Abs(Vector3d.Dot(face_normal, orientation.axis));
						if (dot > align_dot) {
							plane_normal = face_normal;
							align_dot = dot;
						}
					}
				}
			}

			if (plane_normal == Vector3d.zero)
				orientation.SetOrientation(ctrl_rotation);
			else
				orientation.SetOrientation(plane_normal);
		}


		public static float OverlayRuler(
			Vector3d center, RulerOrientation orientation,
			float real_radius = DEFAULT_SIZE, int mesh_variant = 0,
			Color? forced_color = null) {

			Color color;

			if (forced_color == null) {
				int x;
				int a = ToolBase.AlignmentOfEdge(orientation.axis, out x);

				color = Selection.COLOR_FOR_ALIGNMENT[a];
			} else
				color = (Color)forced_color;

			var mat = Selection.GetMaterial(color);

			var selection = SceneLoader.Get<Selection>();

			var pointer = ToolBase.OverlayPointer(center,
				orientation.GetRot(), selection.rulerPrefabs[mesh_variant], mat);


			/* Apply a scale correction for a ruler which is not of the
			* desired size.  This assumes that the ruler is flat
			* and that its size is exclusively expressed with
			* the Y scale
			*/
			pointer.transform.localScale *= real_radius / DEFAULT_SIZE;

			return pointer.transform.localScale.y * DEFAULT_SIZE;
		}


		public static AffineSpace.Plane FindCommonPlaneToAlignTo(
				AffineSpace.Plane[] snap_ruler_to_planes,
				Selection.Select closest,
				AffineSpace.Plane previous_plane) {

			Vector3d position = closest.GetPoint();

			var selection = SceneLoader.Get<Selection>();
			double distance = selection.DistanceFaceMin();

			/* intersect the subspace of 'closest' with each plane in turn and keep
			 * the result that is the nearest to 'position' */
			var prev_subspace = closest.GetSubspace();
			AffineSpace.AffineSubspace output_subspace = null;
			AffineSpace.Plane output_plane = null;

			for (int i = -1; i < snap_ruler_to_planes.Length; ++i) {

				var plane = i < 0 ? previous_plane : snap_ruler_to_planes[i];
				if (plane == null)
					continue;

				var new_subspace = prev_subspace;

				if (AffineSpace.AffineSubspace.TryIntersect(ref new_subspace, plane)) {

					double dist = new_subspace.AbsoluteDistanceToPoint(position);
					if (dist < distance) {
						distance = dist;
						output_subspace = new_subspace;
						output_plane = plane;

						if (i < 0) {
							/* 'i' is -1 and the 'previous_plane' is close enough:
							 stop searching and keep using the 'previous_plane' */
							break;
						}
					}
				}
			}

			if (output_subspace != null)
				closest.Adjust(output_subspace.ProjectPointInside(position));

			return output_plane;
		}
	}
}

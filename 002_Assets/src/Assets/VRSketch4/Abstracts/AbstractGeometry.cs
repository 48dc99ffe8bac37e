/*
 * Abstract base for geometry pieces stored as BVH nodes. Subclasses supply the face/edge
 * definition, the squared-distance queries and the affine subspace. The base class turns squared
 * distances into plain ones and yields vertices and edges in the space given by the owning group's
 * matrix. It also combines the piece's own hidden flag with its group's visibility.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using VRSketch4.AffineSpace;

namespace VRSketch4 {
	public abstract class AbstractGeometry : BVH.BVHNodeBase
	{
		public int _ls_index1;
		public ushort _ls_index2;
		public bool _hidden_flag;

		public GroupGeometry group_geom;

		public abstract FaceEdgeDefinition GetFaceEdgeDefinition();

		public abstract float SqrDistanceToPoint(Vector3 point);

		public abstract double ClosestVertex2(
			Vector3d point, out Vector3d original_vertex, bool[] ignore_vertices = null);

		public abstract double ClosestEdge2(
			Vector3d point, out SymEdge edge, bool[] ignore_vertices = null, bool ignore_hidden_edges = false);

		public abstract double AbsoluteDistanceToFaceIfInside(Vector3d point);

		public double ClosestVertex(Vector3d point, out Vector3d original_vertex)
		{
			// The ...2 queries return a squared distance; its root is the plain distance, e.g.
			// 25.0 becomes 5.0.
			return Math.Sqrt(ClosestVertex2(point, out original_vertex));
		}

		public double ClosestEdge(Vector3d point, out SymEdge edge)
		{
			return Math.Sqrt(ClosestEdge2(point, out edge));
		}

		public abstract AffineSubspace GetSubspace();

		/// <summary>
		/// group_geom is dereferenced whenever _hidden_flag is false, so it must be set by then.
		/// </summary>
		public bool IsHidden { get { return _hidden_flag || group_geom.visibility == GroupGeometry.Visibility.Hidden; } }

		public IEnumerable<Vector3d> EnumVertices()
		{
			var vertices = GetFaceEdgeDefinition().EnumVertices();
			// An identity matrix skips the per-vertex transform; Select is lazy, so the matrix is
			// applied only when the result is enumerated.
			if (!group_geom.is_identity)
			{
				vertices = vertices.Select(v => group_geom.matrix.MultiplyPoint(v));
			}
			return vertices;
		}

		public IEnumerable<SymEdge> EnumEdges()
		{
			var edges = GetFaceEdgeDefinition().EnumEdges();
			if (!group_geom.is_identity)
			{
				edges = edges.Select(e => new SymEdge(
					group_geom.matrix.MultiplyPoint(e.v1), group_geom.matrix.MultiplyPoint(e.v2)));
			}
			return edges;
		}
	}
}

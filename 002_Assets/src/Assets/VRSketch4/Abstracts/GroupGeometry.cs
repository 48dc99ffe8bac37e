/*
 * Holds one placed instance of a geometry: its definition, material, transform matrix, visibility,
 * shadow flags and its place in a parent/children tree. Boolean state is packed into a single bit
 * field. The inverse matrix is built lazily and replaced whenever the matrix changes. The rendered
 * geometries are swapped in as an array plus version pair under a lock on the instance. Setting an
 * orientation angle rebuilds the matrix from the parent's matrix and the definition's rotated
 * matrix.
 */
using System;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;

namespace VRSketch4
{
	public class GroupGeometry
	{
		public enum Visibility : byte { Regular, Hidden, Alternate };
		public readonly GroupDefinition gdef;
		public readonly Geometry geometry;
		public SourceMaterial material;
		private const int F_IS_IDENTITY = 1;
		private const int F_IS_ACTIVE_SELF = 2;
		private const int F_NEEDS_UPDATE = 4;
		private const int F_NEEDS_DEFAULT_TEXTURE_POS_UPDATE = 8;
		private const int F_NO_CASTS_SHADOWS = 0x10;
		private const int F_NO_RECEIVES_SHADOWS = 0x20;
		/// <summary>
		/// Bit field of the F_ constants; e.g. identity with no cast shadows gives 1 | 0x10 = 0x11.
		/// </summary>
		private int _flags;

		private const byte detail_level = 0;
		public byte _hs_anim;
		public byte _hs_zshift;
		public Visibility visibility;
		/// <summary>
		/// Must be recreated whenever matrix changes, or the cached inverse would belong to the old
		/// matrix.
		/// </summary>
		private Lazy<Matrix4x4d> _inverse;

		public GroupGeometry parent;
		public GroupGeometry[] children = new GroupGeometry[0];
		public Matrix4x4d matrix { get; private set; }
		public Matrix4x4d inverse { get { return _inverse.Value; } }

		/// <summary>
		/// Sets or clears one bit and leaves the rest; e.g. clearing F_IS_IDENTITY from 0x11 gives
		/// 0x10.
		/// </summary>
		private void _SetFlag(int flag, bool value) { _flags = value ? (_flags | flag) : (_flags & ~flag); }

		public bool is_identity    // only means that 'matrix == Matrix4x4d.identity'
		{
			get { return (_flags & F_IS_IDENTITY) != 0; }
			set { _SetFlag(F_IS_IDENTITY, value); }
		}
		public bool is_active_self
		{
			get { return (_flags & F_IS_ACTIVE_SELF) != 0; }
			set { _SetFlag(F_IS_ACTIVE_SELF, value); }
		}
		public bool _needs_update
		{
			get { return (_flags & F_NEEDS_UPDATE) != 0; }
			set { _SetFlag(F_NEEDS_UPDATE, value); }
		}
		public bool _needs_default_texture_pos_update
		{
			get { return (_flags & F_NEEDS_DEFAULT_TEXTURE_POS_UPDATE) != 0; }
			set { _SetFlag(F_NEEDS_DEFAULT_TEXTURE_POS_UPDATE, value); }
		}
		
		public bool no_casts_shadows
		{
			get
			{
				return (_flags & F_NO_CASTS_SHADOWS) != 0;
			}
			set
			{
				_SetFlag(F_NO_CASTS_SHADOWS, value);
			}
		}
		public bool no_receives_shadows
		{
			get
			{
				return (_flags & F_NO_RECEIVES_SHADOWS) != 0;
			}
			set
			{
				_SetFlag(F_NO_RECEIVES_SHADOWS, value);
			}
		}

		/// <summary>
		/// Only Regular counts as active; Hidden and Alternate do not.
		/// </summary>
		public bool is_active_rec { get { return visibility == Visibility.Regular; } }
		public GroupGeometry(Geometry geometry, GroupDefinition gdef, Matrix4x4d matrix,
				SourceMaterial material, bool no_casts_shadows, bool no_receives_shadows)
		{
			this.geometry = geometry;
			this.gdef = gdef;
			this.material = material;
			this.no_casts_shadows = no_casts_shadows;
			this.no_receives_shadows = no_receives_shadows;
			// 'matrix' setter:
			this.matrix = matrix;
			// Exact equality, so a matrix only nearly identity is still treated as a real
			// transform.
			is_identity = matrix == Matrix4x4d.identity;
			_inverse = new Lazy<Matrix4x4d>(_ComputeInverse);
		}

		private Matrix4x4d _ComputeInverse()
		{
			// Skips the inversion entirely for the identity case.
			return is_identity ? Matrix4x4d.identity : Matrix4x4d.Inverse(matrix);
		}

		public HugeSketch GetLargeSketch()
		{
			// Always takes the first entry, so the list must not be empty.
			return geometry.large_sketches[0];
		}

		public float RoughEstimateOfDistanceSqr(Vector3 origin)
		{
			// Uses only where the local origin lands, ignoring the geometry's extent.
			Vector3 pt = (Vector3)matrix.MultiplyPoint(Vector3d.zero);
			return (pt - origin).sqrMagnitude;
		}


		//
		// Stuff computed in the separate thread
		//
		private AbstractGeometry[] _rendered_geometries;
		private object _rendered_geometries_version;

		public bool HasGotRenderedGeometries { get { return _rendered_geometries != null; } }

		public AbstractGeometry[] RenderedGeometries()
		{
			// Returns an empty array, not null, while no rendered geometries are set.
			lock (this) {
				return _rendered_geometries ?? new AbstractGeometry[0];
			}
		}

		internal void Th_RenderedGeometries(out AbstractGeometry[] rendered_geoms)
		{
			rendered_geoms = _rendered_geometries;
		}
		/// <summary>
		/// Reads array and version under the same lock, so they always come from one update.
		/// </summary>
		internal void Th_RenderedGeometries(out AbstractGeometry[] rendered_geoms, out object version)
		{
			lock (this) {
				rendered_geoms = _rendered_geometries;
				version = _rendered_geometries_version;
			}
		}
		/// <summary>
		/// Array and version are replaced together, so readers never pair a new array with an old
		/// version.
		/// </summary>
		internal void Th_UpdateRenderedGeometries(AbstractGeometry[] new_rendered_geometries, object new_version)
		{
			lock (this) {
				_rendered_geometries = new_rendered_geometries;
				_rendered_geometries_version = new_version;
			}
		}

		//
		// Adjusting orientation
		//
		private float angle;

		public Matrix4x4d GetRotatedGDefMatrix() { return gdef.RotateMatrixBy(angle); }

		public void SetOrientationAngle(float new_angle)
		{
			// Without a parent the angle resets to 0 and the matrix is left as it is.
			if (parent != null)
			{
				angle = new_angle;
				matrix = parent.matrix * GetRotatedGDefMatrix();
				is_identity = matrix == Matrix4x4d.identity;
				// A fresh Lazy makes the next inverse read use the new matrix.
				_inverse = new Lazy<Matrix4x4d>(_ComputeInverse);
			}
			else
				angle = 0.0f;
		}
	}
}

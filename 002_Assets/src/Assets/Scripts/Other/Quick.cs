/*
 * Small Unity helpers. They destroy engine objects, swap a color's alpha, and set mesh vertices
 * with a 32-bit index format when needed. They also inflate a point set into a mesh of consecutive
 * triangles, total a string's glyph advances, read textures back from the GPU, deactivate a
 * GameObject for the span of a using block, and snapshot a transform's children.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4 {

	/**
	 * Quick access to destroying Unity GameObjects etc..
	 */
	public static class DestroyExtensions {
		public static void DestroyGameObject(this GameObject go) {
			UnityEngine.Object.Destroy(go);
		}
		public static void DestroyGameObject(this GameObject go, float lifetime) {
			UnityEngine.Object.Destroy(go, lifetime);
		}
		public static void DestroyGameObjectImmediate(this GameObject go) {
			UnityEngine.Object.DestroyImmediate(go);
		}
		public static void DestroyComponent(this Component comp) {
			UnityEngine.Object.Destroy(comp);
		}
		public static void DestroyMaterial(this Material mat) {
			UnityEngine.Object.Destroy(mat);
		}
		public static void DestroyMesh(this Mesh mesh) {
			UnityEngine.Object.Destroy(mesh);
		}
		public static void DestroyTexture(this Texture texture) {
			UnityEngine.Object.Destroy(texture);
		}
	}

    public static class ColorExtension {
        public static Color CustomizeAlpha(this Color color, float alpha) {
            var c = color;
            c.a = alpha;
            return c;
        }
    }


    public static class MeshMaker {
		public static void SetVerticesAndIndexFormat(this Mesh mesh, Vector3[] vertices) {
			// Counts above 65520 switch to 32-bit indices before the vertices are assigned.
			if (vertices.Length > 65520) {
				mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			}
			mesh.vertices = vertices;
		}
		public static void SetVerticesAndIndexFormat(this Mesh mesh, List<Vector3> vertices) {
			if (vertices.Count > 65520) {
				mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			}
			mesh.SetVertices(vertices);
		}
		/// <summary>
		/// Grows an affine span from the first point, skipping points within 0.002375 of it. Once
		/// the span covers all of space, the list is padded to a multiple of 3 and used as
		/// triangles in order. Example: 7 points add p0 and p1, giving 9 points and 3 triangles.
		/// The caller's list is extended in place.
		/// </summary>
		public static Mesh InflatedFromSetOfPoints(List<Vector3> points) {
			Debug.Assert(points.Count > 0);
			AffineSpace.AffineSubspace aff = new AffineSpace.SinglePoint((Vector3d)points[0]);
			for (int i = points.Count - 1; i >= 1; i--) {
				var v = (Vector3d)points[i];
				if (aff.AbsoluteDistanceToPoint(v) < 0.002375f) {
					//allow for some tolerance; otherwise we always return a non-flattened mesh because there will always be
					//points in a straight line that are too close to each other due to floating point precision issues
					continue;
				}
				aff = aff.UnionPoint(v);
				if (aff is AffineSpace.WholeSpace) {
					//close the triangle strip
					int nv = points.Count % 3;
					if (nv == 1 || nv == 2)
						points.Add(points[0]);
					if (nv == 1)
						points.Add(points[1]);
					int[] indices = new int[points.Count];
					for (int j = 0; j < indices.Length; j++)
						indices[j] = j;
					var mesh = new Mesh();
					mesh.SetVerticesAndIndexFormat(points);
					mesh.triangles = indices;
					return mesh;
				}
			}
			//dimension 0 or 1
			var offs = 0.0025f * (Vector3)aff.GrowRandomlyToPlane().normal;
			var points2 = new List<Vector3>(points.Count * 2);
			foreach (var p in points) {
				points2.Add(p + offs);
				points2.Add(p - offs);
			}
			return InflatedFromSetOfPoints(points2);
		}
	}

    public static class TextFontSizeExtension {
        /// <summary>
        /// Sums integer glyph advances at the Text's font size. On the first missing glyph the
        /// whole string is requested into the font texture once and the lookup retried; glyphs
        /// still missing add 0.
        /// </summary>
        public static float ComputeMeshTextWidth(this UnityEngine.UI.Text ui_text, string text) {
			int total_advance = 0;
			int fontsz = ui_text.fontSize;
			bool cached_characters = false;
			foreach (var ch in text) {
				int advance;
				if (ui_text.font.GetCharacterInfo(ch, out var ci, fontsz))
					advance = ci.advance;
				else {
					if (!cached_characters) {
						//cache missing chars
						ui_text.font.RequestCharactersInTexture(text, fontsz);
						cached_characters = true;
					}

					if (!ui_text.font.GetCharacterInfo(ch, out ci, fontsz))
						//interspersed "\r" characters in the middle of the text string will miraculously break this case.  amazing
						advance = 0;
					else	//should always succeed at this point
						advance = ci.advance;
				}
				total_advance += advance;
			}
			return total_advance;
        }
    }

	public static class CopyTextureFromGPU {
		/// <summary>
		/// Makes the source the active render target for ReadPixels, then restores the previously
		/// active one.
		/// </summary>
		public static Texture2D CopyTexture(RenderTexture source, TextureFormat target_format = TextureFormat.RGB24, bool apply = true) {
			var tex = new Texture2D(source.width, source.height, target_format, false);
			RenderTexture current = RenderTexture.active;
			RenderTexture.active = source;
			tex.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
			if (apply)
				tex.Apply();
			RenderTexture.active = current;
			return tex;
		}

		public static Texture2D CopyTexture(Texture source, TextureFormat target_format = TextureFormat.RGB24, bool apply = true) {
			if (source is RenderTexture rt)
				return CopyTexture(rt, target_format, apply);

			//Build a RenderTexture
			var renderTex = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
			GL.sRGBWrite = true;
			Graphics.Blit(source, renderTex);
			var res = CopyTexture(renderTex, target_format, apply);
			RenderTexture.ReleaseTemporary(renderTex);
			return res;
		}
	}

	public static class TemporarilyInactiveExtension {
		public class TemporarilyInactiveMarker : IDisposable {
			public GameObject go;
			public void Dispose() => go.SetActive(true);
		}
		/// <summary>
		/// Returns null when the object is already inactive, so a using block leaves it inactive;
		/// otherwise disposing the marker reactivates it.
		/// </summary>
		public static TemporarilyInactiveMarker TemporarilyInactive(this GameObject go) {
			if (go.activeSelf) {
				go.SetActive(false);
				return new TemporarilyInactiveMarker { go = go };
			}
			return null;
		}
	}


    public static class GetChildrenExtension {

        /// <summary>
        /// Copies the children into an array, so the result stays fixed if children are later
        /// reparented.
        /// </summary>
        public static Transform[] GetChildren(this Transform tr) {
            int n_children = tr.childCount;
            var children = new Transform[n_children];
            for (int i = 0; i < n_children; i++) {
                children[i] = tr.GetChild(i);
            }
            return children;
        }
    }
}

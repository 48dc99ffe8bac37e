/*
 * Holds the model's named source materials in an array indexed by position, with a reverse map
 * from name to index, plus a built-in default material, the current selection and a short
 * quick-access list. SetNames installs the name list, and ImportMaterial and ImportTexture then
 * fill the slots from QCommand data: colors, sizes in inches, and JPG/PNG or raw BGR/BGRA pixels.
 * Each change builds an HSMaterial and passes it to SourceMaterial.SetHSMaterial, collecting
 * results in a locked _MaterialUpdates record. Repainting sketches, walking the geometry tree and
 * refreshing the paint bucket and materials dialog are deferred through SceneLoader.OneShotEvent.
 * Two of these deferrals are guarded by flags, so repeated calls before the event runs queue it
 * only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static HugeSketch;

namespace VRSketch4 {

	[CreateAssetMenu(fileName = "Materials.asset", menuName = "VRSketch/Materials", order = 999)]
	public class Materials : ScriptableObject, IResourceWithStart {

		public Shader panoramicShader;
		public Material skyboxNoCloudsMat;

		/// <summary>
		/// Model material names in order; names[i] belongs to srcmaterials[i]. reverse_names maps
		/// each name back to its index, and a repeated name keeps only its last index.
		/// </summary>
		private string[] names;
		private Dictionary<string, int> reverse_names;

		/// <summary>
		/// A slot stays null until ImportMaterial fills it; readers treat a null slot as the
		/// default material.
		/// </summary>
		private SourceMaterial[] srcmaterials;


		/// <summary>
		/// The selection is either a model material named by selected_name, or an external material
		/// held in selected_extra_srcmat with selected_name set to "".
		/// </summary>
		private string selected_name;
		private SourceMaterial selected_extra_srcmat;
		/// <summary>
		/// True while a CreatedNewMaterial event is queued but has not yet run.
		/// </summary>
		private bool created_new_material;
		private SourceUV selected_source_uv;

		/// <summary>
		/// Caps the quick-access list at 11 entries.
		/// </summary>
		public const int N_QUICK_ACCESS = 11;
		public const int N_QUICK_ACCESS_WIDTH = 3;
		private List<SourceMaterial> quick_access_mats;
		private SourceMaterial default_material;

		private static Color DEFAULT_FRONT_COLOR => Color.white;
		/// <summary>
		/// Back-face color of the default material; its front face is white.
		/// </summary>
		private static Color DEFAULT_BACK_COLOR => new Color(164f / 255f, 178f / 255f, 187f / 255f);

		void IResourceWithStart.Start() {
			// GetDefaultMaterial returns null until this has run.
			default_material = NewMaterial("(default)");
		}

		public void UpdateAmbientColor() {
		}

		public SourceMaterial GetDefaultMaterial() => default_material;

		/// <summary>
		/// A negative index, such as the -1 from GetSelectedMaterialIndex, or an unfilled slot
		/// yields the default material. An index past the end, or a null array after
		/// ClearMaterials, throws.
		/// </summary>
		public SourceMaterial GetMaterialFromIndex(int index) {
			if ((index < 0) || (srcmaterials[index] == null))
				return GetDefaultMaterial();
			return srcmaterials[index];
		}

		public void AdjustDefaultMaterialColors() {
		}
		#region MaterialsListManagement
		/// <summary>
		/// Resets names, selection and quick access but keeps the default material; the old
		/// SourceMaterials are released later by the event that DestroySourceMaterials queues.
		/// </summary>
		public void ClearMaterials() {
			names = null;
			reverse_names = null;
			DestroySourceMaterials();
			quick_access_mats = null;
			
			selected_name = "";
			selected_extra_srcmat = null;
			selected_source_uv = null;
		}

		/// <summary>
		/// Shared between ApplyMaterialReplacement, SourceMaterial.SetHSMaterial and the tree walk
		/// in RApplyMaterialReplacements. Code in this class touches it only under
		/// lock(matupdates). A non-empty old_materials list is what makes the deferred event walk
		/// the tree.
		/// </summary>
		public class _MaterialUpdates {
			public List<HSMaterial> old_materials = new List<HSMaterial>();
			public bool updated_in_place;   // when applied in place to old_materials, no replacement HSMaterial is necessary
			public bool must_walk;
			public void ClearOldMaterials() {
				old_materials.Clear();
				must_walk = false;
			}
			public void ClearAll() {
				ClearOldMaterials();
				updated_in_place = false;
			}
		}
		private readonly _MaterialUpdates matupdates = new _MaterialUpdates();
		/// <summary>
		/// Set from the moment the replacement event is queued until it starts, so later
		/// replacements only add to matupdates.
		/// </summary>
		private bool matupdates_pending_event;



		/// <summary>
		/// Detaches the array at once so a new one can be installed right away. The deferred event
		/// then frees each remaining entry's texture and swaps its HSMaterial for null. Entries the
		/// caller has already set to null are left alone.
		/// </summary>
		private void DestroySourceMaterials() {
			var oldsrcmats = srcmaterials;
			if (oldsrcmats == null)
				return;
			srcmaterials = null;
			
			SceneLoader.OneShotEvent(() => {
				foreach (var srcmat in oldsrcmats) {
					if (srcmat != null) {
						srcmat.SetMustFreeTex(null);
						ApplyMaterialReplacement(srcmat, null, false);
					}
				}
			});

		}

		/// <summary>
		/// Keeps every SourceMaterial whose name survives, moving it to its new index. Example: old
		/// ["a","b"] and new ["b","c"] give [old b, null]. That differs from the old array, so b's
		/// old slot is nulled and only a is destroyed. On the first call reverse_names is null and
		/// every slot starts empty.
		/// </summary>
		public void SetNames(string[] new_names) {
			var new_srcmaterials = new SourceMaterial[new_names.Length];
			if (reverse_names != null) {
				for (var i = 0; i < new_names.Length; i++) {
					if (reverse_names.TryGetValue(new_names[i], out var j))
						new_srcmaterials[i] = srcmaterials[j];
				}
				// SequenceEqual compares by reference, so the same names in the same order skip
				// destruction.
				if (!new_srcmaterials.SequenceEqual(srcmaterials)) {
					CreatedNewMaterial();
					// Surviving materials are removed from the old array so the deferred
					// destruction does not free them.
					for (var i = 0; i < new_names.Length; i++) {
						if (reverse_names.TryGetValue(new_names[i], out var j))
							srcmaterials[j] = null;
					}
					DestroySourceMaterials();
				}
			}
			names = new_names;
			srcmaterials = new_srcmaterials;
			reverse_names = new Dictionary<string, int>();
			for (var i = 0; i < new_names.Length; i++)
				reverse_names[names[i]] = i;

			// Quick-access entries survive only if they are still model materials or are external
			// ones.
			if (quick_access_mats != null) {
                quick_access_mats = new List<SourceMaterial>(
                    quick_access_mats.Where(mat => srcmaterials.Contains(mat) || mat.external_file_name != null)
				);
			}
			// While a model is loading, dependents are always told to refresh.
			if (SceneLoader.Get<CreateBase>().IsLoadingModel())
				CreatedNewMaterial();
		}
		#endregion
		/// <summary>
		/// The name must already be in reverse_names, or the lookup throws. An existing
		/// SourceMaterial is updated in place so outside references stay valid. A width above 0
		/// marks a textured material, and inches convert at 0.0254 m each, so 10 in gives 0.254 m.
		/// Untextured materials get a 1-inch square.
		/// </summary>
		public void ImportMaterial(QCommand command) {
			var index = reverse_names[command.name];
			SourceMaterial srcmat;
			if (srcmaterials[index] == null) {
				srcmat = new SourceMaterial {
					name = command.name,
					color = Color.grey,
				};
			} else
				srcmat = srcmaterials[index];
			srcmat.display_name = command.material_def.display_name;
			srcmat.color = QCommand.ColRGB(command.material_def.color);
			srcmat.color.a = command.material_def.alpha;
			srcmat.has_texture = command.material_def.width > 0;
			if (srcmat.has_texture) {
				srcmat.width_inches = (float)command.material_def.width;
				srcmat.height_inches = (float)command.material_def.height;
				srcmat.width_meters = command.material_def.width * 0.0254;
				srcmat.height_meters = command.material_def.height * 0.0254;
				srcmat._pixels_width = command.material_def.pixel_width;
				srcmat._pixels_height = command.material_def.pixel_height;
			} else
				ClearWidthHeight(srcmat);
			srcmaterials[index] = srcmat;
			UpdateSolidColor(srcmat);
		}

		/// <summary>
		/// Fixed cap of 8192 pixels per side, whatever the material.
		/// </summary>
		private int GetMaximumTextureSize(SourceMaterial srcmat1) {
			return 8192;
		}
		/// <summary>
		/// Alpha 252 or below counts as transparent, so near-opaque values of 253–255 are ignored.
		/// </summary>
		private bool HasTransparency(Color32[] pixels) {
			foreach (var p in pixels)
				if (p.a <= 252)
					return true;
			return false;
		}

		private bool TryLoadTextureFromJpgOrPng(QCommand command, out Texture2D tex, out bool transparency, SourceMaterial srcmat1) {
			// undone_ops of 0xff or more is read as the compressed flag.
			var compressed = command.undone_ops >= 0xff;
			transparency = false;
			var maxsz = GetMaximumTextureSize(srcmat1);
			int w = srcmat1._pixels_width, h = srcmat1._pixels_height;
			int mipmap_levels = 0;
			// Counts the halvings of the expected pixel size needed for both sides to fit.
			// Example: 20000x10000 needs 2 levels, giving 5000x2500.
			while (w >> mipmap_levels > maxsz || h >> mipmap_levels > maxsz)
				mipmap_levels++;
			// A compressed image that already fits is used exactly as loaded, skipping pixel
			// readback and Apply.
			var dont_make_mipmaps = compressed && mipmap_levels == 0;
			tex = new Texture2D(1, 1);  // this size is irrelevant, will be resized by LoadImage
			var is_texture = tex.LoadImage(command._rawdata, dont_make_mipmaps);
			if (!is_texture) {
				Debug.LogWarning("Failed to load texture " + command.name);
				return false;
			}
			tex.filterMode = FilterMode.Anisotropic;
			if (!dont_make_mipmaps) {
				//we need mipmaps or need to extract transparency
				var pixels = tex.GetPixels32(mipmap_levels);
				if (mipmap_levels > 0) {
					//resize the texture because LoadImage did not take mipmaps into account
					int w1 = w >> mipmap_levels; if (w1 == 0) w1 = 1;
					int h1 = h >> mipmap_levels; if (h1 == 0) h1 = 1;
					if (pixels.Length != w1 * h1) {
						//the mipmap level does not have the expected size, so the
						//texture is left as loaded
						Debug.LogError("bad width/height of mipmap, rescaling texture won't work");
					} else {
						tex.Reinitialize(w1, h1);
						tex.SetPixels32(pixels);
						// The pixels are already reduced, so the flag is set before Apply.
						dont_make_mipmaps = true;
					}
				}
				if (!compressed) {
					//using this format: check if there is any actual color transparency
					transparency = HasTransparency(pixels);
				}
				tex.Apply(dont_make_mipmaps, true);
			}
			return true;
		}

		private bool TryLoadTextureFromPlainData(QCommand command, out Texture2D tex, out bool transparency, SourceMaterial srcmat1) {
			// id_list holds width, height and the padding bytes per source row.
			var width = command.id_list[0];
			var height = command.id_list[1];
			var skip = command.id_list[2];
			return TryLoadTextureDirect(width, height, skip, command._rawdata, command.name, out tex, out transparency, check_transparency: true, srcmat1);
		}

		/// <summary>
		/// Rejects more than 2^30 pixels, multiplying as long to avoid overflow. Bytes per pixel
		/// are inferred from the buffer length. Example: 2x2 with 2 bytes of padding is 16 bytes at
		/// 3 bytes per pixel or 20 at 4; any other length fails. Source rows are read bottom-up and
		/// in B,G,R(,A) byte order.
		/// </summary>
		public bool TryLoadTextureDirect(int width, int height, int row_padding, byte[] src, string name, out Texture2D tex, out bool transparency, bool check_transparency, SourceMaterial srcmat1 = null) {
			tex = null;
			transparency = false;
			if ((long)width * (long)height > 1024 * 1024 * 1024) {
				Debug.LogError("Texture too large");
				return false;
			}
			int bytesperpixel;
			if (src.Length == (width * 3 + row_padding) * height) {
				bytesperpixel = 3;
			} else if (src.Length == (width * 4 + row_padding) * height) {
				bytesperpixel = 4;
			} else {
				Debug.LogError("Failed to load texture " + name + ": " + src.Length + " bytes for a " + width + "x" + height + " image with " + row_padding + " bytes of padding per line");
				return false;
			}
			var pixel_colors = new Color32[width * height];
			int pp_pixel_colors = 0;
			int src_line_width = width * bytesperpixel + row_padding;
			for (int j = 0; j < height; j++) {
				int num = src_line_width * (height - 1 - j);
				if (bytesperpixel == 3) {
					for (int i = 0; i < width; i++, num += 3) {
						pixel_colors[pp_pixel_colors++] = new Color32(src[num + 2], src[num + 1], src[num], byte.MaxValue);
					}
				} else {
					for (int i = 0; i < width; i++, num += 4) {
						pixel_colors[pp_pixel_colors++] = new Color32(src[num + 2], src[num + 1], src[num], src[num + 3]);
					}
				}
			}
			Debug.Assert(pp_pixel_colors == pixel_colors.Length);

			var maxsz = GetMaximumTextureSize(srcmat1);
			int width1 = width, height1 = height;
			// Each pass halves both sides by averaging 2x2 blocks in place; writes never pass the
			// block being read. A side already at 1 sets its inc flag false, so the same pixel is
			// reused in that direction; 9000x1 becomes 4500x1. An odd last column or row is
			// dropped.
			while (width1 > maxsz || height1 > maxsz) {
				//make a texture that is half his height, not simply (height1>>1) because this won't work with height1==1
				bool inc_w = true, inc_h = true;
				var width2 = width1 >> 1;
				if (width2 == 0) {
					width2 = 1;
					inc_w = false;
				}
				var height2 = height1 >> 1;
				if (height2 == 0) {
					height2 = 1;
					inc_h = false;
				}
				int pp_pixel_colors1 = 0;
				for (int v = 0; v < height2; v++) {
					for (int v0 = v * 2 * width1, scan_i = 0; scan_i < width2; scan_i++, v0 += 2 * (inc_w ? 1 : 0)) {
						var l = pixel_colors[v0];
						var l1 = pixel_colors[v0 + (inc_w ? 1 : 0)];
						var l2 = pixel_colors[v0 + (inc_h ? width1 : 0)];
						var l3 = pixel_colors[v0 + (inc_w ? 1 : 0) + (inc_h ? width1 : 0)];
						var c = new Color32(
							(byte)((l.r + l1.r + l2.r + l3.r + 1) / 4),
							(byte)((l.g + l1.g + l2.g + l3.g + 1) / 4),
							(byte)((l.b + l1.b + l2.b + l3.b + 1) / 4),
							(byte)((l.a + l1.a + l2.a + l3.a + 4 - 1) / 4));
						pixel_colors[pp_pixel_colors1++] = c;
					}
				}
				Debug.Assert(pp_pixel_colors1 == width2 * height2);

				width1 = width2;
				height1 = height2;
			}
			// Trims the array to the final reduced size before SetPixels32.
			if (width != width1 || height != height1)
				Array.Resize(ref pixel_colors, width1 * height1);

			// Only 4-byte data can be transparent; when checking, at least one alpha must be 252
			// or below.
			transparency = bytesperpixel == 4;
			if (check_transparency)
				transparency &= HasTransparency(pixel_colors);
			tex = new Texture2D(width1, height1);
			tex.SetPixels32(pixel_colors);
			tex.filterMode = FilterMode.Anisotropic;
			tex.Apply(true, true);
			return true;
		}

		/**
		 * Imports a new texture either from raw pixel data, or from JPG or PNG data.
		 */
		public void ImportTexture(QCommand command) {
			// The name must exist and ImportMaterial must already have filled the slot; otherwise
			// srcmat is null and the next line throws.
			var index = reverse_names[command.name];
			var srcmat = srcmaterials[index];
			// Texture data for a material defined without a texture is ignored.
			if (!srcmat.has_texture)
				return;
			bool ok;
			Texture2D tex;
			// An empty or missing id_list selects the JPG/PNG path.
			if (command.id_list == null || command.id_list.Length == 0) {
				//Image was compressed as JPG or PNG
				bool ok1 = TryLoadTextureFromJpgOrPng(command, out var tex1, out var transparency1, srcmat);

				tex = tex1;
				ok = ok1;
				srcmat.transparency_in_texture = transparency1;
			} else {
				//Image was raw pixel data
				bool ok1 = TryLoadTextureFromPlainData(command, out var tex1, out var transparency1, srcmat);
				tex = tex1;
				ok = ok1;
				srcmat.transparency_in_texture = transparency1;
			}
			if (!ok)
				return;
			// A positive v[0] marks a material used for images, which GetQuickAccessMaterials
			// never offers.
			srcmat.for_image = command.v != null && command.v.Length >= 1 && command.v[0] > 0;
			UpdateTexture(srcmat, tex);
		}

		public void AdjustShadersForQuality() {
			SceneLoader.Get<VSM_VRSketch>().RecomputeIncremental();
			AddAmplifyOcclusion.Setup();
			var mgr = SceneLoader.Get<Model>();
			mgr.geometry?.UpdateEdgeStyle();
			CustomWarehouse.ComputeVSMShadow();
		}

		public static void EnableVisibleEdgesInShader() {
			if (VRSketch4.Dialog.SettingsRendering.GetOptionShowEdges())
				Shader.EnableKeyword("VRSKETCH_STEM_ON_FACE");
			else
				Shader.DisableKeyword("VRSKETCH_STEM_ON_FACE");
		}
		/// <summary>
		/// A textured material with no HSMaterial yet gets a 1x1 opaque texture of its color until
		/// ImportTexture supplies the real one. An existing HSMaterial's texture is reused instead.
		/// quick_only suppresses the CreatedNewMaterial notification.
		/// </summary>
		public void UpdateSolidColor(SourceMaterial srcmat, bool quick_only=false) {
			if (srcmat.is_default_material) {
				//this must never happen, all places calling this methods must check
				Debug.LogError("UpdateSolidColor() called on default material");
				return;
			}
			HSTexture texture = null;
			if (srcmat.has_texture) {
				var hsmat0 = srcmat._hs_material;
				if (hsmat0 != null) {
					//reuse the old HSTexture; ApplyHSMaterial() will try to update it in place
					texture = hsmat0.texture;
				} else {
					var new_tex = new Texture2D(1, 1);
					new_tex.SetPixel(0, 0, srcmat.color.CustomizeAlpha(1));
					new_tex.Apply();
					srcmat.SetMustFreeTex(new_tex);
					texture = new HSTexture(new_tex, Vector2.one, false);
				}
			}
			ApplyHSMaterial(srcmat, texture, quick_only);
		}

		/// <summary>
		/// A new HSMaterial is always built. If the old HSTexture accepts the new one in place, the
		/// new material shares the old texture and sketches are told to refresh instead of being
		/// rewalked.
		/// </summary>
		private void ApplyHSMaterial(SourceMaterial srcmat, HSTexture texture, bool quick_only=false) {
			bool updated_in_place = false;
			HSMaterial hsmat0 = srcmat._hs_material;
			if (hsmat0 != null && hsmat0.texture != null && texture != null)
				if (hsmat0.texture.TryUpdateWith(texture)) {
					texture = hsmat0.texture;
					updated_in_place = true;
				}
			var hsmat = new HSMaterial(srcmat.color, HSMaterial.EFlags.None, texture);
			hsmat._forimage = srcmat.for_image;
			// The transparency recompute runs only outside model loading, and only when the old or
			// new material is transparent.
			if (hsmat0 != null && (hsmat0.IsTransparent || hsmat.IsTransparent) && !SceneLoader.Get<CreateBase>().IsLoadingModel()) {
				//this call makes the "transparency order" shader correct, it should main correct z-order for
				//transparency ("FakeTransparentShadow" stuff)
				SceneLoader.Get<VSM_VRSketch>().RecomputeIncremental();
			}
			this.ApplyMaterialReplacement(srcmat, hsmat, updated_textures_in_place: updated_in_place);
			if (!quick_only)
				CreatedNewMaterial(); //any situation where ApplyHSMaterial() is called, makes this
		}                                //logic to comb through all the sketches and repaint it adjusted

		/// <summary>
		/// The event captures the geometry at queue time, and everything it reads from matupdates
		/// is taken under the lock.
		/// </summary>
		private void ApplyMaterialReplacement(SourceMaterial srcmat, HSMaterial new_hsmat, bool updated_textures_in_place) {
			bool has_updates;
			lock (matupdates) {
				srcmat.SetHSMaterial(new_hsmat, null, matupdates);
				matupdates.updated_in_place |= updated_textures_in_place;
				has_updates = matupdates.updated_in_place || matupdates.old_materials.Count > 0;
			}
			if (has_updates && !matupdates_pending_event) {
				var geompx = SceneLoader.Get<Model>().geometry;
					SceneLoader.OneShotEvent(() => {
						matupdates_pending_event = false;
						if (geompx != null) {
							bool do_foreach_sketch;
							bool do_walk_tree;
							lock (matupdates) {
								do_walk_tree = matupdates.old_materials.Count > 0;
								// updated_in_place is consumed here; old_materials is handed to
								// the tree walk as is.
								do_foreach_sketch = matupdates.updated_in_place;
								matupdates.updated_in_place = false;
							}
							if (do_foreach_sketch) {
								foreach (var sketch in geompx.large_sketches) {
									sketch.MaterialsHaveBeenUpdated();
								}
							}
							if (do_walk_tree)
								geompx.bkgnd_thread.RApplyMaterialReplacements(matupdates);
						} else {
							// With no geometry there is nothing to repaint, so all collected
							// updates are discarded.
							lock (matupdates) {
								matupdates.ClearAll();
							}
						}
					});
					matupdates_pending_event = true;
			}
		}

		private void UpdateTexture(SourceMaterial srcmat, Texture2D tex) {
			srcmat.SetMustFreeTex(tex);
			// The UV scale is the reciprocal of the size in inches, so one repeat spans the
			// material width; 24 in gives 1/24.
			Vector2 sz = new Vector2(1f / srcmat.width_inches, 1f / srcmat.height_inches);
			ApplyHSMaterial(srcmat, new HSTexture(tex, sz, srcmat.transparency_in_texture));
		}

		/// <summary>
		/// Coalesces many calls into one refresh of the paint bucket and the materials dialog.
		/// </summary>
		private void CreatedNewMaterial() {
			if (!created_new_material) {
				SceneLoader.OneShotEvent(() => {
					created_new_material = false;
					T_Bucket.UpdateMaterialInPaintBucket();
					VRSketch4.Dialog.MaterialsDialog.UpdateAllMaterials();
				});
				created_new_material = true;
			}
		}

		/// <summary>
		/// The default material sits at index 0, shifting model materials up by one; slots may be
		/// null.
		/// </summary>
		public SourceMaterial[] GetAllModelMaterials() {
			var passive = srcmaterials ?? Array.Empty<SourceMaterial>();
			var all = new SourceMaterial[1 + passive.Length];
			Array.Copy(passive, 0, all, 1, passive.Length);
			all[0] = GetDefaultMaterial();
			return all;
		}

		/// <summary>
		/// Returns the live array, which is null after ClearMaterials.
		/// </summary>
		public SourceMaterial[] GetNonDefaultModelMaterials() => srcmaterials;

		public SourceMaterial GetSelectedMaterial() {
			if (selected_extra_srcmat != null) return selected_extra_srcmat;

			return GetMaterialFromIndex(GetSelectedMaterialIndex());
		}

		public SourceUV GetSelectedMaterialSourceUV() => selected_source_uv;

		private void ClearWidthHeight(SourceMaterial srcmat) {
			srcmat.width_inches = 1f;
			srcmat.height_inches = 1f;
			srcmat.width_meters = 0.0254;
			srcmat.height_meters = 0.0254;
		}
		public SourceMaterial BuildTemporaryMaterialFromTexture(string name, string external_file_name) {
			var result = new SourceMaterial();
			result.name = name;
			result.display_name = name;
			result.color = Color.white;
			ClearWidthHeight(result);
			result.has_texture = true;
			result.external_file_name = external_file_name;
			return result;
		}

		/// <summary>
		/// Returns -1 for an external selection or an unknown name; GetMaterialFromIndex maps -1 to
		/// the default.
		/// </summary>
		public int GetSelectedMaterialIndex() {
			if (selected_extra_srcmat != null)
				return -1;
			return reverse_names != null && reverse_names.TryGetValue(selected_name, out var i) ? i : -1;
		}

		/**
		 * Note: returns null if not found
		 */
		public SourceMaterial GetSourceMaterialByName(string name) {
			if (reverse_names.TryGetValue(name, out int idx))
				return srcmaterials[idx];
			return null;
		}


		public void SetSelectedMaterial(SourceMaterial source_material, SourceUV source_uv=null) {
            
		    // Materials with an external file are not in the model list, so they are held
		    // directly.
		    if (source_material.external_file_name == null) {
		        selected_name = source_material.name;
		        selected_extra_srcmat = null;
		    } else {
		        selected_name = "";
		        selected_extra_srcmat = source_material;
		    }
		    selected_source_uv = source_uv;

            SceneLoader.OneShotEvent(VRSketch4.Dialog.MaterialsDialog.UpdateCurrentMaterial);
		}

		/// <summary>
		/// Acts only when an external material is selected and the name now exists among model
		/// materials. It switches the selection to that material and puts it in the external one's
		/// quick-access slot, or at the front. It also passes the material and saved UV source to
		/// the paint bucket.
		/// </summary>
		public void TryReplaceMaterialByName(string name) {
			if (reverse_names.ContainsKey(name) && selected_extra_srcmat != null) {
				var extra_srcmat = selected_extra_srcmat;
				selected_name = name;
				selected_extra_srcmat = null;
				var source_uv = selected_source_uv;
				selected_source_uv = null;

				SourceMaterial srcmat = GetSelectedMaterial();
				var quicks = GetQuickAccessMaterials();
				quicks.Remove(srcmat);
				int j = quicks.IndexOf(extra_srcmat);
				if (j < 0)
					quicks.Insert(0, srcmat);
				else
					quicks[j] = srcmat;
				if (quicks.Count > N_QUICK_ACCESS)
					quicks.Pop();
				var bucket = ToolBase.FindTool<T_Bucket>();
				if (bucket != null)
					bucket.ActionTakeMaterial(srcmat, source_uv);
				VRSketch4.Dialog.MaterialSkmContent.SkmMaterialStillSelected(srcmat, extra_srcmat);
			}
		}

		/// <summary>
		/// Color.clear signals that there is no plain solid color: the material is default,
		/// textured, or has alpha below 0.99.
		/// </summary>
		public Color GetSelectedMaterialOpaqueColor() {
			var srcmat = GetSelectedMaterial();
			if (!srcmat.is_default_material && !srcmat.has_texture && srcmat.color.a >= 0.99f) {
				var v = srcmat.color;
				v.a = 1;
				return v;
			}
			return Color.clear;
		}

		/// <summary>
		/// Returns the live list, which callers reorder. An empty list is rebuilt from non-null
		/// model materials by usage_count, highest first, and cut to 11.
		/// </summary>
		public List<SourceMaterial> GetQuickAccessMaterials() {
			if (quick_access_mats == null || quick_access_mats.Count == 0) {
				quick_access_mats = new List<SourceMaterial>(
                    srcmaterials.Where(mat => mat != null));
				
				//sort from most used to least used
				quick_access_mats.Sort(
				    (SourceMaterial mat1, SourceMaterial mat2) => mat2.usage_count.CompareTo(mat1.usage_count));
				
				if (quick_access_mats.Count > N_QUICK_ACCESS)
					quick_access_mats.RemoveRange(N_QUICK_ACCESS, quick_access_mats.Count - N_QUICK_ACCESS);
			}
		    //materials used for images are never offered for quick access
		    for (int i = quick_access_mats.Count - 1; i >= 0; i--)
		        if (quick_access_mats[i].for_image)
		            quick_access_mats.RemoveAt(i);
		    return quick_access_mats;
		}

		public void AddQuickAccessMaterial(SourceMaterial srcmat) {
			if (srcmat.external_file_name != null)
				//this "shouldn't" happen, because external textures are never allowed in the palette
				//and thus can't be chosen to paint the bucket from the materials texture
                return;
			// Moves srcmat to the front, removing any earlier copy so it appears only once.
			var q = GetQuickAccessMaterials();
			q.Remove(srcmat);
			q.Insert(0, srcmat);
			if (q.Count > N_QUICK_ACCESS)
				q.Pop();
		}

		/// <summary>
		/// Builds a material flagged as default, with separate front and back HSMaterials and a
		/// 1-inch square size.
		/// </summary>
		private SourceMaterial NewMaterial(string name) {
			var srcmat = new SourceMaterial();
			srcmat.display_name = name;
			srcmat.is_default_material = true;
			srcmat.SetHSMaterial(new HSMaterial(DEFAULT_FRONT_COLOR), new HSMaterial(DEFAULT_BACK_COLOR));
			ClearWidthHeight(srcmat);
			return srcmat;
		}

		/// <summary>
		/// Remembers one face side and lazily computes its UV matrix and material on the first call
		/// to Active. GetUV reads tex_uv.Value, so it needs a prior Active call that returned true.
		/// </summary>
		public class SourceUV {
			public readonly FaceDefinition fdef;
			public readonly bool on_front;
			
			public readonly GroupGeometry ggeom;

			private Matrix4x4? tex_uv;
			private SourceMaterial srcmat;

			public SourceUV(FaceDefinition fdef, bool on_front, GroupGeometry ggeom) {
				this.fdef = fdef;
				this.on_front = on_front;
				this.ggeom = ggeom;
			}

			public bool Active() {
				if (srcmat == null) {
					var uv = on_front ? fdef.uv1 : fdef.uv2;
					tex_uv = GeomGroup.MakeUVQMatrixTex(fdef, uv, ggeom);
					srcmat = fdef.GetSourceMaterial(on_front);
				}

				// Near-zero sizes are rejected because GetUV divides by them.
				return tex_uv != null && srcmat.width_inches > 0.00001 && srcmat.height_inches > 0.00001;
			}

			public Vector2 GetUV(Vector3 p) {
				var uv = (Vector2)(tex_uv.Value.MultiplyPoint3x4(p));
				uv.x /= srcmat.width_inches;
				uv.y /= srcmat.height_inches;
				return uv;
			}
		}
	}
}

using UnityEngine;
using System;
using System.Collections.Generic;
using BaroqueUI;

namespace VRSketch4 {
	/// <summary>
	/// A button in a tool-selection menu; submenuFrom can make it a child of another GrayTool.
	/// Selecting a root tool schedules its descendants to appear level by level, with
	/// time_full_extension holding the moment each one is fully shown. Each PotentiallyShow call
	/// grows a connecting cylinder during the last EXTENSION seconds and then activates the tool.
	/// SetExtension creates, reshapes or destroys that cylinder depending on whether the fraction
	/// is above EXTENSION_MIN. Tools with no toolPrefab mark selection with grayed materials or the
	/// onSelectMat callback. Tools with a toolPrefab hand out a copy that is instantiated once and
	/// kept under an inactive container.
	/// </summary>
	public class GrayTool : Overlay {

		/// <summary>
		/// For example, a tool two levels down is fully shown 0.2 + 2 × 0.1 = 0.4 s after
		/// selection, and its line grows during the last 0.1 s.
		/// </summary>
		const float INITIAL_DELAY = 0.2f, EXTENSION = 0.1f;

		static GameObject _prefabinstance_container;

		public O_Pointer toolPrefab;
		public string toolName;
		public Color textHintColor;
		public GrayTool submenuFrom;
		public float tweakVerticalPosition;
		public bool noExtension;
		public bool toolNameAlternatePosition = false;
        const float EXTENSION_MIN = 0.3f;
        const float EXTENSION_MAX = 0.7f;

		public Vector3 tool_xyz { get; set; }
		public Vector3 original_xyz { get; set; }
		public float original_size { get; set; }
		Timed.Time time_full_extension;
		bool has_prev_extension;

		float current_extension = 0;
		Transform extension_tr;

		bool toolPrefabInstantiated = false;

		internal bool dont_readd_to_menu_options;
        internal bool fully_hidden;
        internal bool marked_inaccessible;

        private static bool ShowAllTools {
            get => VRSketch4.Dialog.SettingsOptions.GetShowAllToolsOption();
        }

        string extension_tool_name = null;

		// -------- internal --------
		public delegate void ExecuteCmdDelegate(Controller ctrl);
		public delegate void ActivateDelegate();
		public delegate void SelectMatDelegate(bool selected);

		public ExecuteCmdDelegate executeCmd;
		public ActivateDelegate onActivate;
		public SelectMatDelegate onSelectMat;
		// --------------------------


		public void ToolBoxActivate() {
			// Records whether the tool was fully extended; EnsureSelected reads this when 'again'
			// is set, to skip replaying the animation.
			has_prev_extension = current_extension == 1;
			time_full_extension = Timed.Time.Zero;

            // Submenu tools stay hidden unless ShowAllTools is on, and fully_hidden hides any
            // tool.
            bool display = (submenuFrom == null || ShowAllTools) && !fully_hidden;
            this.gameObject.SetActive(display);

			if (toolPrefab == null)
				UpdateMaterialColor(false);
			SetExtension(0);
		}

		public void ToolBoxDeactivate() {
			time_full_extension = Timed.Time.Zero;
			this.gameObject.SetActive(false);
			SetExtension(0);
		}

		public GrayTool SubMenuBase(out int distance) {
			GrayTool result = this;
			distance = 0;
			// Counts levels up to the root; a child of a child of the root gives distance 2. The
			// submenuFrom chain must end in null, or this loop never stops.
			while (result.submenuFrom != null) {
				result = result.submenuFrom;
				distance++;
			}
			return result;
		}

		public GrayTool SubMenuBase() {
			int distance;
			return SubMenuBase(out distance);
		}

		public void EnsureSelected(List<GrayTool> all_tools, bool again) {
			int distance;
			GrayTool main = SubMenuBase(out distance);
			if (distance > 0) {
				/* We are a non-root element: activating it. */
				foreach (var tt in all_tools) {
					if (tt.submenuFrom != null && tt.SubMenuBase() == main) {
						if (tt.toolPrefab != null) {
							// Among the submenu tools, a prefab tool is hidden while it is the
							// chosen one unless marked_inaccessible; tools without a prefab stay
							// visible and show selection through their colour.
							tt.gameObject.SetActive(tt != this || tt.marked_inaccessible);
						} else {
							tt.UpdateMaterialColor(tt == this);
							tt.gameObject.SetActive(true);
						}
						tt.SetExtension(1);
					}
				}
			}
			else {
				if (toolPrefab != null)
					this.gameObject.SetActive(marked_inaccessible);

				foreach (var tt in all_tools) {
					if (tt.submenuFrom != null && tt.SubMenuBase(out distance) == main) {

						if ((again && tt.has_prev_extension) || ShowAllTools) {
							/* it seems that we select the same tool class as before?  In this case
							 * we don't replay the extension; less annoying */
							tt.time_full_extension = Timed.time;
							tt.PotentiallyShow();
						}
						else
							tt.time_full_extension = Timed.time + INITIAL_DELAY + distance * EXTENSION;
					}
				}
			}
		}

		static public void UpdateMaterialColorOnTopLevelTools(List<GrayTool> all_tools, GrayTool selected) {
			foreach (var tool in all_tools) {
				if (tool.submenuFrom == null && tool.toolPrefab == null)
					tool.UpdateMaterialColor(tool == selected);
			}
		}

		void UpdateMaterialColor(bool selected) {
			if (onSelectMat != null) {
				onSelectMat(selected);
			}
			else
				ColorizePointer.SetGrayedOutMaterials(this.gameObject, !selected);
		}

		public void PotentiallyShow() {
			// A zero time means no appearance is pending.
			if (time_full_extension.seconds > 0) {
				float t = time_full_extension - Timed.time;
				if (t <= 0) {
					SetExtension(1);
					UpdateMaterialColor(false);
					this.gameObject.SetActive(true);
					time_full_extension = Timed.Time.Zero;
				}
				else if (t < EXTENSION)
					SetExtension(1 - t / EXTENSION);
			}
		}

		void SetExtension(float fraction) {
			if (fraction == current_extension || noExtension)
				return;

			// The line is drawn from the 30% point to at most the 70% point, so it never touches
			// either button; this branch reads submenuFrom, so it needs a parent tool.
			if (fraction > EXTENSION_MIN) {
				if (extension_tr == null) {
					var toolselection_ui = GetComponentInParent<ToolSelectionUI>();
					GameObject extension_go = UnityEngine.Object.Instantiate(
						toolselection_ui.grayToolConnectingLine, toolselection_ui.transform);
					extension_tr = extension_go.transform;
					Debug.Assert(extension_tr != null);
				}
				Vector3 start = submenuFrom.transform.localPosition;
				Vector3 end = this.transform.localPosition;
				Vector3 mid_start = start + (end - start) * EXTENSION_MIN;
				Vector3 mid_end = start + (end - start) * Mathf.Min(fraction, EXTENSION_MAX);
				O_Cylinder.AdjustCylinderTransform(extension_tr, mid_start, mid_end, 0.005f);
			}
			else {
				if (extension_tr != null) {
					extension_tr.gameObject.DestroyGameObjectImmediate();
					extension_tr = null;
				}
			}
			// The fraction is stored even when it is 0, so a repeated call with the same value
			// returns early.
			current_extension = fraction;
		}

		public void DestroyGrayTool() {
			SetExtension(0);
			this.gameObject.DestroyGameObject();
		}

		void OnDestroy() {
			SetExtension(0);
		}

		void OnEnable() {
			if (onActivate != null)  onActivate();
		}

		public static void Prefabify(GameObject go) {
			if (!_prefabinstance_container) {
				_prefabinstance_container = new GameObject("Prefabify");
				_prefabinstance_container.SetActive(false);
			}
			go.transform.parent = _prefabinstance_container.transform;
		}

		public O_Pointer GetToolPrefabInstance() {
            if (!toolPrefabInstantiated) {
                // The first call replaces the toolPrefab field with a new instance and parents it
                // under the inactive container; later calls return that same instance.
                toolPrefab = Instantiate(toolPrefab);
				Prefabify(toolPrefab.gameObject);
				toolPrefabInstantiated = true;
			}
			return toolPrefab;
		}

		internal override void SerializeOverlay(ISerialization ser) {
			SerializeOverlayAt(this.transform, ser);
		}

		internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale) {
			this.transform.localPosition = deser.NextVector3();
			this.transform.localRotation = deser.NextQuaternion();
			this.transform.localScale = scale;
		}

		public void SetExtensionToolName(string ext) {
			if (toolName == null)   return;

			// Removes the previous suffix before adding the new one; for example "Move" with " X"
			// becomes "Move X", and a later " Y" turns it into "Move Y".
			if (!string.IsNullOrEmpty(extension_tool_name) && 
				toolName.EndsWith(extension_tool_name)) {
				toolName = toolName.Substring(0, toolName.Length - extension_tool_name.Length);
			}
			toolName += ext;
			extension_tool_name = ext;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using BaroqueUI;
using VRSketch4.DynComp;
using Selection = VRSketch4.Selection;
using StringIntDict = System.Collections.Generic.Dictionary<string, int>;

namespace VRSketch4.Dialog
{
	public class EntityInfoDlg : PopulationDlg
	{
		public RectTransform contentTransform;
		public Scrollbar contentScrollbar;
		public Text entityInfoText, titleText;
		public GameObject infoPanelGameObject;

		// The height of margins added inside the Scroll area, in Unity units.
		public float fullScrollAreaMarginsY;

		// The size to use for dynamic components text.  (Unfortunately, this changes
		// the look by using a scaled font.)
		public float dynCompFontSize;

		public RectTransform entityIfcBoxPrefab;
		public float firstGapBeforeIfcBox, gapBetweenIfcBoxes;

		private object displayed_selection_version;
		private int prev_group_id;

		public static void UpdateIfSelectionChanged() {
			EntityInfoDlg dlg = PopupDialogsContainer.GetDialog<EntityInfoDlg>();
			if (dlg != null) {
				VersionedList<Selection.Select> currently_selected = SceneLoader.Get<Selection>().currently_selected;
				if (currently_selected.Version != dlg.displayed_selection_version)
					dlg.DoScheduleUpdate();
			}
		}

		public static void ScheduleUpdate() {
			EntityInfoDlg dlg = PopupDialogsContainer.GetDialog<EntityInfoDlg>();
			if (dlg != null)
				dlg.DoScheduleUpdate();
		}

		void DoScheduleUpdate() {
			var currently_selected = SceneLoader.Get<Selection>().currently_selected;
			// Recording the version now means UpdateIfSelectionChanged will not schedule again for
			// the same selection before the one-shot runs.
			this.displayed_selection_version = currently_selected.Version;

			SceneLoader.OneShotEvent(DoUpdate);
		}

		void Start() {
			DoUpdate();

			/* information panel's resizing is not immediate as calling AdjustScrollbarRange()
             * performs with a frame delay. This causes incorrect size calculations in a few
             * operations.  That's why the refresh is triggered also when the panel changes
             * via a change in the panel's underlying Rectangle Transform. */
			infoPanelGameObject.AddComponent<ScrollbarRangeAdjuster>().parent_dlg = this;
		}

		private void DoUpdate() {
			// The one-shot may fire after the dialog was destroyed; Unity's overloaded bool test
			// catches that.
			if (!this || !this.gameObject)
				return;

			var currently_selected = SceneLoader.Get<Selection>().currently_selected;
			displayed_selection_version = currently_selected.Version;

			// Scroll position is kept when the new selection is another part of the same group
			// definition. A group_id of 0 means "no single group" and never counts as the same.
			bool same_groupdef = false;    // True if the newly selected thing is just a part from the same group as before
			int group_id = 0;
			if (currently_selected.Count == 1 && currently_selected[0] is Selection.SelectGroup sggroup && sggroup.topggeom != null)
				group_id = sggroup.topggeom.gdef.group_id;
			if (group_id != 0 && group_id == prev_group_id)
				same_groupdef = true;
			prev_group_id = group_id;

			/* Destroy the if_box children, if they exist */
			for (int i = contentTransform.childCount - 1; i >= 1; i--) {
				GameObject go = contentTransform.GetChild(i).gameObject;
				if (go) {
					// Deactivate first so AdjustScrollbarRange, which checks activeSelf, skips
					// this box at once even though the destroy is not immediate. Child 0 is never
					// removed; the loop stops at index 1.
					go.SetActive(false);    /* fire DisableEvents() now */
					go.DestroyGameObject();
				}
			}

			string info, more_info = "";
			if (currently_selected.Count == 0) {
				/* nothing selected */
				info = "no selection";
			}
			else if (currently_selected.Count == 1) {
				/* one element selected */
				Selection.Select sel = currently_selected[0];
				info = Describe(sel);
				more_info = "<color=#555>(not implemented yet)</color>";

				if (sel is Selection.SelectAlongEdge selectlin) {
					more_info = string.Format("length: {0}", ToolBase.Distance2Text(Vector3d.Distance(selectlin.p1, selectlin.p2), true));
				}
				else if (sel is Selection.SelectOnFace selectfac) {
					more_info = string.Format("area: {0}", ToolBase.Area2Text(selectfac.face.FaceArea()));
				}
				else if (sel is Selection.SelectGroup selectggr && selectggr.topggeom != null) {
					GroupDefinition gdef = selectggr.topggeom.gdef;
					if (!gdef.cdef.is_image)
						more_info = GetDynamicComponentOptions(gdef);
				}
			}
			else {
				/* multiple things selected */
				info = string.Format("{0} selected", currently_selected.Count);
				var counters = new StringIntDict();
				foreach (var sel in currently_selected) {
					string name = Describe(sel);
					int k;
					if (!counters.TryGetValue(name, out k))
						k = 0;
					counters[name] = k + 1;
				}
				var keys = new List<string>(counters.Keys);
				// Sorted for a stable order; two faces and one edge give "1 edge\n2 faces".
				keys.Sort();
				more_info = string.Join("\n", keys.Select(key => string.Format("{0} {1}", counters[key],
					counters[key] == 1 ? key : Pluralize(key))));
			}
			titleText.text = info;
			entityInfoText.text = more_info;
			AdjustScrollbarRange();

			// A scrollbar value of 1 is the top.
			if (!same_groupdef)
				contentScrollbar.value = 1;  // Start at the top -- assume that the user wants to see the full name/description
		}

		private void AdjustScrollbarRange() {
			/* The Scroll area needs to be roughly its correct length, plus extra
             * margins.  This function measures it exactly by forcing Unity to
             * generate the Text object, and then actually adjusts the lengths,
             * based on what the user can see. */
			RectTransform textrect = entityInfoText.rectTransform;
			// Only the width matters here; the height just has to be a valid bound for generation.
			TextGenerationSettings settings = entityInfoText.GetGenerationSettings(new Vector2(textrect.rect.width, 1000/*bogus, or maybe the max we want to display, in Unity units -- anything else asserts*/));
			TextGenerator textgen = new TextGenerator();
			float totalheight = textgen.GetPreferredHeight(entityInfoText.text, settings);

			float gap = firstGapBeforeIfcBox;
			// Index 0 is skipped, matching the removal loop in DoUpdate. The first visible box
			// gets firstGapBeforeIfcBox and every later one gets gapBetweenIfcBoxes.
			for (int i = 1; i < contentTransform.childCount; i++) {
				Transform child = contentTransform.GetChild(i);
				if (!child || !child.gameObject || !child.gameObject.activeSelf)  // "activeSelf", not "activeInHierarchy", because the latter already becomes false in OnDestroy()
					continue;
				totalheight += gap;
				gap = gapBetweenIfcBoxes;
				// Position the child -- assume anchor is "top stretch", so the offsets are less intuitive
				Vector3 np = child.localPosition;
				// Offsets grow downward from the top anchor, so the position is negative.
				np.y = -totalheight;
				child.localPosition = np;
				// Increase total height
				totalheight += ((RectTransform)child).rect.height;
			}

			totalheight += fullScrollAreaMarginsY;
			contentTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, totalheight);
		}

		class ScrollbarRangeAdjuster : MonoBehaviour
		{
			internal EntityInfoDlg parent_dlg;

			private void OnRectTransformDimensionsChange() {
				// Deferred because dimension changes arrive during layout, before sizes are final.
				SceneLoader.OneShotEvent(parent_dlg.AdjustScrollbarRange);
			}
		}
		
		struct DynCompAttributes
		{
			public Dictionary<string, string> dcattrs;
		}

		// Returns "" if the key is not present in a.dcattrs
		static string Attr(string key, ref DynCompAttributes a) {
			string val;
			if (a.dcattrs == null || !a.dcattrs.TryGetValue(key, out val))
				return "";
			return val;
		}

		string GetDynamicComponentOptions(GroupDefinition gdef) {
			DynCompAttributes a;

			// If no attributes are found, dcattrs may be null; Attr returns "" in that case.
			gdef.TryGetDynCompAttributes(out a.dcattrs);
			var size = dynCompFontSize;

			// "name" is displayed as the title of the object, even if it is not shown
			// in the normal panel
			string name_parsed = Attr("name", ref a);
			if (name_parsed != "")
				name_parsed = HtmlToRichText.HtmlWithForcedDefaults("□ " + name_parsed, 4, true, false, size);
			else
				name_parsed = HtmlToRichText.AddForcedDefaults("□ " + HtmlToRichText.Escape(gdef.cdef.cdef_name), 4, true, false, size);

			string itemcode_parsed = Attr("itemcode", ref a);
			if (itemcode_parsed != "")
				itemcode_parsed = "\n" + HtmlToRichText.HtmlWithForcedDefaults("□ " + itemcode_parsed, 3, true, false, size);

			string summary_parsed = Attr("summary", ref a);
			if (summary_parsed != "")
				summary_parsed = HtmlToRichText.HtmlWithForcedDefaults(summary_parsed, 3, true, false, size) + "\n<size=20>\n</size>";

			string description_parsed = Attr("description", ref a);
			if (description_parsed != "")
				description_parsed = HtmlToRichText.HtmlWithForcedDefaults(description_parsed, 2, /*replace_bullets*/false, false, size);

			string volume_parsed = Attr("volume", ref a);
			double volume;
			if (volume_parsed != "" && double.TryParse(volume_parsed, out volume)) {
				// 1 in³ = 1.6387064e-05 m³, so 1000 in³ becomes about 0.0164 m³.
				volume *= 1.6387064e-05;    // convert from usual cubic inches to m^3
				volume_parsed = "\n" + string.Format("volume: {0}", ToolBase.Volume2Text(volume));
			}

			string separator_parsed = "\n<color=#888>▬▬▬▬▬▬▬▬▬▬▬▬</color>\n<size=20>\n</size>";
			// The separator only divides the header from a summary or description, so drop it when
			// both are empty.
			if (summary_parsed == "" && description_parsed == "")
				separator_parsed = "";
			string more_info = string.Format("{0}{1}{2}{3}{4}{5}", name_parsed, itemcode_parsed, volume_parsed, separator_parsed, summary_parsed, description_parsed);

			foreach (var label_values in gdef.EnumStarredDynComp()) {
				RectTransform if_box = Instantiate(entityIfcBoxPrefab, contentTransform, /*world_pos_stays*/false);
				Text if_box_label = if_box.GetComponentInChildren<Text>();
				if_box_label.text = label_values.Key;

				// Layout inside one box: items sit at y = -100, -194, -288, and so on. The box
				// height is 100 + 94 per item + 15, so three items give 397.
				float y = 100;   // the 1st IfcItem box is at a fixed place below the Label Text box
				int box_num = 0;
				RectTransform ifcbox_prefab = if_box.Find("IfcItem") as RectTransform;
				foreach (var lvbox in label_values.Value) {
					RectTransform ifc_item;
					// The first item reuses the IfcItem child already in the box; later items are
					// clones of it. With no values, that child keeps the prefab's text and the box
					// is 115 high.
					if (box_num == 0)
						ifc_item = ifcbox_prefab;
					else
						ifc_item = Instantiate(ifcbox_prefab, if_box);
					var item_pos = ifc_item.localPosition;
					item_pos.y = -y;
					ifc_item.localPosition = item_pos;

					var ifc_texts = ifc_item.GetComponentsInChildren<Text>();
					Debug.Assert(ifc_texts.Length == 2);
					if (lvbox.extra_ident > 0) {
						// indent the label
						RectTransform label_rect = ifc_texts[0].rectTransform;
						Vector2 offset_min = label_rect.offsetMin;
						// 37 units per indent level, so level 2 shifts the label by 74.
						offset_min.x += 37f * lvbox.extra_ident;
						label_rect.offsetMin = offset_min;
					}
					ifc_texts[0].text = lvbox.key;
					ifc_texts[1].text = lvbox.value ?? "";
					// A null value hides the value field's background, leaving a label-only row.
					ifc_texts[1].GetComponentInParent<Image>().enabled = lvbox.value != null;

					++box_num;
					y += 94;    // increase spacing between internal IfcItem boxes
				}

				y += 15;    // extra spacing within IfcBox after the last divider
				if_box.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, y);
			}

			return more_info;
		}
		
		internal static string Describe(Selection.Select sel) {
			/* A simple string describing the type */
			if (sel is Selection.SelectOnFace)
				return "face";
			if (sel is Selection.SelectAlongEdge)
				return "edge";
			// Anything other than face or edge uses its own text; Pluralize returns unknown names
			// unchanged.
			return sel.GetText();
		}

		internal static string Pluralize(string s) {
			/* Plural of the type names returned by Describe() */
			switch (s) {
			case "face":
				return "faces";
			case "edge":
				return "edges";
			case "image":
				return "images";
			case "component":
				return "components";
			case "group":
				return "groups";
			default:
				return s;
			}
		}
	}
}

/*
 * Shows a grid of material spheres inside a lazily realized vertical scroll list, and lets the
 * user highlight, pick and edit materials from it. Subclasses supply the material array, each
 * thumbnail and the current index. UpdateMatList rebuilds the lookup table and registers one
 * builder per material with the lazy list, which calls BuildSphere only when a row comes into
 * view. Hover, press and click states flow through SetState and DoHighlight into
 * UpdateSphereBorders, which adds or removes the "current" and highlight borders on realized
 * spheres. Popup-menu edits go to the network connection as command objects paired with a
 * bucket-tool apply callback, and the static entry points find the open panel through
 * MaterialsDialog and return early when none is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


namespace VRSketch4.Dialog
{
    public abstract class MaterialBaseContent : MonoBehaviour
    {
        /// <summary>
        /// Maps each material to its position in srcmats so PageUpdateMat can find the list item to
        /// rebuild; if the same material appears twice, the later index wins.
        /// </summary>
        protected readonly Dictionary<SourceMaterial, int> srcmats_dict = new Dictionary<SourceMaterial, int>();

        #region Fields & init

        public MaterialSphere spherePrefab;
        public Transform sphereCurrentPrefab;
        public Transform sphereHighlightPrefab;

        /// <summary>
        /// x is the minimum column width used to derive the column count, y is the height of one
        /// row.
        /// </summary>
        public Vector2 gridMin;
        /// <summary>
        /// Vertical offset added above the first row, both in sphere placement and in the lazy-list
        /// item spans.
        /// </summary>
        public float extraY;


        public Material sphereHighlightMat;
        public Material sphereHighlightPressedMat;
        public Material sphereHighlightCurMat;
        public Material defaultBackMat;

        /// <summary>
        /// Set by DoHighlight and read by UpdateSphereBorders to pick the pressed highlight
        /// material.
        /// </summary>
        bool controller_pressed;
        /// <summary>
        /// Also set by DoHighlight; when true, the highlight's knob is hidden.
        /// </summary>
        bool from_far_away;
        MaskVerticalLazyList ll;
        protected SourceMaterial[] srcmats;
        /// <summary>
        /// Index of the highlighted sphere, -1 when none is highlighted.
        /// </summary>
        int selected_index = -1;

        /// <summary>
        /// Page's current material index from PageCurrentIndex; that sphere gets the "current"
        /// border.
        /// </summary>
        int index_in_array = -1;

        LayoutInfo layout;

        /// <summary>
        /// Static so the picture folder context is shared by every instance and kept between
        /// texture dialogs; created on first use in EditTexture.
        /// </summary>
        static FileOpenDialog.FolderContext texture_ctx;

        /// <summary>
        /// Subclass contract: the materials to show, the thumbnail color/texture for one of them,
        /// and which index is current.
        /// </summary>
        protected abstract SourceMaterial[] PageFetchMats();
        protected abstract void GetMaterialThumbnail(SourceMaterial srcmat, out Color color, out Texture texture);
        protected abstract int PageCurrentIndex();

        /// <summary>
        /// Looked up through SceneLoader on every access rather than cached.
        /// </summary>
        protected static Materials materials { get { return SceneLoader.Get<Materials>(); } }

        #endregion

        #region Lazy list stuff

        /// <summary>
        /// The lazy list must be found before UpdateMatList runs, because UpdateMatList returns
        /// early while ll is null.
        /// </summary>
        void Start()
        {
            ll = GetComponentInParent<MaskVerticalLazyList>();
            UpdateMatList();
        }

        /// <summary>
        /// On the first enable this runs before Start and returns early because ll is not yet set;
        /// later re-enables refresh the list.
        /// </summary>
        void OnEnable()
        {
            UpdateMatList();
        }

        protected void PageUpdateMat(SourceMaterial srcmat)
        {
            // Materials not in the current page are ignored.
            if (srcmats_dict.TryGetValue(srcmat, out int index))
                PageUpdateMat(index);
        }

        void PageUpdateMat(int index)
        {
            // Asks the lazy list to rebuild the item, which calls BuildSphere again if that item
            // is realized.
            if (ll)
                ll.RebuildItem(index);
        }

        /// <summary>
        /// Center of a column, e.g. colwidth 100 and column 2 give x = 250.
        /// </summary>
        float XPositionForItemInColumn(int ix)
        {
            return layout.colwidth * (ix + 0.5f);
        }

        /// <summary>
        /// Builder callback run by the lazy list when an item is realized; it creates the sphere,
        /// sets its look and grid position, and applies borders.
        /// </summary>
        GameObject BuildSphere(RectTransform parent, int material_index,SourceMaterial srcmat)
        {
            var tile = Instantiate(spherePrefab, parent);
            tile.materialIndex = material_index;
            tile._srcmat = srcmat;

            // The default material in slot 0 shows defaultBackMat instead of its own thumbnail,
            // when one is assigned.
            if (srcmat.is_default_material && material_index == 0 && defaultBackMat != null)
            { tile.material = defaultBackMat; }
            else
            {
                GetMaterialThumbnail(srcmat, out var color, out var texture);
                // Almost fully transparent colors are replaced by a mid gray that keeps the low
                // alpha, and the texture is dropped.
                if (color.a < 0.005f)
                {
                    color = new Color(0.5f, 0.5f, 0.5f, 0.005f);
                    texture = null;
                }
                tile.color = color;
                tile.materialTexture = texture;
            }

            // Example: index 7 with 3 columns gives row 2, column 1, so y = -gridMin.y * 2.5 -
            // extraY.
            int row = Math.DivRem(material_index, layout.columns, out int col);
            float h = gridMin.y;
            tile.transform.localPosition = new Vector3(XPositionForItemInColumn(col), -h * (row + 0.5f) - extraY, tile.transform.localPosition.z);

            // Spheres realized later would otherwise lack their current or highlight border.
            UpdateSphereBorders(tile);

            return tile.gameObject;
        }


        /// <summary>
        /// Only realized spheres can be updated; the rest get their borders from BuildSphere when
        /// they are built.
        /// </summary>
        void UpdateSphereBorders(int index)
        {
            if (ll && ll.TryGetGameObject(index, out var go))
                UpdateSphereBorders(go.GetComponent<MaterialSphere>());
        }

        /// <summary>
        /// Keeps the "current" border in step with index_in_array, and always destroys and rebuilds
        /// the highlight border so its material, knob and label reflect the latest state; the label
        /// is then moved to stay inside the panel.
        /// </summary>
        void UpdateSphereBorders(MaterialSphere sphere)
        {
            Transform InstantiateBorder(Transform prefab)
            {
                var border = Instantiate(prefab, sphere.rectTransform);
                border.localPosition = Vector3.zero;
                return border;
            }

            int index = sphere.materialIndex;

            // The current border is created once and kept while the sphere stays current.
            if (index == index_in_array)
            {
                if (sphere._border_current == null)
                    sphere._border_current = InstantiateBorder(sphereCurrentPrefab);
            }
            else
            {
                if (sphere._border_current != null)
                {
                    sphere._border_current.gameObject.DestroyGameObject();
                    sphere._border_current = null;
                }
            }

            // Removed unconditionally so a sphere that lost the highlight has none, and the
            // selected one gets a fresh copy.
            if (sphere._border_highlight != null)
            {
                sphere._border_highlight.gameObject.DestroyGameObject();
                sphere._border_highlight = null;
            }

            if (index == selected_index)
            {
                var highlight = InstantiateBorder(sphereHighlightPrefab);
                sphere._border_highlight = highlight;
                var mathigh = highlight.GetComponent<MaterialSphere>();

                if (selected_index == index_in_array)
                    mathigh.enabled = false;       // avoid 3 overlapping borders on the current mat (we still see the "current" border)

                // Deferred so the highlighted sphere draws above its neighbours; the check covers
                // a sphere destroyed before the event runs.
                SceneLoader.OneShotEvent(() => {
                    if (sphere) { sphere.transform.SetAsLastSibling(); }
                });
               

                // darker highlight if clicking
                if (controller_pressed)
                    mathigh.material = sphereHighlightPressedMat;
                else if (IsCurrent(selected_index))
                    mathigh.material = sphereHighlightCurMat;
                else
                    mathigh.material = sphereHighlightMat;

              
                // Captured by the knob callbacks below, so they act on the material of this
                // sphere.
                var srcmat = sphere._srcmat;


                Vector3 sphere_pos;
                const float padding_near = 0;
                float width = ((RectTransform)transform).rect.width;

                // Index 0 uses the "ButtonPlus" child, other indices the "Knob" child; a knob past
                // the right edge is pulled back, e.g. width 300 and knob x 320 give 300.
                var knob = (RectTransform)highlight.Find(selected_index>0 ? "Knob" : "ButtonPlus");
                if (knob != null)
                {
                    knob.gameObject.SetActive(!from_far_away);
                    sphere_pos = transform.InverseTransformPoint(knob.position);
                    float x = sphere_pos.x;
                    if (x > width)
                    {
                        sphere_pos.x = width;
                        knob.position = transform.TransformPoint(sphere_pos);
                    }

                    // A GraphicWithClick knob tints on hover and opens the popup menu on press;
                    // without one, a Button is expected and duplicates the material.
                    var knob_gwc = knob.GetComponent<GraphicWithClick>();
                    if (knob_gwc != null)
                    {
                        var knob_image = knob.GetComponentInChildren<Image>();
                        knob_gwc.onPointerEnter = () => knob_image.color = knob_gwc.color.CustomizeAlpha(1);
                        knob_gwc.onPointerExit = () => knob_image.color = Color.white;
                        knob_gwc.onPointerDown = delegate { StartCoroutine(ShowMenu(srcmat)); };
                    }
                    else
                    {
                        var button = knob.GetComponent<Button>();
                        button.onClick.AddListener(delegate { DuplicateMaterial(srcmat); });     // assume it's the "+" button
                    }
                }


                // Every Text child of the highlight gets the display name; texts[0] drives the
                // placement below.
                var texts = new List<Text>();
                for (int i=highlight.transform.childCount-1; i >= 0; i--)
                {
                    var t = highlight.GetChild(i).GetComponent<Text>();
                    if (t != null)
                        texts.Add(t);
                }
                foreach (var t in texts)
                    t.text = srcmat.display_name;



                // Half-size of the label plus padding, in the label's own local units.
                Vector2 r = new Vector2(
                    texts[0].preferredWidth * 0.5f + 20,       // padding of 20
                    texts[0].preferredHeight * 0.5f + 5);      // padding of 5
                bool moved = true;
                // Converted into this content's local space so it can be compared with width and
                // the bottom bound.
                var rtargetwl = (Vector2)transform.InverseTransformVector(texts[0].transform.TransformVector(new Vector3(r.x, r.y)));
                sphere_pos = transform.InverseTransformPoint(texts[0].transform.position);
                // A label sticking out on the left, or wider than the panel, is left-aligned; one
                // sticking out on the right is right-aligned. Example: width 300, half-width 60,
                // center x 270 gives 330 > 300, so x becomes 240.
                if (sphere_pos.x - rtargetwl.x < padding_near || rtargetwl.x * 2 >= width - padding_near)
                    sphere_pos.x = padding_near + rtargetwl.x;
                else if (sphere_pos.x + rtargetwl.x > width)
                    sphere_pos.x = width - rtargetwl.x;
                else
                    moved = false;
                // Bottom of the parent viewport expressed in this content's local y, taking the
                // content's current scroll offset into account.
                float bottom_bound = -transform.localPosition.y - ((RectTransform)transform.parent).rect.height;  // bottom bound
                if (sphere_pos.y - rtargetwl.y < bottom_bound)
                {
                    sphere_pos.y = bottom_bound + rtargetwl.y;
                    moved = true;
                }
                if (moved)
                {
                    // Every label moves by the same world offset, then any label whose local y
                    // ends up above 0 is pulled back to 0.
                    var off = transform.TransformPoint(sphere_pos) - texts[0].transform.position;
                    foreach (var t in texts)
                    {
                        t.transform.position += off;
                        sphere_pos = t.transform.localPosition;
                        if (sphere_pos.y > 0)
                        {
                            sphere_pos.y = 0;
                            t.transform.localPosition = sphere_pos;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Full rebuild: refetches materials, refreshes the lookup table and current index,
        /// recomputes columns and re-registers every item with the lazy list; does nothing while
        /// inactive or before the list is found.
        /// </summary>
        public void UpdateMatList()
        {
            if (!gameObject.activeInHierarchy || !ll)
                return;

            srcmats = PageFetchMats();
            srcmats_dict.Clear();
            for (int i = 0; i < srcmats.Length; i++)
                srcmats_dict[srcmats[i]] = i;

            index_in_array = PageCurrentIndex();

            // Must run after srcmats is refreshed, since the column width depends on the material
            // count.
            UpdateLayout();
            float h = gridMin.y;
            float offsetparam = extraY;
            float offsetmax = offsetparam + h;
            int cols = layout.columns;
            ll.ClearItemsList();
            // Each item gets the vertical span of its row. Example: gridMin.y 50, extraY 10, 3
            // columns: items 0-2 span 10..60, items 3-5 span 60..110.
            for (int ix = 0; ix < srcmats.Length; ix++)
            {
                // add more lines if needed
                if (ix == cols)
                {
                    offsetparam = offsetmax;
                    offsetmax += h;
                    cols += layout.columns;
                }
                // Copied to locals because the loop variable is shared by all iterations, and each
                // builder lambda needs its own index and material.
                int material_index = ix;
                SourceMaterial srcmat = srcmats[ix];
                ll.AddItem(offsetparam, offsetmax, new MaskVerticalLazyList.Builder(
                    (RectTransform parent, float _0, float _1) => BuildSphere(parent, material_index,srcmat)));
            }
        }

        /// <summary>
        /// Rebuilds the new current sphere, removes the border from the previous one and scrolls
        /// the new one into view; returns early while inactive or without a list.
        /// </summary>
        public void UpdateCurrentMaterial()
        {
            
            if (!gameObject.activeInHierarchy || !ll)
                return;

            int previ = index_in_array;
            index_in_array = PageCurrentIndex();

            // Rebuilding lets BuildSphere add the "current" border to the new sphere.
            PageUpdateMat(index_in_array);
            if (previ != index_in_array)
                UpdateSphereBorders(previ);

            ll.ScrollToBringItemIntoView(index_in_array);
        }
    #endregion



#region Layout

        /// <summary>
        /// Example: width 350 and gridMin.x 100 give 3 columns; with 5 materials colwidth is 350/3,
        /// with 2 materials it is 100*3/2 = 150.
        /// </summary>
        void UpdateLayout()
        {
            // compute number of columns
            float width = ((RectTransform)transform).rect.width;
            int cols = (int)(width / (gridMin.x));
            if (cols < 1)               // avoid layout errors
                cols = 1;

            // srcmats is still null when called before the first fetch, which counts as zero
            // materials.
            int srcmatlen = srcmats != null ? srcmats.Length : 0;
            if (cols <= srcmatlen || srcmatlen == 0)
                layout.colwidth = width / cols;        // stretched over the whole width (if maximally spanning, i.e cols <= mats.Length, else results in evenly spread-out layout)
            else
                layout.colwidth = gridMin.x * (srcmatlen+1) / srcmatlen;       // align left
            layout.columns = cols;
        }

        /// <summary>
        /// Unity calls this when the rect is resized; a changed column count moves items between
        /// rows and needs a full rebuild, otherwise only x positions change.
        /// </summary>
        void OnRectTransformDimensionsChange()
        {
            if (!ll)
                return;

            var oldcols = layout.columns;
            UpdateLayout();

            if (layout.columns != oldcols)
            {
                UpdateMatList();
            }
            else
            {
                foreach (var tup in ll.EnumCurrentlyRealizedGameObjects())
                {
                    int ix = tup.Item1;
                    GameObject item = tup.Item2;
                    RectTransform trs = (RectTransform)item.transform;
                    Vector3 v = trs.localPosition;
                    // The row is unchanged, so only x is recomputed from the column ix % columns.
                    v.x = XPositionForItemInColumn(ix % layout.columns);
                    trs.localPosition = v;
                }
            }
        }

#endregion

#region Highlighting (dim other spheres)

        /// <summary>
        /// Whether the material at this index is the one currently selected in the scene.
        /// </summary>
        bool IsCurrent(int index)
        {
            return srcmats[index] == materials.GetSelectedMaterial();
        }
        #endregion

        #region Popup Menu

        /// <summary>
        /// Waits a frame, then builds the per-material popup; items whose condition fails are
        /// passed through ActionIf. Default materials and ones with an external file are treated as
        /// not editable, and rename, color and texture entries also require an edit connection.
        /// </summary>
        IEnumerator ShowMenu(SourceMaterial srcmat)
        {
            // The controller is read before the yield and used after it.
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            {
                yield return null; // avoid bundling click stuff with popup
            }
            if (ctrl == null)
                yield break;

            bool conn = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            bool active = !srcmat.is_default_material && srcmat.external_file_name == null;
            bool edit_color = active && !srcmat.has_texture;

            var dlg = GetComponentInParent<MaterialsDialog>();
            var cmds = new List<PopupMenuItem>
            {
                new PopupMenuItem("copy material", dlg.duplicateIcon,
                    new Color(0f, 0.75f, 0f),
                    delegate { DuplicateMaterial(srcmat); }),
                new PopupMenuItem("delete material",
                    PopupMenuItem.ActionIf(active,
                        delegate { DeleteMaterial(srcmat); })),
                PopupMenuItem.separator,
                new PopupMenuItem("rename...",
                    PopupMenuItem.ActionIf(conn && active,
                        delegate { StartCoroutine(RenameSrcMat(srcmat)); })),
                new PopupMenuItem("change color...", dlg.changeColorIcon,
                    new Color(0.75f, 0f, 0f),
                    PopupMenuItem.ActionIf(conn && edit_color,
                        delegate { StartCoroutine(EditColor(srcmat)); })),
                new PopupMenuItem("load texture...",
                    PopupMenuItem.ActionIf(conn && active,
                        delegate { StartCoroutine(EditTexture(srcmat)); })),
                new PopupMenuItem("remove texture",
                    PopupMenuItem.ActionIf(conn && active && srcmat.has_texture,
                        delegate { SetTextureFileName(srcmat, null); })),
                PopupMenuItem.separator,
                new PopupMenuItem("add to quick palette", dlg.quickPaletteIcon,
                    new Color(0f, 0f, 0.75f),
                    PopupMenuItem.ActionIf(active,
                        delegate { TakeMaterial(srcmat, add_quick_access: true); }),
                    "The quick palette is the list of\n"
                    + "the 11 most recent materials shown\n"
                    + "above the paint bucket in the tools.")
            };
            // Shown in front of this panel, then the controller's cursor on the dialog canvas is
            // hidden.
            PopupMenu.ShowPopup(ctrl, cmds, 0, true, this.transform);
            GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);
        }

        /// <summary>
        /// Hands the material to the bucket tool, and optionally adds it to the quick palette.
        /// </summary>
        static void TakeMaterial(SourceMaterial srcmat, bool add_quick_access = false)
        {
            var bucket = T_Bucket.FindTool<T_Bucket>();
            bucket.ActionTakeMaterial(srcmat);
            if (add_quick_access)
                materials.AddQuickAccessMaterial(srcmat);
        }

        /// <summary>
        /// Opens a keypad prefilled with the display name; the entered text is sent as a rename
        /// keyed by the internal name, with the bucket's rename callback, and the material is then
        /// taken.
        /// </summary>
        IEnumerator RenameSrcMat(SourceMaterial srcmat)
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            {
                yield return null; // avoid bundling click stuff with popup
            }
            if (ctrl == null)
                yield break;

            TextKeypad.TextEntered on_set_text = delegate (string new_name)
            {
                var objects = new List<object>
                {
                    new KRenameMaterial
                    {
                        name = srcmat.name,
                        new_display_name = new_name
                    },
                    T_Bucket.FindTool<T_Bucket>().apply_rename_material
                };
                SceneLoader.Get<NetworkConn>().ExecuteOperations(objects);
                TakeMaterial(srcmat);
            };
            TextKeypad.OpenKeypad(ctrl, "Rename Material", srcmat.display_name, on_set_text, this.transform);
            GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);
        }

        /// <summary>
        /// Opens a color dialog with three callbacks: changing_color previews live, accept_color
        /// sends the edit over the network, and changed_color runs on close to apply the full
        /// update.
        /// </summary>
        IEnumerator EditColor(SourceMaterial srcmat)
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            {
                yield return null; // avoid bundling click stuff with popup
            }
            if (ctrl == null)
                yield break;
            // Textured materials have no editable color; the callbacks check again since a texture
            // may be set while the dialog is open.
            if (srcmat.has_texture)
                yield break;

            Action<Color> accept_color = delegate (Color new_color)
            {
                if (srcmat.has_texture)
                    return;
                // The RGB part is converted to the uint the command carries; alpha is sent
                // separately.
                var color = KApplyGeometry.ColRGB(new_color);
                var alpha = new_color.a;

                var objects = new List<object>
                {
                    new KColorMaterial
                    {
                        name=srcmat.name,
                        color=color,
                        alpha=alpha,
                    },
                    T_Bucket.FindTool<T_Bucket>().apply_edit_material
                };

                var conn = SceneLoader.Get<NetworkConn>();
                conn.ExecuteOperations(objects);
                TakeMaterial(srcmat);
            };
            Action<Color> changing_color = delegate (Color new_color)
            {
                // Only a real change updates the sphere, with a quick-only update in the meantime.
                if (!srcmat.has_texture && srcmat.color != new_color)
                {
                    // update sphere color
                    srcmat.color = new_color;
                    materials.UpdateSolidColor(srcmat, quick_only: true);      // save in the meantime
                    PageUpdateMat(srcmat);
                }
            };
            Action changed_color = delegate         // called when dialog closing so that new_color actually uses the new color
              {
                  SceneLoader.OneShotEvent(() =>
                  {
                      if (!srcmat.has_texture)
                      {
                      // restore saved color
                      materials.UpdateSolidColor(srcmat, quick_only: false);
                          T_Bucket.UpdateMaterialInPaintBucket();
                      }
                  });
              };

            string title = string.Format("Color of '{0}'", srcmat.display_name);
            ColorDialog.OpenColorDialog(ctrl, title, srcmat.color,
              accept_color, changing_color, changed_color, in_front_of: this.transform);
            GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);
        }

        /// <summary>
        /// Sends the texture command with the bucket's edit callback, then takes the material.
        /// </summary>
        void SetTextureFileName (SourceMaterial srcmat,string file_name)       //null to remove the texture
        {
            var objects = new List<object>
            {
                new KSetMaterialTexture
                {
                    name = srcmat.name,
                    texture_file_name = file_name
                },
                T_Bucket.FindTool<T_Bucket>().apply_edit_material
            };

            var conn = SceneLoader.Get<NetworkConn>();
            conn.ExecuteOperations(objects);
            TakeMaterial(srcmat);
        }

        /// <summary>
        /// Waits a frame, then opens a picture file dialog whose chosen file name becomes the
        /// material's texture.
        /// </summary>
        IEnumerator EditTexture(SourceMaterial srcmat)
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            {
                yield return null; // avoid bundling click stuff with popup
            }
            if (ctrl == null) yield break;

            Action<string> accept_file_name = delegate (string file_name)
            {
                SetTextureFileName(srcmat, file_name);
            };

            if (texture_ctx == null)
                texture_ctx = FileOpenDialog.FolderContext.NewPictureContext();

            FileOpenDialog.OpenFileOpenDialog(ctrl,
                "Texture image file",
                accept_file_name,
                folder_context: texture_ctx,
                in_front_of: this.transform);

            GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);
        }

        /// <summary>
        /// Sends a create command copying this material, or a default one; the copy is not taken
        /// here.
        /// </summary>
        void DuplicateMaterial(SourceMaterial srcmat)
        {
            var objects = new List<object>
            {
                new KNewMaterial
                {
                    // null name means create a default (paint-bucket) material
                    name = srcmat.is_default_material ? null : srcmat.name
                },
                T_Bucket.FindTool<T_Bucket>().apply_create_material
            };
            SceneLoader.Get<NetworkConn>().ExecuteOperations(objects);
            // we take the material once it materializes (in fact, between the two,
            // we can still take the duplicated material!)
        }

        /// <summary>
        /// Serializable command objects sent through ExecuteOperations; cmd names the operation and
        /// name identifies the target material by its internal name.
        /// </summary>
        [Serializable]
        public class KColorMaterial
        {
            public string cmd = "edit_color_material";
            public string name;
            public uint color;
            public float alpha;
        }

        [Serializable]
        public class KRenameMaterial
        {
            public string cmd = "edit_rename_material";
            public string name;
            public string new_display_name;
        }

        [Serializable]
        public class KSetMaterialTexture
        {
            public string cmd = "edit_set_material_texture";
            public string name;
            public string texture_file_name;
        }

        [Serializable]
        public class KNewMaterial
        {
            public string cmd = "edit_new_material";
            public string name;
        }

        [Serializable]
        public class KDeleteMaterial
        {
            public string cmd = "edit_delete_material";
            public string name;
        }

        /// <summary>
        /// Takes the named material and adds it to the quick palette, only while the panel is open;
        /// unknown names are ignored.
        /// </summary>
        public static void GotMsgNewMat(string name)
        {
            if (!MaterialsDialog.TryGetMaterialBaseContent(out var base_content))
                return;      // panel closed
            
            SourceMaterial srcmat = materials.GetSourceMaterialByName(name);
            if (srcmat != null)
                TakeMaterial(srcmat, add_quick_access: true);
        }

        /// <summary>
        /// Sends a delete command with the bucket's delete callback.
        /// </summary>
        void DeleteMaterial(SourceMaterial srcmat)
        {
            var objects = new List<object>
            {
                new KDeleteMaterial
                {
                    name = srcmat.name
                },
                T_Bucket.FindTool<T_Bucket>().apply_delete_material
            };
            SceneLoader.Get<NetworkConn>().ExecuteOperations(objects);
        }

#endregion

#region Interactions
        /// <summary>
        /// Stores the highlight state, redraws the new and the previous sphere, and cancels a
        /// pending leave.
        /// </summary>
        void DoHighlight(int selected_index, bool controller_pressed, bool from_far_away = false)
        {
            int prev = this.selected_index;
            this.selected_index = selected_index;
            this.controller_pressed = controller_pressed;
            this.from_far_away = from_far_away;
            UpdateSphereBorders(selected_index);
            if (prev != selected_index)
                UpdateSphereBorders(prev);

            // With -1, a running _LeaveAgain decrements to -2, leaves its loop and skips the Left
            // state because the value is not 0.
            delay_leave_again = -1; // cancel "need to leave" semaphore
        }

        /// <summary>
        /// Takes a valid non-current material; in every other case it only scrolls the item into
        /// view.
        /// </summary>
        void DoClicked(int material_index)
        {
            if (material_index >= 0 && material_index < srcmats.Length && !IsCurrent(material_index))
                TakeMaterial(srcmats[material_index]);
            else
            {
                if (ll)
                    ll.ScrollToBringItemIntoView(material_index);
            }
        }

        /// <summary>
        /// activate the bucket, to take advantage of changes made here
        /// </summary>
        public static void SwitchToBucketTool(BaroqueUI.Controller ctrl_opt)
        {
            SceneLoader.OneShotEvent(delegate {     // necessary! makes no sense! but doesn't work without.
                // A missing controller skips the tool change.
                if (!ctrl_opt)
                    return;
                SceneLoader.Get<ToolSelectionUI>().ChangeSelectedTool(ctrl_opt, T_Bucket.FindTool<T_Bucket>().GetComponent<GrayTool>());
            });
        }

        /// <summary>
        /// Leave-timer state for hovering from afar: the running coroutine, the frame countdown and
        /// the material to leave.
        /// </summary>
        Coroutine coro_leave_again;
        int delay_leave_again = 0;
        int delay_leave_mat;

        /// <summary>
        /// Counts down one per frame. Set to 2, it becomes 1 after the first frame and 0 after the
        /// second, then sends Left; a reset to 2 in between keeps it running.
        /// </summary>
        IEnumerator _LeaveAgain()
        {
            do
                yield return null;
            while (--delay_leave_again > 0);

            if (delay_leave_again == 0)
                SetState(delay_leave_mat, EState.Left);
            coro_leave_again = null;
        }

        /// <summary>
        /// Highlights the sphere on first entry from afar and restarts the two-frame leave timer,
        /// so the highlight stays only while calls keep arriving.
        /// </summary>
        public static void EnterTemporarilyFromAfar(int material_index)
        {
            if (!MaterialsDialog.TryGetMaterialBaseContent(out var base_content))
                return;      // panel closed
            
            // if this is the first time we're entering, highlight the sphere
            if (base_content.selected_index != material_index || !base_content.from_far_away)
                base_content.DoHighlight(material_index, false, from_far_away: true);

            // One coroutine is reused; later calls only reset the countdown.
            if (base_content.coro_leave_again == null)
                base_content.coro_leave_again = base_content.StartCoroutine(base_content._LeaveAgain());
            // Set after DoHighlight, which would otherwise leave the countdown at -1.
            base_content.delay_leave_again = 2;
            base_content.delay_leave_mat = material_index;
        }

        /// <summary>
        /// Counts as a click only while a temporary hover is still pending.
        /// </summary>
        public static void ClickOnTemporaryMaterial()
        {
            if (!MaterialsDialog.TryGetMaterialBaseContent(out var base_content))
                return;      // panel closed
            
            // clicking
            if (base_content.coro_leave_again != null)
                base_content.DoClicked(base_content.delay_leave_mat);
        }

        /// <summary>
        /// Entry point for sphere pointer states: Entered and Pressed highlight, Clicked also takes
        /// the material and switches to the bucket tool, Left clears the highlight.
        /// </summary>
        public void SetState(int material_index, EState state)
        {
            switch (state)
            {
            case EState.Entered:
                DoHighlight(material_index, false);
                break;
            case EState.Pressed:
                DoHighlight(material_index, true);
                break;
            case EState.Clicked:
                DoHighlight(material_index, false);
                DoClicked(material_index);
                SwitchToBucketTool(PopupDialogCanvas.most_recent_ctrl);
                break;
            case EState.Left:
                // A Left for a sphere that is no longer highlighted is ignored, so it cannot clear
                // a newer highlight.
                if (selected_index == material_index)
                {
                    // unhighlight
                    selected_index = -1;
                    UpdateSphereBorders(material_index);
                }
                break;
            }
        }

        public enum EState
        {
            Left,
            Entered,
            Pressed,
            Clicked,
        }

#endregion

#region Picking

        const int MaterialSphereLayer = 11;
        /// <summary>
        /// Converts a model-space ray to world space, intersects it with the scroll panel's plane
        /// and rect, lets the panel scroll from afar, then ray-casts spheres; returns true for any
        /// hit inside the panel, with index -1 when no sphere was hit.
        /// </summary>
        public static bool TryPickMaterialFromRay(BaroqueUI.Controller ctrl, Ray ray, out int material_index,
          out float sphere_distance)
        {
            material_index = -1;
            sphere_distance = float.PositiveInfinity;

            if (!MaterialsDialog.TryGetMaterialBaseContent(out var base_content))
                return false;      // panel closed
            
            // convert model relative coordinates to scene coordinates
            var t = SceneLoader.Get<Model>().transform;
            ray.origin = t.TransformPoint(ray.origin);
            ray.direction = t.TransformDirection(ray.direction);

            var scroll_panel = (RectTransform)base_content.GetComponentInParent<ScrollRect>().transform;
            // Rays parallel to the panel or pointing against its forward direction are rejected.
            if (Vector3.Dot(scroll_panel.forward, ray.direction) < 1.0e-5f)

                return false;

            var plane = new Plane(scroll_panel.forward, scroll_panel.position);
            if (!plane.Raycast(ray, out var dist))
                return false;
            var p = ray.origin + dist * ray.direction;

            if (!scroll_panel.rect.Contains(scroll_panel.InverseTransformPoint(p)))
                return false;

            var panel = base_content.GetComponentInParent<PopupDialogCanvas>();
            PopupDialogTool.HandleScrollingFromAfar(ctrl, panel, scroll_panel.gameObject);

            // Only colliders on the sphere layer within 10 world units count; triggers are
            // ignored.
            if (Physics.Raycast(ray, out var hit, 10, 1 << MaterialSphereLayer, QueryTriggerInteraction.Ignore))
            {
                var sphere = hit.collider.GetComponent<MaterialSphere>();
                if (sphere != null)
                {
                    material_index = sphere.materialIndex;
                    p = hit.point;
                }
            }

            // sphere_distance is measured in model coordinates with 0 at the origin
            sphere_distance = t.InverseTransformVector(p - ray.origin).magnitude;

            return true;
        }


        /// <summary>
        /// Column count and column width computed by UpdateLayout and used for sphere positions.
        /// </summary>
        struct LayoutInfo
        {
            public int columns;
            public float colwidth;
        }
        #endregion



   
    }
}

/*
 * Runs the warehouse search page: a search field with a keyboard box and suggestion buttons, plus
 * a list of result models that can be placed. Typing calls SearchFieldValueChanged, which queries
 * suggestions and shows the reply only if the field still holds the queried text. Enter, a
 * suggestion button or a tap on the result area calls ShowResults, which hides the keyboard and
 * has ShowResultPage build the rows. ShowResultPage passes itself as the page callback, so each
 * arriving page rebuilds the list; while the page is inactive it defers through
 * pending_show_result_page. Thumbnails load at most one per frame and are kept in current_icons
 * across rebuilds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    public class SettingsWarehouse : PageDlg
    {
        public RectTransform contentRtr;
        public InputFieldWithClick searchInputField;
        public RectTransform keyboardBox, suggestionsRect;
        public Text suggestionsError;
        public Button suggestionsButtonPrefab;
        public Transform componentItemPrefab;
        public float marginTop, componentItemHeight;
        public Transform waitIconPrefab;
        public Transform loadMoreBtnPrefab;
        public GameObject labelNoEdit;

        bool pending_show_result_page;
        /// <summary>
        /// Label of the button that lists private models. It is also the search text for that
        /// listing, and is treated as an empty query when asking for suggestions.
        /// </summary>
        const string PRIVATE_MODELS = "private models ⌂";
        string _last_search_value;
        /// <summary>
        /// Thumbnail textures by model for the rows currently built. Each ShowResultPage replaces
        /// this dictionary and destroys textures no longer listed.
        /// </summary>
        Dictionary<WarehouseData.WarehouseModel, Texture2D> current_icons;
        /// <summary>
        /// Wait icon shown below the rows while a requested page has not arrived; null otherwise.
        /// </summary>
        Transform wait_tr;

        public override void PreparePanel()
        {
            // The deferred flag is consumed here. An empty field resets to the keyboard view;
            // otherwise a result page postponed while the page was inactive is built now.
            bool show_result_page = pending_show_result_page;
            pending_show_result_page = false;
            if (string.IsNullOrWhiteSpace(searchInputField.text))
                SearchFieldClear();
            else if (show_result_page)
                ShowResultPage();
        }

        void SetSuggestions(string suggestions_string)
        {
            // Suggestions arrive one per line, and empty lines are dropped. One extra button is
            // always needed for the private-models button at the end.
            var suggestions = suggestions_string.Split(new char[]{'\n'}, System.StringSplitOptions.RemoveEmptyEntries);
            int num_suggestions = suggestions.Length + 1;   // + private models

            // Destroys surplus buttons from the end so NextButton can reuse the remaining children
            // by index. child_count ends as the number kept.
            int child_count = suggestionsRect.childCount;
            while (child_count > num_suggestions)
            {
                int i = child_count - 1;
                child_count = i;
                suggestionsRect.GetChild(i).gameObject.DestroyGameObject();
            }

            suggestionsError.gameObject.SetActive(false);
            float x = 0, x_row2 = 0;
            var rect = suggestionsRect.rect;
            var btnTextPrefab = suggestionsButtonPrefab.GetComponentInChildren<Text>();
            var settings = btnTextPrefab.GetGenerationSettings(suggestionsRect.rect.size);
            var gen = new TextGenerator();

            for (int i = 0; i < suggestions.Length; i++)
            {
                var button = NextButton(i, suggestions[i], private_models: false, child_count: child_count);
                // Width is the measured text width plus 30 padding. Row 1 leaves 142 units on the
                // right for the private-models button, and 40 is the gap between buttons. Overflow
                // goes to a second row one rect height lower that uses the full width, and
                // anything left over is hidden. With a rect width of 600 and every w at 130,
                // buttons go to x 0 and 170; the third (340+130 > 458) starts row 2 at 0.
                float w = gen.GetPreferredWidth(suggestions[i], settings) + 30;
                Vector3 pos;
                if (x + w <= rect.width - 142)
                {
                    pos = new Vector3(x, 0f, 0f);
                    x += w + 40;
                }
                else if (x_row2 + w < rect.width)
                {
                    pos = new Vector3(x_row2, -rect.height, 0f);
                    x_row2 += w + 40;
                }
                else
                {
                    button.gameObject.SetActive(false);
                    continue;
                }
                ResizeButton(button, w, pos);
            }

            // The private-models button normally shows only its icon, at the right edge. With no
            // suggestions it also gets its text label and is widened by the label's measured
            // width.
            string text = "<size=70>⌂</size>";
            float w2 = 30 + 20 + 20 + 32;    // icon plus margins
            if (suggestions.Length == 0)
            {
                text = PRIVATE_MODELS;
                w2 += gen.GetPreferredWidth(" private models ", settings);
            }
            // Index suggestions.Length is the last slot, right after the suggestion buttons.
            var btn = NextButton(suggestions.Length, text, private_models: true, child_count: child_count);
            ResizeButton(btn, w2, new Vector3(rect.width - w2, 0f, 0f));
        }

        void SetSuggestionsError(string error)
        {
            // Removes every button, so the next SetSuggestions creates them all again.
            for (int i = suggestionsRect.childCount-1; i >= 0; i--)
                suggestionsRect.GetChild(i).gameObject.DestroyGameObject();

            suggestionsError.gameObject.SetActive(true);
            suggestionsError.text = "Network problem — " + error;
        }

        Button NextButton(int i, string btn_text, bool private_models, int child_count)
        {
            // Reuses child i when it exists, reactivating a button hidden by an earlier layout;
            // otherwise creates a new button. The click listener is added only on creation and
            // reads the text at click time, so a reused button acts on what it shows now. Rich
            // text is on only for the private-models button, which is how the listener tells it
            // apart and puts PRIVATE_MODELS in the field instead of the icon markup.
            Button button;
            if (i < child_count)
            {
                button = suggestionsRect.GetChild(i).GetComponent<Button>();
                button.gameObject.SetActive(true);
            }
            else
            {
                button = Instantiate<Button>(suggestionsButtonPrefab, suggestionsRect);
                button.onClick.AddListener(() =>
                {
                    var text = button.GetComponentInChildren<Text>();
                    var new_value = text.supportRichText ? PRIVATE_MODELS : text.text;
                    searchInputField.text = new_value;
                    ShowResults();
                });
            }
            var component_text = button.GetComponentInChildren<Text>();
            component_text.supportRichText = private_models;
            component_text.text = btn_text;
            return button;
        }

        internal static void ResizeButton(Button button, float width, Vector3 pos)
        {
            var button_tr = (RectTransform)button.transform;
            button_tr.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            button_tr.localPosition = pos;
        }

        public void SearchFieldValueChanged(string value)
        {
            // Other text is trimmed, so a change only in surrounding spaces does not trigger
            // another query.
            if (value == PRIVATE_MODELS)
                value = "";
            else
                value = value.Trim();
            if (value != _last_search_value)
            {
                _last_search_value = value;
                WarehouseData.QuerySuggestions(value, (bool error, string suggestions) =>
                {
                    // The reply is applied through SceneLoader.OneShotEvent. It is dropped if the
                    // keyboard box is gone or the field's trimmed text no longer equals the
                    // queried value, so a late reply for older text cannot overwrite newer
                    // suggestions.
                    SceneLoader.OneShotEvent(() =>
                    {
                        if (IsKeyboardBoxActive() && searchInputField.text.Trim() == value) {
                            if (error)
                                SetSuggestionsError(suggestions);
                            else
                                SetSuggestions(suggestions);
                        }
                    });
                });
            }
        }

        public void SearchFieldClear()
        {
            searchInputField.text = "";
            // Resetting the last value means that typing the previous text again queries again.
            // Empty suggestions leave just the private-models button.
            _last_search_value = "";
            SetSuggestions("");
            ShowKeyboard();
        }

        bool IsKeyboardBoxActive()
        {
            // Unity's object test makes this false once the input field has been destroyed.
            return searchInputField && keyboardBox.gameObject.activeInHierarchy;
        }

        void ShowKeyboard()
        {
            ClearPage();
            bool can_edit = ExecuteOp.CanExecuteOperations();
            // Without edit rights the keyboard stays hidden and labelNoEdit shows instead, over an
            // already cleared list.
            keyboardBox.gameObject.SetActive(can_edit);
            labelNoEdit.SetActive(!can_edit);
            if (!can_edit)
                return;
            // A tap on the results area while typing switches to the results view.
            contentRtr.parent.GetComponent<GraphicWithClick>().onPointerDown = ShowResults;
            // Leaving the private listing clears the field, so typing starts fresh.
            if (searchInputField.text == PRIVATE_MODELS)
                searchInputField.text = "";
            searchInputField.Select();
        }

        void ShowResults()
        {
            keyboardBox.gameObject.SetActive(false);
            // From now on, tapping the field or the graphic beside it brings the keyboard back.
            searchInputField.onClick = ShowKeyboard;
            var inputtr = searchInputField.transform.parent;
            inputtr.GetComponentInChildren<GraphicWithClick>().onPointerDown = ShowKeyboard;
            ShowResultPage();
        }

        public void OnPressedEnter(object arg)
        {
            ShowResults();
        }

        MaskVerticalLazyList ClearPage()
        {
            var ll = contentRtr.GetComponentInParent<MaskVerticalLazyList>();
            ll.ClearItemsList();
            PopulationDlg.DestroyContent(contentRtr);
            return ll;
        }

        void ShowResultPage()
        {
            // These Unity object checks stop the method when a page callback arrives after the
            // panel was destroyed.
            if (!this || !gameObject)
                return;

            if (!pageActive)
            {
                // PreparePanel builds the page later when it runs for this page.
                pending_show_result_page = true;
                return;
            }

            var ll = ClearPage();
            wait_tr = null;
            string search = searchInputField.text.Trim();
            if (search == "")
                return;

            var search_result = WarehouseData.GetSearchResult(search, (search == PRIVATE_MODELS));
            // The first time a search is shown, no page has been requested yet. One is requested
            // with this method as the callback that rebuilds on arrival, and CancelWaitIcon as the
            // second callback.
            if (search_result.requested_pages == 0)
                search_result.QueryNextPage(ShowResultPage, CancelWaitIcon);
            int num_models = search_result.models.Length;

            var new_icons = new Dictionary<WarehouseData.WarehouseModel, Texture2D>();
            float ytop = marginTop;
            for (int i = 0; i < num_models; i++)
            {
                var mdl = search_result.models[i];
                int row = i;
                float y0 = ytop, y1 = y0 + componentItemHeight;
                ytop = y1;

                // Declared inside the loop, so each row's builder captures its own icon. An icon
                // already loaded for a model is moved into new_icons, so it is applied at once and
                // survives the cleanup below.
                Texture2D icon = null;
                if (current_icons != null && current_icons.TryGetValue(mdl, out icon) && icon != null)
                    new_icons[mdl] = icon;  // reuse the texture from now

                int maskitem = -1;
                maskitem = ll.AddItem(y0, y1, new MaskVerticalLazyList.Builder(
                (RectTransform parent, float ytop1, float ybottom1) =>
                {
                    var comp_item = Instantiate<Transform>(componentItemPrefab, contentRtr);
                    comp_item.localPosition = new Vector3(0f, -ybottom1, 0f);
                    comp_item.GetComponentInChildren<Text>().text = mdl.name;
                    comp_item.Find("Author").GetComponent<Text>().text = "by " + mdl.author;
                    // The size hint is added only when the model reports a positive size.
                    if (mdl.model_size > 0)
                    {
                        var hint = comp_item.gameObject.AddComponent<HintInPopupDialog>();
                        hint.hint = T_PlaceWarehouseModel.GetModelSizeHint((long)mdl.model_size);
                    }
                    var gwc = comp_item.GetComponent<GraphicWithClick>();
                    gwc.onPointerDown = () =>
                    {
                        // Scrolls the row fully into view, then starts placing the model with the
                        // controller that most recently used the popup.
                        ll.ScrollToBringItemIntoView(maskitem);
                        StartCoroutine(PlaceWarehouseModel(PopupDialogCanvas.most_recent_ctrl, comp_item, mdl));
                    };
                    // Even rows get alpha 0.4 and odd rows 0.6, which gives alternating stripes.
                    gwc.color = new Color(1f, 1f, 1f, row % 2 == 0 ? 0.4f : 0.6f);

                    if (icon != null)
                    {
                        ApplyIcon(comp_item, icon);
                    }
                    else
                    {
                        SceneLoader.StartCustomCoroutine(AddMissingIcon(mdl, comp_item));
                    }
                    return comp_item.gameObject;
                }));
            }

            // destroy unused textures
            if (current_icons != null)
                foreach (var kv in current_icons)
                    if (!new_icons.ContainsKey(kv.Key))
                        kv.Value.DestroyTexture();
            // From here on, textures that AddMissingIcon creates are stored in this new
            // dictionary.
            current_icons = new_icons;

            // more results (icon or button)
            if (search_result.requested_pages > search_result.got_pages)
            {
                // A requested page has not arrived yet, so a wait icon sits below the last row.
                wait_tr = Instantiate<Transform>(waitIconPrefab, contentRtr);
                wait_tr.localPosition = new Vector3(contentRtr.rect.width * 0.5f, ytop, 0f);
            }
            else
            {
                // All requested pages are in, so a load-more button goes here. It requests the
                // next page and rebuilds at once; that rebuild sees requested_pages above
                // got_pages and shows the wait icon in its place.
                var lst = Instantiate<Transform>(loadMoreBtnPrefab, contentRtr);
                lst.localPosition = new Vector3(contentRtr.rect.width * 0.5f, ytop, 0f);
                lst.GetComponentInChildren<Button>().onClick.AddListener(() =>
                {
                    search_result.QueryNextPage(ShowResultPage, CancelWaitIcon);
                    ShowResultPage();
                });
            }
        }

        void CancelWaitIcon()
        {
            // Removes the wait icon if one is shown. QueryNextPage also receives this method
            // alongside ShowResultPage.
            if (wait_tr != null)
                wait_tr.gameObject.DestroyGameObject();
            wait_tr = null;
        }

        /// <summary>
        /// Shared by all instances: the frame in which the last icon load began.
        /// </summary>
        static int frame_of_most_recent_icon_load;
        IEnumerator AddMissingIcon(WarehouseData.WarehouseModel mdl, Transform comp_item)
        {
            // Waits for a later frame whenever another icon load already began in this frame, so
            // at most one starts per frame.
            while (frame_of_most_recent_icon_load == Time.frameCount)   // no more than 1 icon per frame
                yield return null;
            frame_of_most_recent_icon_load = Time.frameCount;

            System.Action callback = () =>
            {
                // Also skips rows that were destroyed while the thumbnail was pending.
                if (!this || !gameObject || !comp_item)
                    return;   // panel was closed before the data arrived
                Texture2D icon;
                // Reuses a texture already made for this model. Otherwise it decodes
                // thumbnail_data, and LoadImage resizes the 1x1 texture to the image's size.
                if (!current_icons.TryGetValue(mdl, out icon))
                {
                    icon = new Texture2D(1, 1);
                    icon.LoadImage(mdl.thumbnail_data);
                    current_icons[mdl] = icon;
                }
                ApplyIcon(comp_item, icon);
            };
            if (mdl.thumbnail_data != null)
                callback();
            else
                mdl.thumbnail_ready_callback = callback;
        }

        void ApplyIcon(Transform compItem, Texture2D icon)
        {
            if (compItem)
            {
                var icon_rimg = compItem.GetComponentInChildren<RawImage>();
                // The colour is set to white so the texture shows untinted.
                icon_rimg.texture = icon;
                icon_rimg.color = Color.white;
            }
        }

        IEnumerator PlaceWarehouseModel(BaroqueUI.Controller ctrl, Transform compItem, WarehouseData.WarehouseModel mdl)
        {
            // Waits one frame before checking the controller and edit rights, and stops without
            // placing if either check fails.
            yield return null;
            if (ctrl == null || ExecuteOp.ReportIfWeCannotExecuteOperations())
                yield break;

            // Stops the follow tool and all popup trackers and hands the model to the placing
            // tool. The row's Mask stays shown until the tool calls reenable.
            ToolBase.CancelFollowTool();
            PopupDialogTool.StopAllTrackers();
            var tool = GetComponentInChildren<T_PlaceWarehouseModel>();
            tool.mdl = mdl;
            var mask = compItem.Find("Mask").gameObject;
            mask.SetActive(true);
            tool.reenable = () =>
            {
                if (mask)
                    mask.SetActive(false);
            };
            ToolBase.StartUsingTool(tool, ctrl);
        }
    }
}

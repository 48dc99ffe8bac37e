using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// Items are spans [ytop; ybottom] in content coordinates. They must be added in increasing
    /// ybottom order, because the binary search below relies on it. realized_items is a contiguous
    /// window starting at first_realized_index, and a null slot means "build on next update".
    /// </summary>
    public class MaskVerticalLazyList : Mask
    {
        /* A mask for a list of widget in a UI.ScrollRect that are load/unloaded
         * lazily: only the note that are about to be seen according to the value
         * of the scroll are actually created.
         */

        public delegate GameObject Builder(RectTransform parent, float ytop, float ybottom);

        struct Item
        {
            public readonly float ytop, ybottom;
            public readonly Builder builder;

            public Item(float ytop, float ybottom, Builder builder)
            {
                this.ytop = ytop;
                this.ybottom = ybottom;
                this.builder = builder;
            }
        }
        List<Item> items = new List<Item>();

        /// <summary>
        /// Built items survive until they are more than this far outside the visible interval, so
        /// small scrolls do not rebuild them.
        /// </summary>
        public float stayAlive = 1000 /*px*/;
        public float extraBlankSpace = 250 /*px*/;
        public float extraVisibleMargin = 25 /*px*/;


        public void ClearItemsList()
        {
            if (items.Count > 0)
            {
                UnrealizeAll();
                items.Clear();
            }
        }

        public int AddItem(float ytop, float ybottom, Builder builder)
        {
            int index = items.Count;
            items.Add(new Item(ytop, ybottom, builder));
            // Building is deferred, so a run of AddItem calls leads to a single update.
            UpdateOnNextPreCull();
            return index;
        }

        public int ItemsCount { get { return items.Count; } }

        public void RebuildItem(int item_index)
        {
            // Items outside the realized window are not built, so there is nothing to rebuild.
            int realized_index = item_index - first_realized_index;
            if (0 <= realized_index && realized_index < realized_items.Count)
            {
                GameObject go = realized_items[realized_index];
                // Nulling the slot makes UpdateNow call the same builder again.
                realized_items[realized_index] = null;
                if (go)
                    go.DestroyGameObject();
                UpdateOnNextPreCull();
            }
        }

        public bool TryGetGameObject(int item_index, out GameObject go)
        {
            int realized_index = item_index - first_realized_index;
            if (0 <= realized_index && realized_index < realized_items.Count)
                go = realized_items[realized_index];
            else
                go = null;
            return go != null;
        }

        public void ScrollToBringItemIntoView(int item_index)
        {
            if (0 <= item_index && item_index < items.Count && sr)
            {
                RectTransform con_trans = this.sr.content;
                Item item = items[item_index];

                float content_ytop = con_trans.offsetMax.y;
                float height = ((RectTransform)this.transform).rect.height;
                float content_ybottom = Mathf.Max(content_ytop + height, 1);
                float delta;

                // For example, content_ytop 100 and item.ytop 60 give delta -40, which is added to
                // the content's y.
                if (item.ytop < content_ytop)
                    delta = item.ytop - content_ytop;
                else if (item.ybottom > content_ybottom)
                    delta = item.ybottom - content_ybottom;
                else
                    return;

                var new_pos = con_trans.localPosition;
                new_pos.y += delta;
                con_trans.localPosition = new_pos;
            }
        }

        public IEnumerable<ValueTuple<int, GameObject>> EnumCurrentlyRealizedGameObjects()
        {
            /* the ValueTuple contains the item_index, which is the index for
             * RebuildItem()
             */
            int index = first_realized_index;
            foreach (var go in realized_items)
            {
                if (go != null)
                    yield return new ValueTuple<int, GameObject>(index, go);
                index += 1;
            }
        }

        bool registered_on_pre_cull;

        void UpdateOnNextPreCull()
        {
            // The flag stops the same handler from being queued again before it runs.
            if (!registered_on_pre_cull)
            {
                SceneLoader.Get<ToolSelectionUI>().AddUpdateEvent(
                    ToolSelectionUI.UpdateEventNum.VERTICALLAZYLIST,
                    new BaroqueUI.ControllersUpdateEvent(DoUpdateNow));
                registered_on_pre_cull = true;
            }
        }

        void DoUpdateNow(BaroqueUI.Controller[] controllers)
        {
            // The handler unregisters itself so that each request runs once. UpdateNow clears the
            // flag so later changes can queue it again.
            SceneLoader.Get<ToolSelectionUI>().SetUpdateEvent(
                ToolSelectionUI.UpdateEventNum.VERTICALLAZYLIST, null);
            UpdateNow();
        }

        void UnrealizeAll()
        {
            foreach (var go in realized_items)
                if (go)
                    go.DestroyGameObject();
            realized_items.Clear();
        }

        void UpdateNow()
        {
            registered_on_pre_cull = false;
            if (!this.sr)
                return;

            /* Update the content's size (optimization) */
            float total_height = items.Count == 0 ? 0f : items.Last().ybottom;
            // For example, a last ybottom of 1200 plus 250 gives a content height of 1450.
            total_height += this.extraBlankSpace;

            RectTransform con_trans = this.sr.content;
            // Differences within 5 px are left alone instead of resizing.
            if (Mathf.Abs(con_trans.rect.height - total_height) > 5 /*px*/)
                this.sr.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, total_height);

            /* That's the only thing to do if items.Count == 0 */
            if (items.Count == 0)
                return;

            float content_ytop = con_trans.offsetMax.y;
            float height = ((RectTransform)this.transform).rect.height;
            float content_ybottom = Mathf.Max(content_ytop + height, 1);   /* at least 1 px */

            /* apply margin to get the desired interval of visible items : */
            content_ytop -= this.extraVisibleMargin;
            content_ybottom += this.extraVisibleMargin;

            /* e.g. the previous values (without the margin) have changed,
             * but if both the previous top and previous bottom still "contain"
             * the new interval `[content_ytop;content_bottom]`, then we need to
             * do nothing---the realized items (more or less) match the desired
             * interval of visible items.
             */
            bool containing = (this.realized_items.Count > 0) &&
                              (items[first_realized_index].ytop <= content_ytop) &&
                              (items[first_realized_index + realized_items.Count - 1].ybottom >= content_ybottom);

            /* Check if the realized items (assumed to be contiguous) match
             * the displayed elements; remove and add them if not
             */
            if (!containing)
            {
                int i;
                
                /* remove the realized elements that are too much above now */
                for (i = 0; i < realized_items.Count; i++)
                {
                    // With content_ytop 2000 and stayAlive 1000, only items ending above 1000 are
                    // destroyed. The first one that does not end above 1000 stops the loop.
                    if (items[first_realized_index + i].ybottom >= content_ytop - this.stayAlive)
                        break;    /* stop removing */

                    GameObject go = realized_items[i];
                    if (go)
                        go.DestroyGameObject();
                }
                if (i > 0)
                {
                    /* really remove them from the list */
                    realized_items.RemoveRange(0, i);
                    // The index advances by the removed count, so slot i still maps to item
                    // first_realized_index + i.
                    first_realized_index += i;
                }

                /* remove the realized elements that are too much below now */
                while (realized_items.Count > 0 &&
                    items[first_realized_index + realized_items.Count - 1].ytop
                        > content_ybottom + this.stayAlive)
                {
                    GameObject go = realized_items.Pop();
                    if (go)
                        go.DestroyGameObject();
                }

                if (realized_items.Count == 0)
                {
                    /* all items were removed: then we need to do a binary search
                     * to get the new range of visible elements.  The idea is that
                     * initially items are at the original location, and changing
                     * the scroll value causes items to be shifted, but even when
                     * the scroll value changes a lot, most items have not changed
                     * their order w.r.t. other items.  At least for over-the-top-
                     * smooth scrolling changes.
                     */

                    int found_index = items.BinarySearch(new Item(0, content_ytop, null), order_by_ybottom);
                    if (found_index < 0)
                        found_index = ~found_index;

                    // Every item ends above the visible top, so the window stays empty.
                    if (found_index >= items.Count)
                        return;    /* nothing to do, we are out of range, and we don't need
                                     the code below 'while' because there is no frame */

                    first_realized_index = found_index;
                    // One placeholder seeds the window, and the loop below extends it downward.
                    realized_items.Add(null);
                }
                else
                {
                    /* The first case can occur for realized elements near the end
                     * of the real items list.  But also remove the case that one
                     * previously large item shouldn't be removed.
                     */
                    for (i = 0; first_realized_index - i - 1 >= 0; i++)
                    {
                        if (items[first_realized_index - i - 1].ybottom < content_ytop)
                            break;      /* stop here */
                    }
                    if (i > 0)
                    {
                        /* add new entries in front of list */
                        var array = new GameObject[i];     /* filled with nulls */
                        realized_items.InsertRange(0, array);
                        first_realized_index -= i;
                    }
                }

                /* Add the following elements until we are over content_ybottom */
                while (first_realized_index + realized_items.Count < items.Count &&
                    items[first_realized_index + realized_items.Count].ytop <= content_ybottom)
                {
                    realized_items.Add(null);
                }
            }

            /* Loop over all entries and build them if needed */
            int paranoia = realized_items.Count;
            for (int i = 0; i < paranoia; i++)
            {
                if (realized_items[i] == null)
                {
                    Item item = items[first_realized_index + i];
                    // A failing builder is logged, and its slot stays null, so it is tried again
                    // on the next update.
                    try
                    {
                        realized_items[i] = item.builder(this.sr.content, item.ytop, item.ybottom);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        void _ScrollValueChanged(Vector2 v)
        {
            UpdateOnNextPreCull();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Without a parent ScrollRect, UpdateNow returns at once and nothing is built.
            sr = GetComponentInParent<ScrollRect>();
            if (sr)
            {
                sr.onValueChanged.AddListener(_ScrollValueChanged);
                UpdateOnNextPreCull();
            }
        }

        protected override void OnDisable()
        {
            if (sr)
                sr.onValueChanged.RemoveListener(_ScrollValueChanged);
            sr = null;
            base.OnDisable();
            // Everything built is destroyed. Re-enabling rebuilds the window from the binary
            // search.
            UnrealizeAll();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            // Layout changes in edit mode do not schedule an update.
            if (Application.isPlaying)
                UpdateOnNextPreCull();
        }


        private ScrollRect sr;
        int first_realized_index;
        List<GameObject> realized_items = new List<GameObject>();

        class ItemOrderer : IComparer<Item>
        {
            public int Compare(Item x, Item y) { return x.ybottom.CompareTo(y.ybottom); }
        }
        static ItemOrderer order_by_ybottom = new ItemOrderer();
    }
}

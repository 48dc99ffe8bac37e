using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections;
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;


namespace VRSketch4
{
    public class TextNotes : MonoBehaviour
    {
        // At most this distance from the controller to the target to be able to grab something
        public const float SNAP_DISTANCE = 0.05f;

        /// <summary>
        /// The numeric values index both TEXT_COLORS and the O_InstancedEdgesBase components in
        /// GetComponents order, so No, Select and Delete must stay 0, 1 and 2.
        /// </summary>
        public enum Highlighted : byte { No, Select, Delete };

        public Transform textNotePrefab;
        public MeshRenderer dotPrefab;

        public O_Pointer loudspeakerInactive;
        public O_Pointer loudspeakerOnText;
        public Material loudspeakerHighlightMat;

        internal static Action text_notes_updated;
        private List<TextNoteDisplay> display;
        private bool pending;
        private bool colliders_up_to_date;
        private Timed.Time last_update;
        private float display_scale;


        private void Start()
        {
            /* configure O_InstancedEdgesBase components */
            var edges = GetComponents<O_InstancedEdgesBase>();
            // Components 1 and 2 match Highlighted.Select and Highlighted.Delete; component 0
            // draws unhighlighted leaders. At least three such components are required.
            edges[1].material = Selection.GetSelectedEdgeMaterial(Selection.SELECTION_COLOR);
            edges[2].material = Selection.GetSelectedEdgeMaterial(Selection.DELETE_COLOR);

            /* I think that lossyScale.y is a decent value to copy from the game object that
               appears in the scene.  The other parameters are computed for each TextNoteDisplay
               instance.  Look in _OrientTextNotes(). */
            display_scale = textNotePrefab.GetComponentInChildren<TextNoteDisplay>().transform.lossyScale.y;
        }

        public void ClearTextNotes()
        {
            // Disabling the edges hides them until _OrientTextNotes enables them again.
            if (display != null)
            {
                foreach (var edge in GetComponents<O_InstancedEdgesBase>())
                {
                    edge.StartAdding();
                    edge.enabled = false;
                }

                foreach (var d in display)
                    DestroyExtensions.DestroyGameObjectImmediate(d.mesh.transform.parent.gameObject);
                display = null;
            }
        }

        private bool ClearIfEmpty()
        {
            var geometry = SceneLoader.Get<Model>().geometry;
            // Also cleared when the text labels option is off.
            if (geometry == null || !geometry.any_text_note
                || !Dialog.SettingsRendering.GetOptionTextLabels())
            {
                ClearTextNotes();
                return true;
            }
            return false;
        }

        /* The game code should call this function every time the geometry may
           change.  This creates a GameObject for each TextNote.   It does so
           lazily. */
        public void UpdateTextNotes()
        {
            if (ClearIfEmpty())
                return;           /* no text notes currently */

            /* Otherwise, we need to update.  Be lazy: only do it when the scene is idle.
             * This is to avoid the GameObject.GetComponent operation taking 20 ms when
             * we call UpdateTextNotes() very often, e.g. after adding every edge. */
            if (!pending)
            {
                // At most one deferred update is queued, however many calls arrive before it runs.
                pending = true;
                SceneLoader.OneShotEvent(_UpdateTextNotesNow);
            }
        }

        private void _UpdateTextNotesNow()
        {
            pending = false;

            if (ClearIfEmpty())
                return;           /* no text notes currently */

            /* Avoid doing a GameObject.Instantiate while the action controls are suspended,
               e.g. while the user is editing the repeat vector of a group. */
            if (ToolBase.ControllersUpdateWasSuspended())
            {
                // Try again on a later event rather than instantiate now.
                pending = true;
                SceneLoader.OneShotEvent(_UpdateTextNotesNow);
                return;
            }

            var geometry = SceneLoader.Get<Model>().geometry;
            using (var ra = geometry.TryReadAccess())
            {
                if (ra == null)
                {
                    //This should rarely happen, but sometimes.
                    //When a read access can not be acquired, just try again.
                    UpdateTextNotes();
                    return;
                }

                int text_num = 0;
                var stack = new List<GroupGeometry> { ra.CurrentGroup() };

                while (stack.Count > 0)
                {
                    // Depth-first walk over the current group and all its descendants; text_num
                    // counts notes across all groups.
                    var g = stack.Pop();
                    stack.AddRange(g.children);
                    var all_text = g.gdef.cdef.text_definitions;
                    if (all_text == null || all_text.Count == 0)
                        continue;

                    if (display == null)
                        display = new List<TextNoteDisplay>();

                    foreach (var tdef in all_text)
                    {
                        var v1 = g.matrix.MultiplyPoint(tdef.v1);
                        var v2 = g.matrix.MultiplyPoint(tdef.v2);

                        /* Reuse an existing instance, or build a new one if needed */
                        TextNoteDisplay dpy;
                        // Instances are reused by traversal position, not by entity_id, so every
                        // field below must be reassigned.
                        if (text_num < display.Count)
                        {
                            dpy = display[text_num];
                        }
                        else
                        {
                            var go = Instantiate(textNotePrefab, transform);
                            go.localPosition = Vector3.zero;
                            go.localRotation = Quaternion.identity;
                            go.localScale = Vector3.one;
                            dpy = go.GetComponentInChildren<TextNoteDisplay>();
                            display.Add(dpy);
                        }

                        dpy.entity_id = tdef.entity_id;
                        dpy.mesh.text = tdef.text;
                        // A zero size makes ComputeMeshTextSize measure again for the new text.
                        dpy.text_size = Vector2.zero;   /* don't know it anymore */

                        dpy.d_textpivot = v2;
                        dpy.d_arrowend = v1;
                        dpy.style = tdef.style;
                        dpy.UpdateLeaderLength();
                        // Because local_x is always ±0.07, a sideextra of 0 forces the anchor
                        // branch on the first orientation, and it also marks the box collider as
                        // not ready yet.
                        dpy.sideextra = 0;  /* 0 initially to make the changed test in _OrientTextNotes work */
                        dpy.has_sound = tdef.has_sound;

                        var spheres = dpy.transform.parent.GetComponents<SphereCollider>();
                        // The prefab root must carry exactly two SphereColliders: the first for
                        // the text pivot, the second for the arrow end.
                        Debug.Assert(spheres.Length == 2);
                        spheres[0].center = dpy.textpivot;
                        spheres[1].center = dpy.arrowend;
                        // With Style.None there is no leader, so the arrow end cannot be grabbed.
                        spheres[1].enabled = dpy.style != TextDefinition.Style.None;

                        dpy.ActivateDot(dpy.style == TextDefinition.Style.Dot);
                        text_num++;
                    }
                }

                // Groups may exist whose text lists are all empty, so zero notes can remain even
                // when notes were reported.
                if ((text_num == 0))
                {
                    /* If we have zero text note in total, we act like ClearTextNotes().
                       This is so that the same edge UI (unattached) is reused again when
                       we add the first text note. */
                    ClearTextNotes();
                    return;
                }
                else
                {
                    /* Destroy un-needed TextNoteDisplay instances */
                    while (display.Count > text_num)
                        DestroyExtensions.DestroyGameObjectImmediate(display.Pop().mesh.transform.parent.gameObject);
                }
            }

            if (text_notes_updated != null)
                text_notes_updated();

            /* Now setup _OrientTextNotes() for future call  */
            _OrientTextNotes(controllers: null);
            // Registers the per-frame orientation callback; it removes itself once display is
            // null.
            SceneLoader.Get<ToolSelectionUI>().SetUpdateEvent(
                ToolSelectionUI.UpdateEventNum.TEXTNOTES, _OrientTextNotes);
        }

        public TextNoteDisplay GetTextNoteDisplayById(int id)
        {
            foreach (var d in display)
                if (d.entity_id == id)
                    return d;
            return null;
        }

        private void _OrientTextNotes(Controller[] controllers)
        {
            if (display == null)
            {
                /* Unregister this callback if we don't have any TextNoteDisplay so far */
                SceneLoader.Get<ToolSelectionUI>().SetUpdateEvent(
                    ToolSelectionUI.UpdateEventNum.TEXTNOTES, null);
                return;
            }

            var alledges = GetComponents<O_InstancedEdgesBase>();
            foreach (var edges in alledges)
            {
                // The edges are rebuilt from scratch on every call.
                edges.StartAdding();
                edges.enabled = true;
            }

            float elapsed = (float)(Timed.time - last_update);
            // Frame-rate independent smoothing weight: at 90 fps elapsed is about 0.011 s, giving
            // lerp ≈ 0.967, so each frame keeps most of the previous rotation; after one second
            // the old value weighs only about 0.05.
            float lerp = Mathf.Exp(elapsed * -3.0f);
            last_update = Timed.time;

            var parent = SceneLoader.Get<Model>().transform;
            var head_tr = Baroque.GetHeadTransform();
            // The viewpoint is moved 0.13 back along the gaze direction.
            var head = head_tr.position - 0.13f * head_tr.forward;
            var local_head = parent.InverseTransformPoint(head);

            // Dividing by the model's scale keeps the text at a constant world size when the model
            // is scaled.
            Vector3 scale = Vector3.one * (display_scale / parent.lossyScale.y);
            float arrow_max_length = 0.02f / parent.lossyScale.y;

            foreach (var dpy in display)
            {
                var global_ape = parent.TransformPoint(dpy.textpivot);
                var toward_pivot = new Vector2(global_ape.x - head.x, global_ape.z - head.z);

                Vector3 dir = dpy.textpivot - dpy.arrowend;
                var d_toward_pivot = parent.TransformVector(dir);
                // The leader direction rotated 90 degrees in the horizontal plane.
                var axis = new Vector2(-d_toward_pivot.z, d_toward_pivot.x);

                float side = Vector2.Dot(toward_pivot, axis);
                float dist = toward_pivot.magnitude;

                // Hysteresis: sideextra holds the side chosen last time (+0.07 or -0.07, or 0
                // before the first pass), so the threshold leans toward that side and a note near
                // the dividing line does not flip every frame. side / (dist * |axis|) is the sine
                // of the angle between the view and the leader.
                bool right_side = side > dpy.sideextra * dist * axis.magnitude; //used sideextra from previously iteration to enforce same side.
                float local_x = right_side ? -0.07f : (+0.07f);

                Vector2 size = ComputeMeshTextSize(dpy);
                float the_x = size.x * 5f / 1000 + 0f;
                float sin = the_x / dist;
                // Clamping at 0.9 caps the angle near 64 degrees. Example: a width of 100 gives
                // the_x = 0.5, and at dist 1 that is asin(0.5) = 30 degrees.
                if (sin > 0.9f) sin = 0.9f;   //avoid Asin(numerical err > 1)
                float angle = Mathf.Asin(sin);

                float y_rot = Mathf.Atan2(toward_pivot.x, toward_pivot.y);
                y_rot += right_side ? angle : -angle;
                y_rot *= (180.0f / Mathf.PI);

                var textpivot_tr = dpy.mesh.transform;
                if (local_x != dpy.sideextra)
                {
                    /* Change text anchor */
                    dpy.sideextra = local_x;
                    dpy.mesh.anchor = right_side ? TextAnchor.UpperLeft : TextAnchor.UpperRight;
                    dpy.mesh.alignment = right_side ? TextAlignment.Left : TextAlignment.Right;
                    // The anchor moved, so the box colliders must be recentred on the next ray
                    // cast.
                    colliders_up_to_date = false;
                }
                else
                {
                    /* Smoother animation; lerp for only one text is enough to make the text
                     * not more "jump around" (relatively) than other text notes. */
                    var prev_forward = textpivot_tr.forward;
                    float prev_rotation = Mathf.Atan2(prev_forward.x, prev_forward.z) * 180.0f / Mathf.PI;
                    // LerpAngle puts weight lerp on prev_rotation, so a larger lerp means slower
                    // turning.
                    y_rot = Mathf.LerpAngle(y_rot, prev_rotation, lerp);
                }

                var rotation = Quaternion.Euler(0, y_rot, 0);
                var delta = rotation * new Vector3(local_x, 0, 0);
                textpivot_tr.SetPositionAndRotation(
                    global_ape - delta * 1.6f + new Vector3(0, 0.045f, 0), rotation);
                textpivot_tr.localScale = scale;

                if (dpy.mesh.color != TEXT_COLORS[(byte)dpy.highlighted_index])
                    dpy.mesh.color = TEXT_COLORS[(byte)dpy.highlighted_index];

                var edges = alledges[(byte)dpy.highlighted_index];

                if (dpy.style != TextDefinition.Style.None || dpy.highlighted_index != Highlighted.No)
                    /* Extra edge from the dot of the text pivot to the location of the text pivot */
                    edges.Add(dpy.textpivot, dpy.textpivot - parent.InverseTransformVector(delta));

                if (dpy.style != TextDefinition.Style.None)
                {
                    edges.Add(dpy.arrowend, dpy.textpivot);

                    // Arrowhead length: half the leader, capped at 0.02 world units.
                    float first = Mathf.Min(0.5f * dpy.leaderlength, arrow_max_length);
                    if (dpy.style == TextDefinition.Style.Arrow)
                    {
                        var arrow_d = Vector3.Cross(dpy.arrowend - local_head, dir);
                        float magnitude = arrow_d.magnitude;
                        // When the leader points at the viewer, the cross product vanishes and no
                        // arrowhead is drawn.
                        if (magnitude > 0.00001f)
                        {
                            // The arrowhead's half-width is 0.3 times its length.
                            arrow_d *= first * 0.3f / magnitude;

                            Vector3 zero = dpy.arrowend + dir * (first / dpy.leaderlength);
                            edges.Add(dpy.arrowend, zero + arrow_d);
                            edges.Add(dpy.arrowend, zero - arrow_d);
                        }
                    }
                    else if (dpy.style == TextDefinition.Style.Dot)
                    {
                        var mr = dpy.dotMeshRenderer;
                        var mat = Selection.GetUnlitMaterial(TEXT_COLORS[(byte)dpy.highlighted_index]);
                        mr.sharedMaterial = mat;
                        var mr_tr = mr.transform;
                        mr_tr.localPosition = dpy.arrowend;
                        // Short leaders give a smaller dot, up to 1.4 times the text scale.
                        mr_tr.localScale = 1.4f * (first / arrow_max_length) * scale;
                    }
                }

                // A selected note always shows its loudspeaker, so sound can be attached.
                bool has_sound = dpy.has_sound || dpy.highlighted_index == Highlighted.Select;
                dpy.ActivateLoudspeaker(has_sound);
                if (has_sound)
                {
                    var tr = dpy.loudspeakerPointer.transform;
                    tr.SetPositionAndRotation(
                        global_ape - delta * 1.25f, rotation);
                    tr.localScale = Vector3.one * (1.2f / parent.lossyScale.y);
                }
            }
        }

        /// <summary>
        /// Same arrowhead geometry as _OrientTextNotes, but measured from the raw head position. A
        /// degenerate cross product returns the arrow end twice.
        /// </summary>
        public static void ComputeArrowEnd(Vector3 textpivot, Vector3 arrowend,
                                           out Vector3 p1, out Vector3 p2)
        {
            var parent = SceneLoader.Get<Model>().transform;
            var head = Baroque.GetHeadTransform().position;
            var local_head = parent.InverseTransformPoint(head);
            float arrow_max_length = 0.02f / parent.lossyScale.y;

            Vector3 dir = textpivot - arrowend;
            float length = dir.magnitude;
            float first = Mathf.Min(0.5f * length, arrow_max_length);

            var arrow_d = Vector3.Cross(arrowend - local_head, dir);
            float magnitude = arrow_d.magnitude;
            if (magnitude > 0.00001f)
            {
                arrow_d *= first * 0.3f / magnitude;

                Vector3 zero = arrowend + dir * (first / length);
                p1 = zero + arrow_d;
                p2 = zero - arrow_d;
            }
            else
            {
                p1 = arrowend;
                p2 = arrowend;
            }
        }

        private static Vector2 ComputeMeshTextSize(TextNoteDisplay dpy)
        {
            /* "We can get TextMesh's transform within the hierarchy to resize the MeshRenderer's bounds accordingly, but, as the code above shows, you will need to know the bounds of the original MeshRenderer. This can be done by using MeshFilter.mesh.bounds property."
             * from http://wiki.unity3d.com/index.php?title=TextMesh_with_background
             *
             * Actually, we don't get the real bounding box, but we get its size with another approach.  I haven't found a function to get the real bounding box, nor a way to do it ourselves in a simple way.  This version gives values that were already ok for us.
             */
            if (dpy.text_size.y == 0)
            {
                TextMesh mesh = dpy.mesh;
                int numLines = 1;
                int lineCount = 0;
                int maxLength = 0;
                int fontSize = mesh.fontSize;
                CharacterInfo characterInfo;

                var msg = mesh.text;
                for (int i = 0; i < msg.Length; i++)
                {
                    char c = msg[i];
                    if (c == '\n')
                    {
                        maxLength = Mathf.Max(lineCount, maxLength);
                        lineCount = 0;
                        numLines++;
                    }
                    else if (mesh.font.GetCharacterInfo(c, out characterInfo, fontSize))
                    {
                        lineCount += characterInfo.advance;
                    }
                }
                maxLength = Mathf.Max(lineCount, maxLength);

                // Example: advances summing to 200 with characterSize 0.5 give a width of 10.
                float width = maxLength * mesh.characterSize * .1f;
                float lineFactor = (float)mesh.font.lineHeight / (float)mesh.font.ascent;
                float height = numLines * mesh.lineSpacing * mesh.fontSize * lineFactor * .1f;
                dpy.text_size = new Vector2(width, height);
            }
            return dpy.text_size;
        }

        /* Call only when receiving a ray cast.
         * Returns true if SelectableMesh's colliders should be enabled.
         * (Several calls in a row return true of course.) */
        public bool EnableCollidersOnTextNotes()
        {
            if (display == null)
            {
                /* There is no SelectableMesh then; user shoudln't see this. */
                return false;
            }

            if (colliders_up_to_date)
                return true;

            colliders_up_to_date = true;

            foreach (var d in display)
            {
                var box = d.mesh.GetComponent<BoxCollider>();

                // A note that has not been oriented yet keeps the flag false, so the next ray cast
                // tries again.
                if (d.sideextra == 0)
                {
                    /* Not initialized yet; _OrientTextNotes() has not been called */
                    box.enabled = false;
                    colliders_up_to_date = false;
                    continue;
                }

                Vector2 size = ComputeMeshTextSize(d);
                // With sideextra < 0 the anchor is UpperLeft, so the text extends toward +x and
                // the box centre moves right; otherwise it moves left. The text always hangs down
                // from the anchor.
                box.center = new Vector3(
                    size.x * (d.sideextra < 0 ? 0.5f : -0.5f), size.y * -0.5f, 0);
                // The box is 1 unit deep and 5 units shorter than the measured height.
                box.size = new Vector3(size.x, size.y - 5, 1);
                box.enabled = true;
            }
            return true;
        }

        /* "Highlight" a text temporarily.  If for_erase, then it's red instead of yellow */
        public static void Highlight(TextNoteDisplay dpy, bool for_erase = false)
        {
            // A coroutine is started only when none is counting down; repeated calls just reset
            // the countdown to 2, so the highlight ends about two frames after the last call.
            int old_countdown = dpy.highlighted_countdown;
            dpy.highlighted_countdown = 2;
            dpy.highlighted_index = for_erase ? Highlighted.Delete : Highlighted.Select;

            /* Restore black color after an arbitrary delay. */
            /* It would be more correct to expose a function of the ray cast to do the
             * reverse action - remove black -, but it's simpler this way. */
            if (old_countdown <= 0)
                dpy.StartCoroutine(_RestoreBlackColor(dpy));
        }
        private static IEnumerator _RestoreBlackColor(TextNoteDisplay dpy)
        {
            // do-while: the countdown is decremented at least once, one frame later, even if
            // another call has already refreshed it.
            do
            {
                yield return null;
                dpy.highlighted_countdown--;
            } while (dpy.highlighted_countdown > 0);

            dpy.highlighted_index = Highlighted.No;
        }

        /// <summary>
        /// Order must match Highlighted: No, Select, Delete.
        /// </summary>
        private static Color[] TEXT_COLORS = new[] {
            Color.black,
            Selection.SELECTION_COLOR * 0.5625f,
            Color.Lerp(Selection.DELETE_COLOR, Color.red, 0.7f),
        };

    }
}

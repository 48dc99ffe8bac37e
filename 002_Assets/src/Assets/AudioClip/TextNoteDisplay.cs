/*
 * Holds a text note's placement, size and display state, and manages two optional objects created
 * under its parent: a dot and a loudspeaker pointer. The loudspeaker prefab depends on has_sound.
 * Its highlight depends on whether HighlightLoudspeaker was called for this frame or the previous
 * one, and it only changes when ActivateLoudspeaker runs again.
 */
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4
{
public class TextNoteDisplay : MonoBehaviour
{
    public TextMesh mesh;

    /// <summary>
    /// Double-precision positions are kept in d_arrowend and d_textpivot; the properties below
    /// convert them to float vectors.
    /// </summary>
    internal int entity_id;
    internal Vector3d d_arrowend, d_textpivot;
    internal TextDefinition.Style style;
    internal float leaderlength;
    internal float sideextra;
    internal Vector2 text_size;

    internal sbyte highlighted_countdown;
    internal TextNotes.Highlighted highlighted_index;
    internal bool has_sound;
    internal bool current_pointer_mouse_over;
    internal int mouse_over_end_frame;

    internal MeshRenderer dotMeshRenderer;
    internal O_Pointer loudspeakerPointer;

    static Material loudspeakerHighlightMat2;


    internal Vector3 arrowend { get { return (Vector3)d_arrowend; } }
    internal Vector3 textpivot { get { return (Vector3)d_textpivot; } }


    /// <summary>
    /// Distance from the text pivot to the arrow end.
    /// </summary>
    internal void UpdateLeaderLength()
    {
        leaderlength = Vector3.Distance(textpivot, arrowend);
    }

    /// <summary>
    /// Idempotent both ways: the dot is created only if missing and destroyed only if present.
    /// </summary>
    internal void ActivateDot(bool active)
    {
        if (!active)
        {
            if (dotMeshRenderer != null)
                dotMeshRenderer.gameObject.DestroyGameObject();
            dotMeshRenderer = null;
        }
        else
        {
            if (dotMeshRenderer == null)
                dotMeshRenderer = Instantiate(SceneLoader.Get<TextNotes>().dotPrefab, transform.parent);
        }
    }

    internal void ActivateLoudspeaker(bool with_loudspeaker)
    {
        if (!with_loudspeaker)
        {
            if (loudspeakerPointer != null)
                loudspeakerPointer.gameObject.DestroyGameObject();
            loudspeakerPointer = null;
        }
        else
        {
            O_Pointer prefab;
            if (!has_sound)
                prefab = SceneLoader.Get<TextNotes>().loudspeakerInactive;
            else
                prefab = SceneLoader.Get<TextNotes>().loudspeakerOnText;
            // True for the frame HighlightLoudspeaker was called in and the following one.
            bool mouse_over = Time.frameCount <= mouse_over_end_frame;

            if (loudspeakerPointer != null)
            {
                // Rebuilds the pointer only if the prefab kind (compared by overlay_id) or the
                // highlight state changed.
                if (loudspeakerPointer.overlay_id == prefab.overlay_id &&
                        current_pointer_mouse_over == mouse_over)
                    return;
                loudspeakerPointer.gameObject.DestroyGameObject();
            }
            loudspeakerPointer = Instantiate(prefab, transform.parent);
            current_pointer_mouse_over = mouse_over;
            if (mouse_over)
            {
                var highlightMat = SceneLoader.Get<TextNotes>().loudspeakerHighlightMat;
                var mr = loudspeakerPointer.GetComponentsInChildren<MeshRenderer>();
                // The sound variant has one renderer and gets the highlight as an extra material
                // on it. The silent variant has two renderers.
                if (has_sound)
                {
                    Debug.Assert(mr.Length == 1);
                    mr[0].sharedMaterials = new[] { mr[0].sharedMaterial, highlightMat };
                }
                else
                {
                    // A single copy of the highlight material is shared by all displays, with a
                    // render queue one higher, so the second part draws after the first.
                    Material mat2 = loudspeakerHighlightMat2;
                    if (mat2 == null)
                    {
                        mat2 = loudspeakerHighlightMat2 = new Material(highlightMat);
                        mat2.renderQueue++;
                    }

                    //https://forum.unity.com/threads/different-rendering-order-of-parts-of-a-mesh.233797/
                    Debug.Assert(mr.Length == 2);
                    mr[0].sharedMaterial = highlightMat;
                    mr[1].sharedMaterial = mat2;
                }
            }
        }
    }

    public void HighlightLoudspeaker(bool only_if_present)
    {
        // With only_if_present, notes without sound are never highlighted.
        if (only_if_present && !has_sound)
            return;

        /* update 'current_pointer_mouse_over' with a one-frame delay to
           reduce flickering (i.e. forget the highlight for one frame
           longer than the pointer) */
        mouse_over_end_frame = Time.frameCount + 1;
    }
}


}

// Stand-in for BaroqueUI.KeyboardVRInput (the maker's VR UI library, written from its callers): the selection
// bounds (start, end) of an input field edited with the VR keyboard, kept in the field's selection positions.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BaroqueUI
{
    public class KeyboardVRInput : MonoBehaviour
    {
        public static void GetBounds(InputField input_field, out int start, out int end)
        {
            int a = input_field.selectionAnchorPosition, f = input_field.selectionFocusPosition;
            int len = input_field.text == null ? 0 : input_field.text.Length;
            start = Math.Clamp(Math.Min(a, f), 0, len);
            end = Math.Clamp(Math.Max(a, f), 0, len);
        }

        public static void SetBounds(InputField input_field, int start, int end)
        {
            input_field.selectionAnchorPosition = start;
            input_field.selectionFocusPosition = end;
        }
    }
}

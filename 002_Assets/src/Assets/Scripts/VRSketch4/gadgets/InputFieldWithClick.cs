/*
 * Runs the optional onClick callback after the standard InputField click handling, so code can
 * react to clicks on the field.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

namespace VRSketch4.Dialog
{
    /* This subclass permits us to detect mouse clicks.
     */
    public class InputFieldWithClick : InputField
    {
        public UnityAction onClick { get; set; }

        public override void OnPointerClick(PointerEventData eventData)
        {
            base.OnPointerClick(eventData);
            if (onClick != null)
                onClick();
        }
    }
}

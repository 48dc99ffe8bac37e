/*
 * Runs a popup colour picker in which four RGBA sliders and a colour wheel edit one shared `color`
 * field, each control pushing its value to the other whenever it changes. OpenColorDialog opens
 * the dialog and stores the caller's callbacks, and Start then copies the starting colour into
 * both controls. Every edit passes through SetNewColor, which reports the live colour through
 * changing_color and arms changed_color as the canvas mouse-up callback. OK passes the colour to
 * accept_color only when it differs from the original, and disabling the dialog reverts to the
 * original colour.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    public class ColorDialog : MonoBehaviour
    {
        public Color color;
        public Color originalColor;
        public Text titleText;
        public Slider sliderR, sliderG, sliderB, sliderA;
        public ColorWheel colorWheel;

        /// <summary>
        /// Set while the sliders are written from code, so that ColorChangedFromSliders (if the
        /// sliders' callbacks reach it) does not treat those writes as user edits.
        /// </summary>
        bool rec_change = false;
        Action<Color> accept_color;
        Action<Color> changing_color;
        Action changed_color;
        PopupDialogCanvas pdc;

        public static void OpenColorDialog(Controller ctrl, string title, Color color, Action<Color> accept_color,
                                           Action<Color> changing_color = null, Action changed_color = null,
                                           Transform in_front_of = null)
        {
            // The dialog object returned here has not run Start yet, so pdc and the controls are
            // filled in later, from the colour stored below.
            var dialog = PopupDialogsContainer.OpenDialog<ColorDialog>(ctrl, 0.011f, in_front_of);
            dialog.titleText.text = title;
            dialog.color = color;
            dialog.originalColor = color;
            dialog.accept_color = accept_color;
            dialog.changing_color = changing_color;
            dialog.changed_color = changed_color;
        }

        private void Start()
        {
            pdc = GetComponentInChildren<PopupDialogCanvas>();
            ColorUpdateSliders();
            ColorUpdateWheel();
        }

        void SetNewColor(Color new_color)
        {
            // Equal colours are skipped, so rewriting the sliders with an unchanged value produces
            // no callback.
            if (color == new_color)
                return;
            color = new_color;
            if (changing_color != null)
                changing_color(new_color);
            // Arms changed_color on the canvas; ClickButtonOk and OnDisable invoke it and then
            // clear it.
            pdc.callback_mouse_up = changed_color;
        }

        void ColorUpdateSliders()
        {
            rec_change = true;
            sliderR.value = color.r;
            sliderG.value = color.g;
            sliderB.value = color.b;
            sliderA.value = color.a;
            rec_change = false;
            ColorUpdateSlidersBkgnd();
        }

        void ColorUpdateSlidersBkgnd()
        {
            sliderR.fillRect.GetComponent<Image>().color = new Color(color.r, 0, 0);
            sliderG.fillRect.GetComponent<Image>().color = new Color(0, color.g, 0);
            sliderB.fillRect.GetComponent<Image>().color = new Color(0, 0, color.b);
            sliderA.fillRect.GetComponent<Image>().color = new Color(1, 1, 1, color.a);
        }

        void ColorUpdateWheel()
        {
            // The wheel has no alpha, so it is given alpha 1; ColorChangedFromWheel restores alpha
            // from color.a.
            colorWheel.vrColorPicker.SetGammaColor(color.CustomizeAlpha(1));
        }

        public void ColorChangedFromSliders(float ignored)
        {
            if (rec_change)
                return;

            SetNewColor(new Color(sliderR.value, sliderG.value,
                                         sliderB.value, sliderA.value));
            ColorUpdateSlidersBkgnd();
            ColorUpdateWheel();
        }

        public void ColorChangedFromWheel()
        {
            // Keeps the current alpha: with color.a 0.4, the wheel's RGB comes back with alpha
            // 0.4.
            SetNewColor(colorWheel.vrColorPicker.GetGammaColor().CustomizeAlpha(color.a));
            ColorUpdateSliders();
        }

        public void ClickButtonOk()
        {
            // Cleared first, so that the revert in OnDisable (if closing disables this component)
            // is not reported through changing_color.
            changing_color = null;
            if (pdc.callback_mouse_up != null)
                pdc.callback_mouse_up();
            pdc.callback_mouse_up = null;
            if (color != originalColor)
                accept_color(color);
            GetComponent<PopupDialog>().DoCloseDialog();
        }

        private void OnDisable()
        {
            /* The user can press "Escape" to cancel using the keyboard hardware.
             * Use this as another way to cancel.
             */
            if (pdc != null)
            {
                // pdc is set only after Start has run, so a dialog that was disabled before Start
                // skips the revert.
                SetNewColor(originalColor);
                if (pdc.callback_mouse_up != null)
                    pdc.callback_mouse_up();
                pdc.callback_mouse_up = null;
            }
        }
    }
}

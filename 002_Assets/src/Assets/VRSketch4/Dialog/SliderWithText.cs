/*
 * Keeps a slider's decorations in step with it, in play and in the editor, through
 * ExecuteInEditMode and OnDrawGizmos. It places a marker at defaultValue along the track and
 * colours the label and signs by the slider's interactable state. The fill image is shown only
 * while the slider is interactable.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    [ExecuteInEditMode]
    public class SliderWithText : MonoBehaviour
    {
        public float defaultValue;
        public Slider slider;
        public Image fillImage;
        public Text labelText, plusText, minusText;
        public Color textColor, disabledColor;
        public RectTransform defaultRtr;

        public float value { get { return slider.value; } set { slider.value = value; } }
        public Slider.SliderEvent onValueChanged { get { return slider.onValueChanged; } set { slider.onValueChanged = value; } }

        void Reset()
        {
            textColor = new Color(0.196f, 0.196f, 0.196f);
            disabledColor = new Color(0.196f, 0.196f, 0.196f, 0.6f);
        }

        void OnDrawGizmos()
        {
            UpdateSubcomponents();
        }

        public void UpdateSubcomponents()
        {
            // Maps defaultValue to a fraction of the range: min 0, max 10 and default 2.5 give
            // anchors at 0.25. An empty or inverted range puts the marker in the middle.
            float fraction = slider.maxValue > slider.minValue ? (defaultValue - slider.minValue) / (slider.maxValue - slider.minValue) : 0.5f;
            defaultRtr.anchorMin = new Vector2(fraction, 0f);
            defaultRtr.anchorMax = new Vector2(fraction, 1f);
            var enable = slider.interactable;
            var color = enable ? textColor : disabledColor;
            if (labelText != null) labelText.color = color;
            if (plusText != null) plusText.color = color;
            if (minusText != null) minusText.color = color;
            fillImage.enabled = enable;
        }

        void Start()
        {
            UpdateSubcomponents();
        }
    }
}

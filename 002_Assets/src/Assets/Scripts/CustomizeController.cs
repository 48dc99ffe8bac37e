using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;


namespace VRSketch4
{
    /* The look of the player's own controllers: their colour (the colour of the player's name
     * in multiplayer) and what their touchpad shows, which ToolBase.IsCurrentlyTracking()
     * decides each frame once a model is loaded (StartCustomizing).
     */
    public class CustomizeController : MonoBehaviour
    {
        /* values of 0x01000000 and more are a colour 0x01BBGGRR that the touchpad shows (T_Note) */
        public enum ETouchpadHighlight : uint
        {
            Plain,
            MenuIcon,
            MenuIconLeftRight,
            Cancel,
            AlmostHiddenController,
        }

        public Color defaultControllersColor = Color.white;

        public string MyUserName { get; private set; }

        bool customizing;
        Color? controllers_color;
        readonly Dictionary<Controller, ETouchpadHighlight> highlights = new Dictionary<Controller, ETouchpadHighlight>();


        public void StartCustomizing()
        {
            customizing = true;
            ResetTouchpadHighlights();
        }

        /* forget what is shown, so that the next frame shows it again */
        public void ResetTouchpadHighlights()
        {
            highlights.Clear();
        }

        public Color GetControllersColor()
        {
            return controllers_color ?? defaultControllersColor;
        }

        public void SetControllersColor(Color color, string user_name)
        {
            controllers_color = color;
            MyUserName = user_name;
            ResetTouchpadHighlights();
        }

        void Update()
        {
            if (!customizing)
                return;
            foreach (var ctrl in Baroque.GetControllers())
            {
                if (ctrl == null)
                    continue;
                var h = ToolBase.IsCurrentlyTracking(ctrl);
                if (highlights.TryGetValue(ctrl, out var prev) && prev == h)
                    continue;
                highlights[ctrl] = h;
                ApplyHighlight(ctrl, h);
            }
        }

        /* the controller's renderers take the controllers' colour, or the touchpad's colour,
           and are hidden while a modal dialog suspends the tools */
        void ApplyHighlight(Controller ctrl, ETouchpadHighlight h)
        {
            Color color = (uint)h >= 0x01000000 ? (Color)new Color32((byte)(uint)h, (byte)((uint)h >> 8), (byte)((uint)h >> 16), 255)
                                               : GetControllersColor();
            foreach (var rend in ctrl.GetComponentsInChildren<MeshRenderer>(true))
            {
                rend.enabled = h != ETouchpadHighlight.AlmostHiddenController;
                if (rend.sharedMaterial != null)
                    rend.material.color = color;
            }
        }
    }
}

using System;

namespace VRSketch4
{
    /* The 'material_def' of a "material" command (Materials.ImportMaterial): the material's
     * display name, its color (0x00BBGGRR, see QCommand.ColRGB) and alpha, and for a textured
     * material the texture's size in inches (width > 0 means textured) and in pixels. */
    [Serializable]
    public class QMaterialDef
    {
        public string display_name;
        public uint color;
        public float alpha = 1.0f;
        public double width, height;
        public int pixel_width, pixel_height;

        /* The texture is 'pixel_width' x 'pixel_height' pixels; unless a size in inches was
         * given, one texture tile covers one metre of width. */
        public void SetTextured(int pixel_width, int pixel_height)
        {
            this.pixel_width = pixel_width;
            this.pixel_height = pixel_height;
            if (width <= 0 || height <= 0)
            {
                width = 1.0 / 0.0254;
                height = width * pixel_height / pixel_width;
            }
        }
    }
}

using System;
using UnityEngine;


namespace VRSketch4
{
    /* A material of the model, as the desktop side defines it (name, colour, texture size), with the
     * HugeSketch materials that draw its front and back sides.  Replacing those goes through
     * SetHSMaterial(), which records in the Materials' updates what the HugeSketch must redo. */
    public class SourceMaterial
    {
        public string name = "";
        public string display_name;
        public Color color;
        public bool is_default_material;
        public bool has_texture;
        public bool transparency_in_texture;
        public bool for_image;
        public string external_file_name;       // a texture from a local file, not from the model
        public int usage_count;                 // faces using it in the last load

        public float width_inches, height_inches;
        public double width_meters, height_meters;
        public int _pixels_width, _pixels_height;

        public HugeSketch.HSMaterial _hs_material;          // front side (and back, unless _hs_back_material)
        public HugeSketch.HSMaterial _hs_back_material;
        public Texture2D _must_free_tex;

        public Texture CurrentTexture => _hs_material?.texture?.texture;

        public bool IsFullyOpaque => _hs_material != null ? !_hs_material.IsTransparent
                                                          : !transparency_in_texture && color.a >= 0.99f;

        public HugeSketch.HSMaterial GetHSMaterial(bool front_side)
        {
            return front_side || _hs_back_material == null ? _hs_material : _hs_back_material;
        }

        /* the texture this material owns; the previous one is destroyed */
        public void SetMustFreeTex(Texture2D tex)
        {
            if (_must_free_tex != null && _must_free_tex != tex)
                UnityEngine.Object.Destroy(_must_free_tex);
            _must_free_tex = tex;
        }

        public void SetHSMaterial(HugeSketch.HSMaterial front, HugeSketch.HSMaterial back,
                                  Materials._MaterialUpdates matupdates = null)
        {
            Replace(ref _hs_material, front, matupdates);
            Replace(ref _hs_back_material, back, matupdates);
        }

        static void Replace(ref HugeSketch.HSMaterial slot, HugeSketch.HSMaterial new_hsmat,
                            Materials._MaterialUpdates matupdates)
        {
            var old = slot;
            if (old == new_hsmat)
                return;
            if (old != null && new_hsmat != null && old.TryUpdateWith(new_hsmat))
            {
                /* same kind of material, only the colour changed: the faces keep it */
                if (matupdates != null)
                    matupdates.updated_in_place = true;
                return;
            }
            slot = new_hsmat;
            if (old != null && matupdates != null)
            {
                /* the faces drawn with 'old' must be rebuilt with the new material */
                matupdates.old_materials.Add(old);
                matupdates.must_walk |= new_hsmat != null;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;


namespace VRSketch4
{
    /* Copies of a base material, one per colour, made once and kept.  The copy is made by 'builder',
     * or by setting the colour on a copy of the base material. */
    public class MaterialCache
    {
        public delegate Material Builder(Material base_material, Color color);

        readonly Material base_material;
        readonly Builder builder;
        /// <summary>
        /// Keyed by exact Color values, so colours that differ only by rounding get separate
        /// materials.
        /// </summary>
        readonly Dictionary<Color, Material> cache = new Dictionary<Color, Material>();

        public MaterialCache(Material base_material, Builder builder = null)
        {
            this.base_material = base_material;
            this.builder = builder ?? BuildColorMaterial;
        }

        public Material Get(Color color)
        {
            Material mat;
            // A cached material that has been destroyed compares equal to null under Unity's ==,
            // so it is built again instead of being returned.
            if (!cache.TryGetValue(color, out mat) || mat == null)
                cache[color] = mat = builder(base_material, color);
            return mat;
        }

        static Material BuildColorMaterial(Material base_material, Color color)
        {
            return new Material(base_material) { color = color };
        }

        /* a see-through tint of the colour: the base material's own alpha, times the colour's */
        public static Material BuildAlphaMaterial(Material base_material, Color color)
        {
            // For example, base alpha 0.5 and colour alpha 0.8 give alpha 0.4.
            color.a *= base_material.color.a;
            return BuildColorMaterial(base_material, color);
        }

        /* an outline in the colour, brightened so that it stands out from the same colour's tint */
        public static Material BuildHighlightMaterial(Material base_material, Color color)
        {
            // Halfway to white: red (1,0,0) becomes (1,0.5,0.5), and it is always opaque whatever
            // the input alpha.
            Color bright = Color.Lerp(color, Color.white, 0.5f);
            bright.a = 1f;
            return BuildColorMaterial(base_material, bright);
        }
    }
}

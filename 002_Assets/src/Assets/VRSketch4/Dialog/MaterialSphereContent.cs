/*
 * Lists the current model's materials as the home page of spheres. It skips null entries and those
 * flagged for_image. A map from each listed material to its page position lets the selected one be
 * highlighted.
 */
using System.Collections.Generic;
using UnityEngine;


namespace VRSketch4.Dialog
{
    public class MaterialSphereContent : MaterialBaseContent
    {
        Dictionary<SourceMaterial, int> model_srcmats = new Dictionary<SourceMaterial, int>();

        protected override SourceMaterial[] PageFetchMats()
        {
            var all_srcmats = materials.GetAllModelMaterials();
            var acc = new List<SourceMaterial>();

            // The map is rebuilt on every fetch so its indexes match the returned array; [a, null,
            // b] gives a→0 and b→1.
            model_srcmats.Clear();
            for (int i = 0; i < all_srcmats.Length; i++)
            {
                if (all_srcmats[i] == null)
                    continue;
                if (all_srcmats[i].for_image)
                    continue;
                model_srcmats[all_srcmats[i]] = acc.Count;
                acc.Add(all_srcmats[i]);
            }
            return acc.ToArray();
        }

        protected override void GetMaterialThumbnail(SourceMaterial srcmat,
                                                     out Color color,
                                                     out Texture texture)
        {
            // A near-transparent material gets an almost invisible grey swatch. A textured one
            // with a loaded texture shows it untinted. Otherwise the plain color is shown.
            if (srcmat.color.a < 0.005f)
            {
                color = new Color(0.5f, 0.5f, 0.5f, 0.005f);
                texture = null;
            }
            else if (srcmat.has_texture && srcmat._must_free_tex != null)
            {
                color = Color.white;
                texture = srcmat._must_free_tex;
            }
            else
            {
                color = srcmat.color;
                texture = null;
            }
        }

        protected override int PageCurrentIndex()
        {
            var selected = materials.GetSelectedMaterial();
            // Returns -1 when the selection is not on this page, for example an image material.
            if (!model_srcmats.TryGetValue(selected, out int result))
                return -1;
            else
                return result;
        }
    }
}

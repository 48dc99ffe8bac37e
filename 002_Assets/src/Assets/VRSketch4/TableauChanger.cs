/*
 * Switches the scene between a warehouse tableau and an outside tableau. Objects with a
 * TableauChanger stay active only when their flag selection includes the current tableau, and each
 * switch then refreshes shadows, the settings page and the light probes. Probes are swapped at
 * runtime: the baked indoor coefficients are copied on the first switch and restored for the
 * warehouse, while outside every probe gets one fixed set of coefficients and the main light gets
 * a fixed gray.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Valve.VR;
using BaroqueUI;
using Debug = UnityEngine.Debug;


namespace VRSketch4
{
    public class EnumFlagsAttribute : PropertyAttribute { }


    public class TableauChanger : MonoBehaviour
    {
        [Flags]
        public enum Tableau
        {
            Warehouse = 1 << 0,
            Outside = 1 << 1,
        }

        /// <summary>
        /// A changer may belong to both tableaux; a selection of 0 matches neither, so it is hidden
        /// on every switch.
        /// </summary>
        [EnumFlags]
        public Tableau tableauxSelection = 0;

        /// <summary>
        /// Starts at 0, which matches neither flag, so the first UpdateTableau call always applies.
        /// </summary>
        public static Tableau currentTableau { get; private set; }


        public static void UpdateTableau(Tableau new_tableau)
        {
            // Asking for the current tableau is a no-op, and nothing is refreshed.
            if (new_tableau != currentTableau)
            {
                foreach (TableauChanger changer in FindTableauChangers())
                    changer.gameObject.SetActive((changer.tableauxSelection & new_tableau) != 0);
                currentTableau = new_tableau;

                Model.SetShadowProjectionMode();
                if (new_tableau != TableauChanger.Tableau.Warehouse)
                    DrawMeshCamera.EnsureDrawMeshesRunning();

                Dialog.SettingsDialog.RefreshCurrentPage();
                CustomWarehouse.ComputeVSMShadow();
                UpdateLightProbes(new_tableau != Tableau.Warehouse);
            }
        }

        const float OUTDOOR_LIGHT_COLOR = 0.71f;
        static Color indoor_light_color;
        /// <summary>
        /// The same nine values are written to all three color channels, so the outdoor ambient
        /// light is uncolored.
        /// </summary>
        static readonly float[] OUTDOOR_SH_COEFFS = new float[]
            {0.61497182f, 0.22105999f, -0.00899634f, -0.00051993613f, -0.0005230813f, -0.01009413f, 0.00479675f, 0.0051411791f, 0.0130944f};
        /// <summary>
        /// Null until the first UpdateLightProbes call, which fills it with 27 floats per baked
        /// probe, channel by channel, before anything is overwritten, even if that first switch
        /// goes outside.
        /// </summary>
        static float[] indoor_sh_coeffs;

        static void UpdateLightProbes(bool outside)
        {
            /* There is a way in Unity to choose a different set of light probes
               depending on the scene.  But we want it to appear dynamically
               when switching between inside (warehouse) and outside
            */
            var baked_probes = LightmapSettings.lightProbes.bakedProbes;  // readonly.  It seems that it must
            // at least contain something, but it doesn't have to agree with the arrays below---which luckily doesn't
            // seem to cause a problem.  However, it used to be a problem with ProBuilder_Warehouse_16 (when
            // the file was conceivably out of date?), so we can't be 100% sure.
            SphericalHarmonicsL2[] probes;
            Color light_color;

            if (indoor_sh_coeffs == null)
            {
                indoor_light_color = HugeSketch.GetMainLight().color;
                // 27 is 3 color channels times 9 L2 coefficients.
                indoor_sh_coeffs = new float[baked_probes.Length * 27];
                int index = 0;
                foreach (var probe in baked_probes)
                    for (int j = 0; j < 3; j++)
                        for (int k = 0; k < 9; k++)
                            indoor_sh_coeffs[index++] = probe[j, k];
                Debug.Assert(index == indoor_sh_coeffs.Length);
            }

            probes = new SphericalHarmonicsL2[baked_probes.Length];

            if (outside)
            {
                light_color = new Color(OUTDOOR_LIGHT_COLOR, OUTDOOR_LIGHT_COLOR, OUTDOOR_LIGHT_COLOR);

                for (int i = 0; i < probes.Length; i++)
                {
                    for (int j = 0; j < 3; j++)
                        for (int k = 0; k < 9; k++)
                            probes[i][j, k] = OUTDOOR_SH_COEFFS[k];
                }
            }
            else
            {
                light_color = indoor_light_color;
                int index = 0;
                for (int i = 0; i < probes.Length; i++)
                {
                    for (int j = 0; j < 3; j++)
                        for (int k = 0; k < 9; k++)
                            probes[i][j, k] = indoor_sh_coeffs[index++];
                }
            }
            // A failure here is logged, and the HugeSketch refresh below still runs.
            try
            {
                LightmapSettings.lightProbes.bakedProbes = probes;
                HugeSketch.GetMainLight().color = light_color;
            }
            catch (Exception t)
            {
                Debug.LogException(t);
            }

            // also update the HugeSketch light probes
            Geometry geometry = SceneLoader.Get<Model>().geometry;
            if (geometry != null)
            {
                foreach (HugeSketch hs in geometry.large_sketches)
                    hs.LightProbesUpdated();
            }
        }

        /// <summary>
        /// Searches only root objects and their direct children across all loaded scenes, so a
        /// TableauChanger deeper in a hierarchy is not switched.
        /// </summary>
        static IEnumerable<TableauChanger> FindTableauChangers()
        {
            foreach (var go in Baroque.GetRootGameObjectsAllScenes())
            {
                TableauChanger sc = go.GetComponent<TableauChanger>();
                if (sc != null)
                    yield return sc;

                foreach (Transform child_tr in go.transform.GetChildren())
                {
                    sc = child_tr.GetComponent<TableauChanger>();
                    if (sc != null)
                        yield return sc;
                }
            }
        }
    }
}

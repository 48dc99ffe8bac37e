/*
 * Shows the .skm files of one directory as a page of materials. PageFetchMats makes a temporary
 * SourceMaterial for each file and caches it statically by path, so revisiting a page reuses it.
 * Files not yet cached are queued for thumbnail loading through the ISkmReader that the dialog
 * assigns. The LoadSkmFiles coroutine then polls each PendingLoading, whose bytes are filled by
 * another thread or a network reply, and turns them into textures. Two static fields let a model
 * material stand in for the skm material it came from when finding the selected index.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


namespace VRSketch4.Dialog
{
    public class MaterialSkmContent : MaterialBaseContent
    {
        public Material skmLoadingMat;

        static Dictionary<string, SourceMaterial> loaded_cache = new Dictionary<string, SourceMaterial>();
        internal List<string> skmFiles;
        internal ISkmReader skm_reader;

        public static void ClearCache()
        {
            loaded_cache.Clear();
        }

        /// <summary>
        /// Drops everything up to the last '/' or '\\', then the extension, so "dir\\wood.skm"
        /// gives "wood". A dot at index 0 is kept, so ".skm" stays ".skm".
        /// </summary>
        static string GetFileNameWithoutExt(string filepath)
        {
            int index = filepath.LastIndexOf('/');
            int index2 = filepath.LastIndexOf('\\');
            if (index2 > index)
                index = index2;

            var result = filepath.Substring(index + 1);
            index = result.LastIndexOf('.');
            if (index > 0)
                result = result.Substring(0, index);
            return result;
        }

        protected override SourceMaterial[] PageFetchMats()
        {
            var pending = new List<PendingLoading>();

            var result = new SourceMaterial[skmFiles.Count];
            for (int i = 0; i < result.Length; i++)
            {
                var filepath = skmFiles[i];
                // On a cache miss, the new material is cached before its thumbnail exists, so
                // later pages reuse it and do not queue it again.
                if (!loaded_cache.TryGetValue(filepath, out SourceMaterial srcmat))
                {
                    var folder = GetFileNameWithoutExt(filepath);
                    srcmat = materials.BuildTemporaryMaterialFromTexture(folder, filepath);
                    loaded_cache[filepath] = srcmat;
                    pending.Add(new PendingLoading { filepath = filepath, srcmat = srcmat });
                }
                result[i] = srcmat;
            }
            // The loading coroutine starts only when this call created new entries.
            if (pending.Count > 0)
                StartCoroutine(LoadSkmFiles(pending));
            return result;
        }

        protected override void GetMaterialThumbnail(SourceMaterial srcmat,
                                                     out Color color,
                                                     out Texture texture)
        {
            color = Color.white;
            texture = srcmat._must_free_tex;
            // Until a thumbnail texture is set, the placeholder material's color and texture are
            // shown.
            if (texture == null)
            {
                color = skmLoadingMat.color;
                texture = skmLoadingMat.mainTexture;
            }
        }

        public class PendingLoading
        {
            internal string filepath;
            internal SourceMaterial srcmat;
            internal byte[] bytes;
        }

        IEnumerator LoadSkmFiles(List<PendingLoading> pending)
        {
            /* Asynchronously create textures for the materials.  This is slow
             * because we use ICSharpCode.SharpZipLib to read inside the zip to
             * extract the thumbnail.  The root issue is that we cannot use
             * System.IO.Compression.ZipArchive for now because it does not
             * exist in Unity's .NET 4 support; and we need DLLs to be plugins
             * to solve SSL problems.
             */
            skm_reader.TriggerLoadThumbnails(pending);
            // Yields once so the reader's work can start before polling begins.
            yield return null;

            // Entries are handled strictly in order: the loop waits on entry i even if later ones
            // are ready. speedup allows four textures per frame before yielding, so six ready
            // entries take four in one frame and two in the next.
            int i = 0, speedup = 0;
            while (i < pending.Count)
            {
                var pend = pending[i];
                byte[] bytes;
                lock (pend) { bytes = pend.bytes; }
                if (bytes != null)
                {
                    // Clears the references so the raw bytes can be collected once the texture is
                    // built.
                    pend.bytes = null;
                    Texture2D tex = new Texture2D(1, 1);
                    tex.LoadImage(bytes);
                    bytes = null;
                    pend.srcmat.SetMustFreeTex(tex);
                    PageUpdateMat(pend.srcmat);
                    i++;
                    if (++speedup < 4)
                        continue;
                }
                yield return null;
                speedup = 0;
            }
        }

        protected override int PageCurrentIndex()
        {
            var selected = materials.GetSelectedMaterial();
            // If the selection is the model material registered by SkmMaterialStillSelected, it
            // maps back to its skm material for highlighting. Any other selection clears that
            // pair.
            if (selected == hack_mat_in_model)
                selected = hack_mat_skm;
            else
            {
                hack_mat_skm = null;
                hack_mat_in_model = null;
            }
            if (srcmats_dict.TryGetValue(selected, out int result))
                return result;
            else
                return -1;
        }

        static SourceMaterial hack_mat_in_model;
        static SourceMaterial hack_mat_skm;

        /// <summary>
        /// Clears the pair so a stale mapping does not survive the page being hidden.
        /// </summary>
        private void OnDisable()
        {
            hack_mat_skm = null;
            hack_mat_in_model = null;
        }

        public static void SkmMaterialStillSelected(SourceMaterial mat_in_model, SourceMaterial mat_skm)
        {
            hack_mat_in_model = mat_in_model;
            hack_mat_skm = mat_skm;
        }
    }
}

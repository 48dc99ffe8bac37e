/*
 * Saves the model's visible large sketches into a binary file and later rebuilds them as a
 * replacement for the standard studio geometry. DumpNew writes to the ".new" file: two signature
 * ints, a space-padded JSON header, then texture and piece blocks, and finally rewrites the header
 * in place with the real piece count. ConfirmNewFile moves the new file onto the ".dat" name.
 * Reload reads either file, instantiates the prefab under the static geometry, builds one mesh
 * object per piece, hides the studio and fixes the sun direction. Static fields hold the current
 * instance, meshes and light direction, so Initialize must run before Reload.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Text;

namespace VRSketch4
{
    /// <summary>
    /// The asset only supplies the prefab, materials and depth shader; the static methods fetch it
    /// through SceneLoader.Get&lt;CustomWarehouse&gt;() whenever they need these references.
    /// </summary>
    [CreateAssetMenu(fileName = "CustomWarehouse.asset", menuName = "VRSketch/CustomWarehouse", order = 999)]
    public class CustomWarehouse : ScriptableObject
    {
        /// <summary>
        /// The four materials are shared by every piece that uses them; per-piece colour, texture
        /// and z-shift go into a MaterialPropertyBlock instead.
        /// </summary>
        public GameObject customWarehousePrefab;
        public Material fadingPolygonMatQ;
        public Material transparentPolygonMatQ;
        public Material shiftableMatQ;
        public Material shiftableNoTexMat;
        public Shader customDepthShader;

        /// <summary>
        /// Pieces are put on this layer, and the shadow camera culls to this layer alone, so the
        /// custom shadow pass draws nothing but the pieces.
        /// </summary>
        private const int CUSTOM_WAREHOUSE_MESH_LAYER = 19;

        /// <summary>
        /// Meshes created by Reload; the piece objects only point at them through sharedMesh, so
        /// they are destroyed separately by ResetStandardWarehouse.
        /// </summary>
        private static List<Mesh> _custom_meshes;
        private static GameObject static_geometry;
        private static GameObject studio;
        private static GameObject custom_warehouse;
        /// <summary>
        /// Set by Reload from the header's light vector and reused by ComputeVSMShadow for the
        /// shadow rotation.
        /// </summary>
        private static Quaternion light_direction;

        /// <summary>
        /// True only after a Reload has completed fully, and until ResetStandardWarehouse runs.
        /// </summary>
        public static bool HasGotCustomWarehouse => custom_warehouse != null;

        /// <summary>
        /// Caches the static geometry root and its "Studio" child so the studio can later be hidden
        /// and shown again.
        /// </summary>
        public static GameObject Initialize()
        {
            static_geometry = SceneLoader.FindObjectByName("Static Geometry");
            studio = static_geometry.transform.Find("Studio").gameObject;
            return static_geometry;
        }

        /// <summary>
        /// Destroys every element, then clears the caller's variable through ref, so a second call
        /// on the same field does nothing.
        /// </summary>
        private static void FreeList<T>(ref List<T> objlist) where T : UnityEngine.Object
        {
            if (objlist != null)
            {
                foreach (var c in objlist)
                    UnityEngine.Object.Destroy(c);
                objlist = null;
            }
        }

        /// <summary>
        /// Restores the studio and the free sun direction (null) only when a custom instance
        /// exists, but frees the mesh list in every case, including meshes left behind by a Reload
        /// that failed part-way.
        /// </summary>
        public static void ResetStandardWarehouse()
        {
            if (custom_warehouse != null)
            {
                custom_warehouse.DestroyGameObjectImmediate();
                custom_warehouse = null;
                SceneLoader.Get<Model>().SetCurrentFixedSunDirection(null);
                studio.SetActive(true);
            }

            FreeList(ref _custom_meshes);
        }

        /// <summary>
        /// Only a stored value whose first character is '1' triggers a reload of the ".dat" file;
        /// an empty string or "0" skips it. A failed reload is logged as a warning and falls
        /// through to the optional reset.
        /// </summary>
        public static void LoadFromRegistry(bool reset_if_null=false)
        {
            string on_off = MessageBox.ReadRegistry("unity_customwarehouse", "");
            if (on_off.Length >= 1 && on_off[0] == '1')
            {
                try
                {
                    CustomWarehouse.Reload(old: true);
                    return;
                }
                catch (Exception e)
                {
                    Debug.LogWarning(e);
                }
            }
            if (reset_if_null)
                CustomWarehouse.ResetStandardWarehouse();
        }

        /// <summary>
        /// Records "1" or "0" so LoadFromRegistry can restore the same state on the next start.
        /// </summary>
        public static void StoreUpdatedRegistry()
        {
            MessageBox.WriteRegistry("unity_customwarehouse",
                                     HasGotCustomWarehouse ? "1" : "0");
        }

        /// <summary>
        /// Deletes the stored ".dat" file only while no custom warehouse is shown; delete errors
        /// are ignored.
        /// </summary>
        public static void RemoveOldFile()
        {
            if (!HasGotCustomWarehouse)
            {
                try { File.Delete(GetCustomWarehouseFilename()); } catch { }
            }
        }

        public static void RemoveNewFile()
        {
            try { File.Delete(GetNewWarehouseFilename()); } catch { }
        }

        /// <summary>
        /// The old file is deleted first because File.Move throws when the destination exists; both
        /// errors are swallowed, so a missing ".new" file still leaves the old one deleted.
        /// </summary>
        public static void ConfirmNewFile()
        {
            try { File.Delete(GetCustomWarehouseFilename()); } catch { }
            try { File.Move(GetNewWarehouseFilename(), GetCustomWarehouseFilename()); } catch { }
        }

        private static string GetCustomWarehouseFilename() =>
            Path.Combine(Application.persistentDataPath, "customwarehouse.dat");

        private static string GetNewWarehouseFilename() =>
            Path.Combine(Application.persistentDataPath, "customwarehouse.new");

        /// <summary>
        /// With force_identity_matrix the header gets zero position and rotation and scale 1
        /// instead of the model transform; otherwise the scale is taken from the y component only.
        /// </summary>
        public static void DumpNew(bool force_identity_matrix=false)
        {
            Model model = SceneLoader.Get<Model>();

            using (BinaryWriter wr = new BinaryWriter(new FileStream(
                        GetNewWarehouseFilename(), FileMode.Create),
                        Encoding.ASCII))
            {
                // Reload rejects the file unless both ints match, in this order.
                wr.Write(SIG1);
                wr.Write(SIG2);
                var header = new Header
                {
                    position = Vector3ToFloats(force_identity_matrix ? Vector3.zero :
                                   model.transform.localPosition),
                    rotation = Vector3ToFloats(force_identity_matrix ? Vector3.zero :
                                   model.transform.localRotation.eulerAngles),
                    scale = force_identity_matrix ? 1f :
                            model.transform.localScale.y,
                    light = Vector3ToFloats(model.sun_light_transform.forward),
                    piece_count = 0,
                };
                // The 64 spaces leave room for the final header; since BinaryWriter writes a
                // length prefix, the rewrite must have exactly the same length so the prefix and
                // following blocks stay intact. Example: piece_count growing from "0" to "1234"
                // adds three characters and the padding drops from 64 to 61.
                string written = JsonUtility.ToJson(header) + new string(' ', 64);
                // Offset of the length-prefixed header string; right after the two signature ints
                // it is 8.
                long fix_size_position = wr.Seek(0, SeekOrigin.Current);
                wr.Write(written);

                // Caches one index per source texture, including -1 for textures whose copy
                // failed, so a texture is encoded or retried at most once.
                Dictionary<HugeSketch.HSTexture, int> known_thumbnails = new Dictionary<HugeSketch.HSTexture, int>();
                foreach (var sketch in model.geometry.large_sketches)
                {
                    // Only the sketch's own active flag is checked, not whether a parent is
                    // inactive.
                    if (!sketch.gameObject.activeSelf)
                        continue;
                    foreach (var lsp in sketch.EnumLargeSketchPieces())
                    {
                        var mat = lsp.GetHSMaterial();
                        var hstex = mat.texture;
                        Texture2D tex;
                        int thumbnail_index;
                        if (hstex != null &&
                            (tex = hstex.texture as Texture2D) != null)
                        {
                            if (!known_thumbnails.TryGetValue(hstex, out thumbnail_index))
                            {
                                thumbnail_index = -1;

                                // Textures with any transparent pixel are copied as ARGB32 and
                                // stored with 4 bytes per pixel, others as RGB24 with 3.
                                bool need_alpha = hstex.any_transparent_pixels;
                                int bytes_per_pixel = need_alpha ? 4 : 3;

                                var copy = CopyTextureFromGPU.CopyTexture(tex,
                                        need_alpha ? TextureFormat.ARGB32 : TextureFormat.RGB24);
                                var pixels = copy.GetPixels32();
                                copy.DestroyTexture();
                                // A copy whose pixel count differs from width times height writes
                                // no texture block and keeps index -1.
                                if (pixels.Length == copy.width * copy.height)
                                {
                                    byte[] thumbnail_bytes = new byte[pixels.Length * bytes_per_pixel];
                                    int j = 0;
                                    // GetPixels32 starts at the bottom row, so walking rows from
                                    // last to first stores the top row first, each pixel as B, G,
                                    // R and optionally A. Example: a 2x2 RGB texture gives 12
                                    // bytes, row 1 filling bytes 0 to 5.
                                    for (int rows = copy.height - 1; rows >= 0; rows--)
                                    {
                                        int k = rows * copy.width;
                                        int kend = k + copy.width;
                                        if (bytes_per_pixel == 3)
                                        {
                                            while (k < kend)
                                            {
                                                var p = pixels[k++];
                                                thumbnail_bytes[j++] = p.b;
                                                thumbnail_bytes[j++] = p.g;
                                                thumbnail_bytes[j++] = p.r;
                                            }
                                        }
                                        else
                                        {
                                            while (k < kend)
                                            {
                                                var p = pixels[k++];
                                                thumbnail_bytes[j++] = p.b;
                                                thumbnail_bytes[j++] = p.g;
                                                thumbnail_bytes[j++] = p.r;
                                                thumbnail_bytes[j++] = p.a;
                                            }
                                        }
                                    }

                                    // Transparent pixels take precedence over a transparent
                                    // material; Reload maps "fade" and "transparent" to their
                                    // materials and anything else to the shiftable one.
                                    string base_mat;
                                    if (hstex.any_transparent_pixels)
                                        base_mat = "fade";
                                    else if (mat.IsTransparent)
                                        base_mat = "transparent";
                                    else
                                        base_mat = "opaque";
                                    // Stores the reciprocal of texsize; Reload takes the
                                    // reciprocal again for _MainTexSize. Example: texsize.x = 4
                                    // becomes 0.25 and is read back as 4.
                                    var thumbnail = new TextureDef
                                    {
                                        bytes_per_pixel = bytes_per_pixel,
                                        width = copy.width,
                                        height = copy.height,
                                        width_inches = 1.0f / hstex.texsize.x,
                                        height_inches = 1.0f / hstex.texsize.y,
                                        for_image = mat._forimage ? 1 : 0,
                                        base_mat = base_mat,
                                    };
                                    string written2 = JsonUtility.ToJson(thumbnail);
                                    wr.Write(BLK_TEXTURE);
                                    wr.Write(written2);
                                    wr.Write(thumbnail_bytes, 0, thumbnail_bytes.Length);

                                    thumbnail_index = known_thumbnails.Count;
                                }
                                known_thumbnails.Add(hstex, thumbnail_index);
                            }
                        }
                        else
                            thumbnail_index = -1;

                        // Textured pieces store white with the original alpha so the texture is
                        // not tinted; Reload uses only the alpha on the textured path.
                        Color32 color = mat.color;
                        if (mat.texture != null)
                            color = new Color32(255, 255, 255, color.a);

                        // Piece block layout: marker, r, g, b, a bytes, int texture index, then
                        // the faces written by DumpVisibleFaces, which Reload reads back in the
                        // same order.
                        wr.Write(BLK_PIECE);
                        wr.Write(color.r);
                        wr.Write(color.g);
                        wr.Write(color.b);
                        wr.Write(color.a);
                        wr.Write(thumbnail_index);
                        lsp.DumpVisibleFaces(wr);
                        header.piece_count++;
                    }
                }

                // Only piece blocks are counted; texture blocks do not change piece_count.
                string json2 = JsonUtility.ToJson(header);
                int remained_width = written.Length - json2.Length;
                // The real header must not exceed the padded placeholder, otherwise it would
                // overwrite the first block.
                Debug.Assert(remained_width >= 0);
                json2 += new string(' ', remained_width);

                // The cast is fine because the header starts at offset 8; writing here replaces
                // the placeholder in place before the writer is disposed.
                wr.Seek((int)fix_size_position, SeekOrigin.Begin);
                wr.Write(json2);
            }
        }

        /// <summary>
        /// JsonUtility stores vectors here as float arrays; FloatsToVector3 needs at least three
        /// elements.
        /// </summary>
        internal static float[] Vector3ToFloats(Vector3 v) => new[] { v.x, v.y, v.z };
        internal static Vector3 FloatsToVector3(float[] a) => new Vector3(a[0], a[1], a[2]);

        private const int SIG1 = 0x4B535256;    /* That's "VRSK" */
        private const int SIG2 = 0x0912867A;

        /// <summary>
        /// Reload dispatches on these markers, and any other int where a block should begin raises
        /// InvalidDataException.
        /// </summary>
        private const int BLK_PIECE = 0x63656950;
        private const int BLK_TEXTURE = 0x72747854;

        /// <summary>
        /// JSON header: position and Euler rotation in degrees, a uniform scale, the sun's forward
        /// vector and the number of piece blocks that follow.
        /// </summary>
        [Serializable]
        public class Header
        {
            public float[] position, rotation;
            public float scale;
            public float[] light;
            public int piece_count;
        }

        /// <summary>
        /// Per-texture JSON that precedes the raw pixel bytes; _texture is internal, so JsonUtility
        /// does not serialize it, and Reload fills it after decoding.
        /// </summary>
        [Serializable]
        public class TextureDef
        {
            public int bytes_per_pixel;
            public int width;
            public int height;
            public float width_inches, height_inches;
            public int for_image;
            public string base_mat;
            internal Texture2D _texture;
        }

        /// <summary>
        /// Uses the colour's grayscale so lighter colours get a larger shift.
        /// </summary>
        private static void ApplyZShift(MaterialPropertyBlock mpb, Color col, bool for_image=false)
        {
            ApplyZShift(mpb, col.grayscale, for_image);
        }
        private static void ApplyZShift(MaterialPropertyBlock mpb, float grayscale, bool for_image=false)
        {
            // Grayscale 0 gives 0.1, 1 gives 0.2 and 0.5 gives 0.15; image textures scale this by
            // 0.375, so 0.2 becomes 0.075.
            float zshift = Mathf.LerpUnclamped(0.1f, 0.2f, grayscale);
            if (for_image)
                zshift *= 0.375f;
            mpb.SetFloat("_ZShift", zshift);
        }

        /// <summary>
        /// Always resets the current warehouse first; old selects ".dat", otherwise ".new". On any
        /// exception the partly built instance is destroyed and the error rethrown, so
        /// HasGotCustomWarehouse stays false.
        /// </summary>
        public static void Reload(bool old)
        {
            ResetStandardWarehouse();
            GameObject instance = null;

            string filename = old ? GetCustomWarehouseFilename() : GetNewWarehouseFilename();
            try
            {
                using (BinaryReader rd = new BinaryReader(new FileStream(filename, FileMode.Open)))
                {
                    if (rd.ReadInt32() != SIG1)
                        throw new HugeSketch.InvalidDataException();
                    if (rd.ReadInt32() != SIG2)
                        throw new HugeSketch.InvalidDataException();

                    // Reads the whole length-prefixed header string, padding included, as written
                    // by DumpNew.
                    string written = rd.ReadString();
                    var header = new Header();
                    GenericThreadConnection.FromJsonOverwrite(written, header);

                    // Static code reaches the asset's prefab and materials through this looked-up
                    // instance.
                    CustomWarehouse config = SceneLoader.Get<CustomWarehouse>();
                    instance = UnityEngine.Object.Instantiate(config.customWarehousePrefab, static_geometry.transform);
                    instance.transform.localPosition = FloatsToVector3(header.position);
                    instance.transform.localRotation = Quaternion.Euler(FloatsToVector3(header.rotation));
                    instance.transform.localScale = Vector3.one * header.scale;

                    light_direction = Quaternion.LookRotation(FloatsToVector3(header.light));

                    // Pieces with the same colour bytes and texture index share one material and
                    // one property block, so identical pieces do not create extra blocks.
                    var dict_shared_mats = new Dictionary<(byte, byte, byte, byte, int), (Material, MaterialPropertyBlock)>();
                    var texturedefs = new List<TextureDef>();
                    _custom_meshes = new List<Mesh>();

                    // Only piece blocks decrement the count, so reading stops right after the last
                    // expected piece, and texture blocks may appear anywhere before the pieces
                    // that use them.
                    int count = header.piece_count;
                    while (count > 0)
                    {
                        switch (rd.ReadInt32())
                        {
                            case BLK_TEXTURE:
                                string json_data = rd.ReadString();
                                var thumb = new CustomWarehouse.TextureDef();
                                GenericThreadConnection.FromJsonOverwrite(json_data, thumb);
                                // Checked before allocating, since the pixel buffer size depends
                                // on it.
                                if (thumb.bytes_per_pixel != 3 && thumb.bytes_per_pixel != 4)
                                    throw new HugeSketch.InvalidDataException();
                                byte[] thumb_bytes = new byte[thumb.width * thumb.height * thumb.bytes_per_pixel];
                                // A short read means the file ended inside the pixel data and is
                                // rejected.
                                if (rd.Read(thumb_bytes, 0, thumb_bytes.Length) != thumb_bytes.Length)
                                    throw new HugeSketch.InvalidDataException();
                                // The decoded texture may be null; pieces that reference it then
                                // fall back to the untextured branch below.
                                SceneLoader.Get<Materials>().TryLoadTextureDirect(thumb.width, thumb.height, 0, thumb_bytes, "CustomWarehouseMat",
                                              out thumb._texture, out bool _, check_transparency: false);
                                texturedefs.Add(thumb);
                                break;

                            case BLK_PIECE:
                                byte r1 = rd.ReadByte();
                                byte g1 = rd.ReadByte();
                                byte b1 = rd.ReadByte();
                                byte a1 = rd.ReadByte();
                                Color col = new Color32(r1, g1, b1, a1);
                                int tex_id = rd.ReadInt32();

                                (byte, byte, byte, byte, int) key = (r1, g1, b1, a1, tex_id);
                                if (!dict_shared_mats.TryGetValue(key, out var mat_mpb))
                                {
                                    Material mat;
                                    MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                                    // A negative index such as -1, an index past the textures read
                                    // so far, or a texture that failed to load all lead to a
                                    // colour-only material.
                                    if (tex_id >= 0 && tex_id < texturedefs.Count && texturedefs[tex_id]._texture != null)
                                    {
                                        TextureDef thumb1 = texturedefs[tex_id];
                                        bool shiftable = false;
                                        switch (thumb1.base_mat)
                                        {
                                            case "fade":
                                                mat = config.fadingPolygonMatQ;
                                                break;
                                            case "transparent":
                                                mat = config.transparentPolygonMatQ;
                                                break;
                                            default:
                                                mat = config.shiftableMatQ;
                                                shiftable = true;
                                                break;
                                        }
                                        mpb.SetTexture("_MainTex", thumb1._texture);
                                        mpb.SetVector("_MainTexSize", new Vector2(1.0f / thumb1.width_inches, 1.0f / thumb1.height_inches));
                                        if (shiftable)
                                            ApplyZShift(mpb, col, for_image: thumb1.for_image > 0);
                                        mpb.SetColor("_Color", new Color(1f, 1f, 1f, col.a));
                                    }
                                    else
                                    {
                                        // An alpha byte of 252 or below (252/255 is about 0.988)
                                        // picks the transparent material; 253 and above use the
                                        // untextured shiftable one with a z shift.
                                        bool transparent = col.a < 0.99f;
                                        mat = transparent ? config.transparentPolygonMatQ : config.shiftableNoTexMat;
                                        mpb.SetColor("_Color", col);
                                        if (!transparent)
                                            ApplyZShift(mpb, col);
                                    }
                                    mat_mpb = (mat, mpb);
                                    dict_shared_mats.Add(key, mat_mpb);
                                }

                                // Consumes the face data that DumpVisibleFaces wrote right after
                                // the colour and index.
                                Mesh mesh = HugeSketch.LoadLargeSketchMesh(rd);
                                _custom_meshes.Add(mesh);

                                // Identity local transform so each piece inherits the instance
                                // transform from the header.
                                var piece = new GameObject("piece");
                                piece.gameObject.layer = CUSTOM_WAREHOUSE_MESH_LAYER;
                                piece.transform.parent = instance.transform;
                                piece.transform.localPosition = Vector3.zero;
                                piece.transform.localRotation = Quaternion.identity;
                                piece.transform.localScale = Vector3.one;

                                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                                var rend = piece.AddComponent<MeshRenderer>();
                                rend.sharedMaterial = mat_mpb.Item1;
                                rend.SetPropertyBlock(mat_mpb.Item2);

                                count--;
                                break;

                            default:
                                throw new HugeSketch.InvalidDataException();
                        }
                    }
                }
            }
            catch
            {
                if (instance != null)
                    instance.DestroyGameObject();
                throw;
            }

            // Assigned only after the whole file has been read, so a failure never leaves a
            // half-built instance published.
            custom_warehouse = instance;
            studio.SetActive(false);
            SceneLoader.Get<Model>().SetCurrentFixedSunDirection(light_direction);

            // Runs after the sun direction is set, since the shadow uses light_direction.
            ComputeVSMShadow();
        }

        /// <summary>
        /// Returns when no custom warehouse exists; fills the shadow's material list once, and
        /// renders only when the warehouse is active in the hierarchy.
        /// </summary>
        public static void ComputeVSMShadow()
        {
            if (!HasGotCustomWarehouse)
                return;
            var shadow = custom_warehouse.GetComponentInChildren<ShadowVSM>(true);
            Debug.Assert(shadow != null);

            if (shadow._custom_materials == null)
            {
                CustomWarehouse config = SceneLoader.Get<CustomWarehouse>();
                shadow._custom_materials = new Material[] {
                        config.fadingPolygonMatQ,
                        config.transparentPolygonMatQ,
                        config.shiftableMatQ,
                        config.shiftableNoTexMat,
                    };
            }

            if (custom_warehouse.activeInHierarchy)
            {
                CustomWarehouse config = SceneLoader.Get<CustomWarehouse>();
                var data = new ShadowVSM.ShadowParameters
                {
                    position = new Vector3(0, 1, 0),
                    rotation = light_direction,
                    scale = 1,
                    renderCamera = config._RenderShadowCamera,
                };
                shadow.UpdateShadowsFull(data);
            }
        }

        /// <summary>
        /// Culls to the piece layer and renders with customDepthShader, replacing only shaders that
        /// carry the "VSMCustomShadow" tag.
        /// </summary>
        private void _RenderShadowCamera(Camera shadow_cam)
        {
            shadow_cam.cullingMask = 1 << CUSTOM_WAREHOUSE_MESH_LAYER;
            shadow_cam.RenderWithShader(customDepthShader, "VSMCustomShadow");
        }
    }
}

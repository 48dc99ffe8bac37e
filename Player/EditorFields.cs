// The start's stand-in for the values set in the Unity editor (the scene's and the prefabs' serialized fields, which
// are engine assets that are not written): every serialized reference field still empty gets a blank placeholder
// named after the field: a Material (on the default shader), a Shader, a ComputeShader, a Texture2D, a Sprite, a Mesh;
// a prefab (an empty GameObject registered as an asset, with the field's component if it is one of the app's
// components, itself filled the same way); UI parts and renderers referenced from a GameObject become children of it,
// as in the editor.  Arrays get a few elements; colour arrays a small palette.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VRSketch4.Player
{
    /// <summary>
    /// Every placeholder is filled again through Fill, and the nesting is bounded by MAX_DEPTH, so
    /// components that refer to each other's prefabs do not recurse forever.
    /// </summary>
    public static class EditorFields
    {
        const int ARRAY_LENGTH = 8;
        /// <summary>
        /// Fill returns at depth 5, so placeholders nest at most five levels (0 to 4). Deeper
        /// fields stay empty.
        /// </summary>
        const int MAX_DEPTH = 4;
        const float CANVAS_SCALE = 0.0005f;     /* a world-space canvas unit: 0.5 mm, as the dialogs' */
        /// <summary>
        /// asset_count keeps the registration keys unique when fields share a name
        /// ("EditorAssets/cursor#1", "#2"). overlay_count starts ids at 1, since 0 means unset.
        /// </summary>
        static int asset_count, overlay_count;

        static readonly Dictionary<string, int> array_lengths = new Dictionary<string, int>
        {
            ["Selection.blinkMaterials"] = 4,
            ["Selection.snatchIconPrefabs"] = 7,
            ["Selection.snatchIconGroupPrefabs"] = 7,
            ["T_Axes.axesMaterials"] = 3,
            ["T_Axes.axesPointers"] = 4,
            ["MultiPlayer.muteIndicators"] = 2,
        };

        /* left empty in the editor: set by the code (or meaning "none") */
        static readonly HashSet<string> left_empty = new HashSet<string>
        {
            "GrayTool.submenuFrom", "GrayTool.toolPrefab", "O_HeadSetAndController.headSetUserName",
        };

        static readonly Color[] palette =
        {
            Color.red, new Color(1f, 0.5f, 0f), Color.yellow, Color.green, Color.cyan, Color.blue, Color.magenta, Color.white,
        };

        /* the shader of the placeholder materials (and of the fields typed Shader) */
        public static Shader DefaultShader;

        /* an empty GameObject kept out of the scene, as a prefab is */
        public static GameObject NewAsset(string name)
        {
            var go = new GameObject(name);
            Resources.Register("EditorAssets/" + name + "#" + (++asset_count), go);
            go.name = name;
            return go;
        }

        /* a prefab with the component T, as Fill makes them */
        public static T NewAsset<T>(string name) where T : Component
        {
            return (T)Make(typeof(T), name, null, 0);
        }

        /* fills the empty serialized fields of 'obj' (a component or a ScriptableObject) */
        public static void Fill(Object obj, int depth = 0)
        {
            if (obj == null || depth > MAX_DEPTH)
                return;
            var owner_go = (obj as Component)?.gameObject;
            // An id of 0 is taken as unset and gets the next count, so ids run 1, 2, 3 in fill
            // order.
            if (obj is Overlay ov && ov.overlay_id == 0)
                ov.overlay_id = ++overlay_count;        /* unique, as set in each prefab */
            // This walks up the base types but stops at Unity's and BaroqueUI's assemblies, so
            // only the app's own classes are filled. DeclaredOnly makes each field visited once,
            // by the class that declares it.
            for (Type t = obj.GetType(); t != null && t.Assembly != typeof(Object).Assembly && t.Assembly != typeof(BaroqueUI.Controller).Assembly; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // As in Unity serialization, readonly and [NonSerialized] fields are skipped,
                    // and a non-public field needs [SerializeField].
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false))
                        continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))
                        continue;
                    object value = f.GetValue(obj);
                    Type ft = f.FieldType;
                    // The key names the declaring class, not the subclass, so entries in
                    // array_lengths and left_empty must use that class.
                    string key = t.Name + "." + f.Name;
                    if (left_empty.Contains(key))
                        continue;
                    // Only one-dimensional arrays are handled, and an array that already has
                    // elements is kept as it is.
                    if (ft.IsArray && ft.GetArrayRank() == 1)
                    {
                        var arr = value as Array;
                        if (arr != null && arr.Length > 0)
                            continue;
                        Type et = ft.GetElementType();
                        // Arrays of other element types (ints, strings, structs) are left as they
                        // are.
                        if (et != typeof(Color) && !typeof(Object).IsAssignableFrom(et))
                            continue;
                        // For example, Selection.blinkMaterials gets 4 elements and an unlisted
                        // array gets 8. With 8 palette colours, a colour array of up to 8 has no
                        // repeat.
                        int n = array_lengths.TryGetValue(key, out int len) ? len : ARRAY_LENGTH;
                        var na = Array.CreateInstance(et, n);
                        for (int i = 0; i < n; i++)
                            na.SetValue(et == typeof(Color) ? palette[i % palette.Length] : Make(et, f.Name + "[" + i + "]", owner_go, depth), i);
                        f.SetValue(obj, na);
                    }
                    else if (typeof(Object).IsAssignableFrom(ft) && (value == null || !(Object)value))
                    {
                        object made = Make(ft, f.Name, owner_go, depth);
                        // A null from Make (an abstract or unsupported type) leaves the field as
                        // it was.
                        if (made != null)
                            f.SetValue(obj, made);
                    }
                }
            }
        }

        /// <summary>
        /// This is a test on the field name in any case: "toolPrefab" or "laserPointer" becomes a
        /// separate asset even when an owner is given.
        /// </summary>
        static bool IsPrefabName(string name)
        {
            string n = name.ToLowerInvariant();
            return n.Contains("prefab") || n.Contains("part") || n.Contains("pointer") || n.Contains("reticle");
        }

        /* a placeholder of type 'ft' for the field 'name' of an object in the tree of 'owner' (null: an asset) */
        static object Make(Type ft, string name, GameObject owner, int depth)
        {
            if (ft == typeof(Material))
                return new Material(DefaultShader) { name = name };
            if (ft == typeof(Shader))
                return new Shader(name, ShaderPasses, null);
            if (ft == typeof(ComputeShader))
                return new ComputeShader(name);
            if (ft == typeof(Texture2D) || ft == typeof(Texture))
                return new Texture2D(4, 4) { name = name };
            if (ft == typeof(Sprite))
            {
                var s = Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
                s.name = name;
                return s;
            }
            if (ft == typeof(Mesh))
                return new Mesh { name = name };
            // A field is placed under the owner only when there is an owner and its name does not
            // look like a prefab.
            bool child = owner != null && !IsPrefabName(name);
            if (ft == typeof(GameObject) && child)
                return Child(owner, name).gameObject;
            if (ft == typeof(GameObject))
            {
                var asset = NewAsset(name);     /* a prefab's blank art: a mesh with its material */
                AddMesh(asset, name);
                return asset;
            }
            if (!typeof(Component).IsAssignableFrom(ft) || ft.IsAbstract)
                return null;
            // Only engine and UI components become children of the owner. The app's own components
            // always get their own asset object.
            bool engine_part = ft.Assembly == typeof(Object).Assembly || ft.Assembly == typeof(Text).Assembly;
            GameObject go;
            if (child && (engine_part || ft == typeof(Transform)))
            {
                // Graphics and Selectables go under the owner's canvas, which is made on first
                // need.
                bool ui = typeof(Graphic).IsAssignableFrom(ft) || typeof(Selectable).IsAssignableFrom(ft);
                go = Child(ui ? Canvas(owner) : owner.transform, name).gameObject;
            }
            else
                go = NewAsset(name);
            if (ft == typeof(Transform) || ft == typeof(RectTransform))
                return ft == typeof(RectTransform) ? (go.transform as RectTransform ?? go.AddComponent<RectTransform>()) : go.transform;
            if (ft == typeof(Renderer) || typeof(MeshRenderer).IsAssignableFrom(ft) || ft == typeof(MeshFilter) || typeof(O_Mesh).IsAssignableFrom(ft))
                AddMesh(go, name);
            if (typeof(Overlay).IsAssignableFrom(ft))
                AddIcon(go, name);
            // AddMesh may already have added the requested MeshFilter or MeshRenderer, so the
            // existing one is returned instead of a second being added.
            var c = go.GetComponent(ft) ?? go.AddComponent(ft);
            if (c is Graphic g && !(g is Text))
                g.color = Color.white;
            // A null toolName counts as unset and takes the field's name.
            if (c is GrayTool gt && gt.toolName == null)
            {
                gt.toolName = name;
                gt.textHintColor = Color.white;
            }
            // Engine components hold none of the app's fields, so only the app's components are
            // filled, one level deeper.
            if (!engine_part)
                Fill(c, depth + 1);
            return c;
        }

        static Transform Child(GameObject owner, string name) { return Child(owner.transform, name); }
        static Transform Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.transform;
        }

        static Transform Canvas(GameObject owner)
        {
            // The search includes inactive children, so all UI placeholders of one owner share a
            // single canvas.
            var c = owner.GetComponentInChildren<Canvas>(true);
            if (c != null)
                return c.transform;
            var go = new GameObject("Canvas", typeof(RectTransform));
            go.transform.SetParent(owner.transform, false);
            // At 0.0005 per unit, 1000 canvas units span 0.5 m.
            go.transform.localScale = Vector3.one * CANVAS_SCALE;
            go.AddComponent<Canvas>();
            return go.transform;
        }

        /* pointers and icons: a child drawn as a small blank cube */
        public static void AddIcon(GameObject go, string name)
        {
            var icon = Child(go, "Icon");
            // At this scale a unit cube becomes 2 cm on a side.
            icon.localScale = Vector3.one * 0.02f;
            AddMesh(icon.gameObject, name);
            // AddMesh leaves the MeshFilter without a mesh, so the cube is set here.
            icon.GetComponent<MeshFilter>().sharedMesh = Resources.Load<Mesh>("Primitives/Cube");
        }

        static void AddMesh(GameObject go, string name)
        {
            // Components already present are kept. Only a newly added MeshRenderer gets a
            // material, and the filter gets no mesh.
            if (go.GetComponent<MeshFilter>() == null)
                go.AddComponent<MeshFilter>();
            if (go.GetComponent<MeshRenderer>() == null)
                go.AddComponent<MeshRenderer>().sharedMaterial = new Material(DefaultShader) { name = name };
        }

        /* the passes the app's materials look for (HugeSketch, ...) */
        public static readonly string[] ShaderPasses =
        {
            "OPAQUE_TWO_SIDED", "FRONT_OPAQUE_BACK_CULLED", "FRONT_OPAQUE_BACK_DEPTHONLY", "FRONT_CULLED_BACK_DEPTHONLY",
            "DEPTHONLY_TWO_SIDED", "CLEAR_MCAMERADEPTHTEXTURE0", "FRONT_CULLED_BACK_TRANSPARENT", "TRANSPARENT_TWO_SIDED",
            "DEPTH_PSEUDOOPAQUE_TWO_SIDED", "PSEUDOOPAQUE_TWO_SIDED", "DEPTH_FRONT_PSEUDOOPAQUE_BACK_CULLED",
        };
    }
}

// Stand-in for GameObject.CreatePrimitive: a GameObject with a MeshFilter, a MeshRenderer and the matching collider
// (the engine's built-in primitive meshes are assets that are not written: the MeshFilter's mesh is whatever the
// start registered as Resources "Primitives/<Type>" (e.g. "Primitives/Sphere"), else none).
using System;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Cube = 3, Plane = 4, Quad = 5 }

    internal static class Primitives
    {
        static Type T(string name) { return typeof(GameObject).Assembly.GetType("UnityEngine." + name); }

        internal static GameObject Create(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Type mf = T("MeshFilter"), mr = T("MeshRenderer");
            if (mf != null)
            {
                Component f = go.AddComponent(mf);
                Object mesh = Resources.Load("Primitives/" + type);
                var p = mf.GetProperty("sharedMesh");
                if (mesh != null && p != null && p.PropertyType.IsInstanceOfType(mesh)) p.SetValue(f, mesh);
            }
            if (mr != null) go.AddComponent(mr);
            string collider = type == PrimitiveType.Sphere ? "SphereCollider" : type == PrimitiveType.Cube ? "BoxCollider"
                            : type == PrimitiveType.Plane || type == PrimitiveType.Quad ? "MeshCollider" : "CapsuleCollider";
            Type ct = T(collider) ?? T("MeshCollider");
            if (ct != null) go.AddComponent(ct);
            return go;
        }
    }
}

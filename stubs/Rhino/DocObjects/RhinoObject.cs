// Stand-in for RhinoCommon's Rhino.DocObjects: RhinoObject (a document object: its geometry, attributes, material and
// render meshes), InstanceObject (a block instance, with its Rhino.Geometry.InstanceReferenceGeometry),
// InstanceDefinition (a block), Material, ObjectAttributes and ObjectEnumeratorSettings, with RhinoCommon's
// documented semantics; layers and their materials are left out, and blocks hold no nested instances.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1 }

    public class ObjectAttributes
    {
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
    }

    /// <summary>Which objects ObjectTable.GetObjectList lists: by default the normal objects of the model.</summary>
    public class ObjectEnumeratorSettings
    {
        public bool DeletedObjects { get; set; }
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public RhinoDoc Document { get; }
        public virtual GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        public bool IsDeleted { get; internal set; }

        /// <summary>The object's material when its attributes take it from the object; else the default material (index -1).</summary>
        public Material GetMaterial(bool frontMaterial)
        {
            int index = Attributes.MaterialIndex;
            if (Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject && index >= 0 && index < Document.Materials.Count)
                return Document.Materials[index];
            return Material.DefaultMaterial;
        }

        public MeshingParameters GetRenderMeshParameters() => new MeshingParameters();

        /// <summary>A mesh object is its own render mesh: nothing to create; returns the number of meshes.</summary>
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters) =>
            GetMeshes(meshType).Length;

        public Mesh[] GetMeshes(MeshType meshType) => Geometry is Mesh mesh ? new[] { mesh } : new Mesh[0];
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, InstanceDefinition definition, Transform xform, ObjectAttributes attributes)
            : base(doc, new InstanceReferenceGeometry(definition, xform), attributes)
        {
            InstanceDefinition = definition;
        }

        public InstanceDefinition InstanceDefinition { get; }
        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
    }

    public class InstanceDefinition
    {
        readonly RhinoObject[] objects;
        internal InstanceDefinition(int index, string name, string description, RhinoObject[] objects)
        {
            Index = index;
            Name = name;
            Description = description;
            this.objects = objects;
        }

        public int Index { get; }
        public string Name { get; }
        public string Description { get; }
        public bool IsDeleted { get; internal set; }

        public RhinoObject[] GetObjects() => (RhinoObject[])objects.Clone();

        internal BoundingBox GetBoundingBox()
        {
            var box = BoundingBox.Empty;
            foreach (var obj in objects)
                box.Union(obj.Geometry.GetBoundingBox(false));
            return box;
        }
    }

    public class Material
    {
        internal static readonly Material DefaultMaterial = new Material { Name = "Default" };

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool HasName => !string.IsNullOrEmpty(Name);
        public bool IsDeleted { get; internal set; }

        /// <summary>The index in the document's material table, or -1.</summary>
        public int MaterialIndex { get; internal set; } = -1;

        public Color DiffuseColor { get; set; } = Color.White;

        /// <summary>0 = opaque, 1 = fully transparent.</summary>
        public double Transparency { get; set; }

        /// <summary>The diffuse colour, with an alpha from the transparency.</summary>
        public Color PreviewColor => Color.FromArgb((int)Math.Round(255 * (1 - Math.Clamp(Transparency, 0, 1))), DiffuseColor);

        public RenderMaterial RenderMaterial { get; set; }
    }
}

namespace Rhino.Geometry
{
    /// <summary>The geometry of a block instance: its definition's geometry placed by the instance transform.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        readonly Rhino.DocObjects.InstanceDefinition definition;
        Transform xform;
        internal InstanceReferenceGeometry(Rhino.DocObjects.InstanceDefinition definition, Transform xform) { this.definition = definition; this.xform = xform; }

        public Transform Xform => xform;

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = definition.GetBoundingBox();
            box.Transform(xform);
            return box;
        }

        public override bool Transform(Transform xform) { this.xform = xform * this.xform; return true; }
    }
}

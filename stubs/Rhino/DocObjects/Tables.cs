// Stand-in for RhinoCommon's Rhino.DocObjects.Tables: a document's object table, material table and instance
// definition (block) table, with RhinoCommon's documented Add methods and queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// Keeps a document's objects, materials and blocks in plain lists: materials and blocks are
    /// indexed by order of addition, and object listings, enumeration and the model bounding box
    /// skip deleted objects unless the settings ask for them.
    /// </summary>
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        Guid Add(RhinoObject obj) { objects.Add(obj); return obj.Id; }
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes = null) => Add(new RhinoObject(doc, mesh, attributes));
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes = null) =>
            Add(new RhinoObject(doc, new PolylineCurve(points), attributes));
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes = null) =>
            Add(new InstanceObject(doc, doc.InstanceDefinitions[instanceDefinitionIndex], instanceXform, attributes));

        /// <summary>The box around every object of the model (Empty when there are none).</summary>
        public BoundingBox BoundingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var obj in GetObjectList(new ObjectEnumeratorSettings()))
                    box.Union(obj.Geometry.GetBoundingBox(false));
                return box;
            }
        }

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            objects.Where(o => settings.DeletedObjects || !o.IsDeleted).ToList();

        public IEnumerator<RhinoObject> GetEnumerator() => GetObjectList(new ObjectEnumeratorSettings()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MaterialTable : IEnumerable<Material>
    {
        readonly List<Material> materials = new List<Material>();

        public int Count => materials.Count;
        public Material this[int index] => materials[index];

        /// <summary>Adds the material and returns its index.</summary>
        public int Add(Material material)
        {
            material.MaterialIndex = materials.Count;
            materials.Add(material);
            return material.MaterialIndex;
        }

        public IEnumerator<Material> GetEnumerator() => materials.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly RhinoDoc doc;
        readonly List<InstanceDefinition> definitions = new List<InstanceDefinition>();
        internal InstanceDefinitionTable(RhinoDoc doc) { this.doc = doc; }

        public int ActiveCount => definitions.Count(d => !d.IsDeleted);
        public InstanceDefinition this[int index] => definitions[index];

        /// <summary>
        /// Adds a block made of the geometry, moved so that 'basePoint' is at the origin, with one attributes entry per
        /// geometry; returns its index.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var attrs = attributes?.ToList();
            var objects = geometry.Select((g, i) =>
            {
                g.Transform(Transform.Translation(Point3d.Origin - basePoint));
                return new RhinoObject(doc, g, attrs != null && i < attrs.Count ? attrs[i] : null);
            }).ToArray();
            definitions.Add(new InstanceDefinition(definitions.Count, name, description, objects));
            return definitions.Count - 1;
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

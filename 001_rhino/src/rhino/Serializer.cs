using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Render;

namespace VRSketchRhino
{
  /// <summary>
  /// Helper class to convert a Rhino document to the binary format used by vrsketch
  /// </summary>
  public class Serializer
  {
    private List<double> rawData = new List<double>();
    private int _block_start;
    private int next_id = 1;
    private double inch_per_docunit;


    public Serializer(double meter_per_docunit)
    {
      // One inch is 0.0254 m. Example: millimetre documents give 0.001 / 0.0254 ≈ 0.03937 inch per
      // unit.
      inch_per_docunit = meter_per_docunit / 0.0254;
    }

    /// <summary>
    /// Returns the vrsketch coordinate corresponding to the given Rhino coordinate
    /// </summary>
    public double Convert(double x)
    {
      return x * inch_per_docunit;
    }

    /// <summary>
    /// <see cref="Convert(double)"/>
    /// </summary>
    public double[] ConvertPoint(Point3d pt)
    {
      return new double[] { Convert(pt.X), Convert(pt.Y), Convert(pt.Z) };
    }

    /// <summary>
    /// <see cref="Convert(double)"/>
    /// </summary>
    public double[] ConvertPoints(List<Point3d> pts)
    {
      // Flat x, y, z triples in inches.
      var result = new double[pts.Count * 3];
      int i = 0;
      foreach (var p in pts)
      {
        result[i++] = Convert(p.X);
        result[i++] = Convert(p.Y);
        result[i++] = Convert(p.Z);
      }
      return result;
    }

    /// <summary>
    /// <see cref="Convert(double)"/>
    /// </summary>
    public double[] ConvertBBox(BoundingBox bbox) => ConvertPoints(new List<Point3d> { bbox.Min, bbox.Max });

    /// <summary>
    /// Reserves the two header slots filled by StopBlock. Only one start is remembered, so blocks
    /// must not nest.
    /// </summary>
    private void StartBlock()
    {
      _block_start = rawData.Count;
      rawData.Add(0);
      rawData.Add(0);
    }
    private int StopBlock(int type)
    {
      int block_start = _block_start;
      int block_length = rawData.Count - block_start;
      // Ids start at 1 and are never reset, not even by ClearAndAddMore. Edge ids therefore stay
      // valid across chunks, and 0 and 0.5 can never be mistaken for an edge id.
      int block_id = next_id++;

      // Header layout: type in the low 10 bits, and block length in doubles (including both header
      // slots) above them. Example: an edge is 2 + 6 = 8 doubles, so 1 + (8 << 10) = 8193. Type
      // plus flags must stay below 1024.
      rawData[block_start] = type + (block_length << 10);
      rawData[block_start + 1] = block_id;
      return block_id;
    }

    /// <summary>
    /// Serializes and instance in the raw data to be sent to VRSketch.
    /// Returns its block id.
    /// </summary>
    public int SerializeGroupInstance(int cdefId, double[] transformation)
    {
      StartBlock();
      // Layout: header, definition id, one padding slot, then 16 transform values, 20 doubles in
      // all.
      const int group_instance_id = 3;
      rawData.Add(cdefId);
      rawData.Add(-1);  // for padding
      rawData.AddRange(transformation);
      return StopBlock(group_instance_id);
    }

    /// <summary>
    /// Serializes an edge in the raw data to be sent to VRSketch.
    /// Returns its block id.
    /// </summary>
    public int SerializeEdge(Point3d p0, Point3d p1, bool hidden = false)
    {
      StartBlock();
      int line_segment_edge_id = 1;
      if (hidden) line_segment_edge_id |= 0x20;
      rawData.AddRange(new double[] {
        Convert(p0.X), Convert(p0.Y), Convert(p0.Z),
        Convert(p1.X), Convert(p1.Y), Convert(p1.Z)
      });
      return StopBlock(line_segment_edge_id);
    }

    /// <summary>
    /// Serializes a face in the raw data to be sent to VRSketch.
    /// Returns its block id.
    /// </summary>
    public int SerializeFace(int frontMatId, int backMatId, Vector3d normal, int[] mainLoop, List<int[]> innerLoops = null,
                             double[] tex_coords = null)
    {
      StartBlock();
      int face_id = 5;
      // The normal is a direction, so it is not converted to inches.
      rawData.AddRange(new double[] { normal.X, normal.Y, normal.Z, frontMatId, backMatId });
      if (tex_coords != null)
      {
        // 96 sets the texture flag bits in the type field. Without them the reader would not
        // expect the tex_coords.
        face_id |= 96;
        rawData.AddRange(tex_coords);
        // The same texture coordinates are written twice, so a textured face carries 24 extra
        // doubles.
        rawData.AddRange(tex_coords);
      }

      for (int i = 0; i < mainLoop.Length; i++)
        rawData.Add(mainLoop[i]);
      if (innerLoops != null)
        foreach (var loop in innerLoops)
        {
          // 0.5 separates inner loops from the loop before them, and the final 0 ends the loop
          // list.
          rawData.Add(0.5);
          for (int i = 0; i < loop.Length; i++)
            rawData.Add(loop[i]);
        }
      rawData.Add(0);
      return StopBlock(face_id);
    }

    /// <summary>
    /// Serializes a Mesh in the raw data to be sent to VR Sketch.
    /// </summary>
    public void SerializeMesh(Mesh mesh, int front_mat_id, int back_mat_id)
    {
      var topo_vertices = mesh.TopologyVertices;
      var topo_edges = mesh.TopologyEdges;
      var tedge_ids = new Dictionary<(int, int), int>();

      MeshFaceList raw_faces = mesh.Faces;
      MeshVertexList all_vertices = mesh.Vertices;
      MeshFaceNormalList mesh_normals = mesh.FaceNormals;
      int num_faces = raw_faces.Count;
      // Ensures mesh_normals[i] exists for every face indexed below.
      if (mesh_normals.Count != num_faces)
        mesh_normals.ComputeFaceNormals();

      MeshTextureCoordinateList tcoords = mesh.TextureCoordinates;
      // UVs are used only when there is one per vertex. Twelve slots hold four rows of (u, v, w).
      var out_tcoords = (tcoords != null && tcoords.Count == mesh.Vertices.Count)
                      ? new double[12] : null;
      // Shared with the local functions below through the closure. It must hold the current face's
      // normal before AddTriangle or SerializeMeshQuad runs.
      Vector3f normal;
      for (int i = 0; i < num_faces; i++)
      {
        normal = mesh_normals[i];
        MeshFace face = raw_faces[i];
        if (face.IsQuad)
        {
          // Untextured quads go out as one four-edge face. Textured quads are split, because the
          // UV solve works on three points.
          if (out_tcoords == null)  // untextured quad
          {
            int tv0 = topo_vertices.TopologyVertexIndex(face.A);
            int tv1 = topo_vertices.TopologyVertexIndex(face.B);
            int tv2 = topo_vertices.TopologyVertexIndex(face.C);
            int tv3 = topo_vertices.TopologyVertexIndex(face.D);
            var e0 = SerializeSharedEdge(tv0, tv1);
            var e1 = SerializeSharedEdge(tv1, tv2);
            var e2 = SerializeSharedEdge(tv2, tv3);
            var e3 = SerializeSharedEdge(tv3, tv0);
            SerializeMeshQuad(new int[] { e0, e1, e2, e3 }, null);
          }
          else
          {
            /* Choose the shortest diagonal. Specifically, given that we know the (r00, r11) diagonal is
               shorter than the (r01, r10) diagonal, choose between these two diagonals:
               0--1          1
               |  | and      |\
               2--3          2 3
            */
            if ((all_vertices[face.A] - all_vertices[face.C]).SquareLength >
                           (all_vertices[face.B] - all_vertices[face.D]).SquareLength)
            {
              // A-C is the longer diagonal here, so the split runs along B-D.
              AddTriangle(face.A, face.B, face.D);
              AddTriangle(face.B, face.C, face.D);
            }
            else
            {
              AddTriangle(face.A, face.B, face.C);
              AddTriangle(face.A, face.C, face.D);
            }
          }
        }
        else
        {
          AddTriangle(face.A, face.B, face.C);
        }
      }

      void AddTriangle(int A, int B, int C)
      {
        int tv0 = topo_vertices.TopologyVertexIndex(A);
        int tv1 = topo_vertices.TopologyVertexIndex(B);
        int tv2 = topo_vertices.TopologyVertexIndex(C);

        int e0 = SerializeSharedEdge(tv0, tv1);
        int e1 = SerializeSharedEdge(tv1, tv2);
        int e2 = SerializeSharedEdge(tv2, tv0);

        // Triangle UV mapping. Starts by naively expressing uv0, uv1 and uv2 at coordinates
        // face 3D positions r0, r1 and r2, and then figuring out a linear transform that
        // respects this.
        // See https://math.stackexchange.com/a/2183310 for pseudo-derivation of this formula.
        Point2f uv0, uv1, uv2, uv3;
        if (out_tcoords != null)
        {
          var r0 = all_vertices[A];
          uv0 = tcoords[A];
          var r1 = all_vertices[B];
          uv1 = tcoords[B];
          var r2 = all_vertices[C];
          uv2 = tcoords[C];
          // A fourth point off the triangle's plane keeps the matrix invertible. Giving it uv0
          // makes the texture constant along the normal.
          var r3 = (Point3d)(r0 + normal);
          uv3 = uv0;  // compute UVs as if the fourth point had the same coords as the first
          // Each row is (1, x, y, z) of one point, so solving this matrix against the four UVs
          // yields the constant and the per-axis gradient of an affine UV map.
          var point_mat = new Transform   // smash that transposition!!!!!
          {
            M00 = 1, M01 = r0.X, M02 = r0.Y, M03 = r0.Z,
            M10 = 1, M11 = r1.X, M12 = r1.Y, M13 = r1.Z,
            M20 = 1, M21 = r2.X, M22 = r2.Y, M23 = r2.Z,
            M30 = 1, M31 = r3.X, M32 = r3.Y, M33 = r3.Z
          };
          point_mat.TryGetInverse(out var inv_mat);
          CalcUV(0, inv_mat.M00, inv_mat.M01, inv_mat.M02, inv_mat.M03);
          CalcUV(3, inv_mat.M10, inv_mat.M11, inv_mat.M12, inv_mat.M13);
          CalcUV(6, inv_mat.M20, inv_mat.M21, inv_mat.M22, inv_mat.M23);
          CalcUV(9, inv_mat.M30, inv_mat.M31, inv_mat.M32, inv_mat.M33);
          // Last thing to take into account is unit conversion.
          for (int i = 3; i < 12; i++)  // for the first 3 it doesn't matter
            out_tcoords[i] = (out_tcoords[i] / inch_per_docunit) + out_tcoords[i % 3];
        }

        SerializeMeshTriangle(new int[] { e0, e1, e2 }, out_tcoords);

        void CalcUV(int result_index, double row0, double row1, double row2, double row3)
        {
          out_tcoords[result_index] = row0 * uv0.X + row1 * uv1.X + row2 * uv2.X + row3 * uv3.X;
          out_tcoords[result_index + 1] = row0 * uv0.Y + row1 * uv1.Y + row2 * uv2.Y + row3 * uv3.Y;
          // This sums the inverse row against (1,1,1,1). The matrix's first column is all ones, so
          // this gives 1 for the constant row and 0 for the gradient rows.
          out_tcoords[result_index + 2] = row0 * 1 + row1 * 1 + row2 * 1 + row3 * 1;
        }
      }

      int SerializeSharedEdge(int tv0, int tv1)
      {
        // Edges are shared per ordered pair of topology vertices. Finding the reversed pair
        // returns the negated id, so the face loop walks that edge backwards. Ids are never 0, so
        // the sign is not lost.
        if (tedge_ids.TryGetValue((tv0, tv1), out int value))
          return value;
        if (tedge_ids.TryGetValue((tv1, tv0), out value))
          return -value;
        int i_edge = topo_edges.GetEdgeIndex(tv0, tv1);
        // A missing connected-face array makes the comparison false. Only unwelded or single-face
        // edges stay visible; all other mesh edges are written hidden.
        bool edge_is_naked = topo_edges.IsEdgeUnwelded(i_edge) || topo_edges.GetConnectedFaces(i_edge)?.Length == 1;
        var p0 = topo_vertices[tv0];
        var p1 = topo_vertices[tv1];
        value = SerializeEdge(p0, p1, hidden: !edge_is_naked);
        tedge_ids[(tv0, tv1)] = value;
        return value;
      }

      void SerializeMeshTriangle(int[] main_loop, double[] tex_coords = null)
      {
        SerializeFace(front_mat_id, back_mat_id, normal, main_loop, null, tex_coords);
      }
      void SerializeMeshQuad(int[] main_loop, double[] tex_coords = null)
      {
        SerializeFace(front_mat_id, back_mat_id, normal, main_loop, null, tex_coords);
      }
    }

    /// <summary>
    /// Returns the raw serialized data currently in memory, encoded as an array of bytes.
    /// </summary>
    public byte[] GetBytes()
    {
      // Buffer.BlockCopy copies each double in the machine's byte order.
      var result = new byte[rawData.Count * sizeof(double)];
      var buf = new double[1];
      for (int i = 0, size = rawData.Count; i < size; i++)
      {
        buf[0] = rawData[i];
        Buffer.BlockCopy(buf, 0, result, i * sizeof(double), sizeof(double));
      }
      return result;
    }

    /// <summary>
    /// 32 million doubles is about 256 MB before a chunk is flushed.
    /// </summary>
    const int ENOUGH_ITEMS = 32 * 1000 * 1000;

    /// <summary>
    /// Indicates wether the serializer has currently enough data in memory to be flushed and sent to vrsketch
    /// to avoid using too much memory
    /// </summary>
    public bool ContainsEnoughItems => rawData.Count > ENOUGH_ITEMS;

    /// <summary>
    /// Clears the serializer and makes it ready to send new raw data
    /// (without losing any utilities it may have constructed over the previous data)
    /// </summary>
    public void ClearAndAddMore()
    {
      rawData.Clear();
      // A continuation buffer starts with a single 0 slot before its first block. A fresh
      // serializer starts empty.
      rawData.Add(0);
      rawData.TrimExcess();
    }

    static double GetMeterPerDocunit(RhinoDoc doc)
    {
      // A custom unit system takes precedence over the model unit system.
      if (doc.GetCustomUnitSystem(true, out string unit_name, out double custom_meters_per_unit))
        return custom_meters_per_unit;
      return RhinoMath.MetersPerUnit(doc.ModelUnitSystem);
    }
    static Serializer MakeSerializer(RhinoDoc doc) => new Serializer(GetMeterPerDocunit(doc));

    static string GetMatInternalName(Material mat) => mat.Id.ToString();
    static QMatDefinition GetMatDefinition(Material mat, out RenderTexture render_texture)
    {
      string internal_name = GetMatInternalName(mat);
      string name = mat.HasName ? mat.Name : internal_name;
      Color col = mat.PreviewColor;
      var result = new QMatDefinition(id: internal_name, name: name,
                                      color: QCommand.ColRGB(col), alpha: col.A / 255f);
      render_texture = null;
      RenderMaterial render_mat = mat.RenderMaterial;
      if (render_mat != null)
      {
        var rtex = render_mat.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Diffuse);
        if (rtex != null)
        {
          rtex.PixelSize(out int x, out int y, out int z);
          // Only two-dimensional textures with a positive size are used; any other diffuse texture
          // leaves the material untextured.
          if (x > 0 && y > 0 && z <= 1)
          {
            result.material_def.SetTextured(x, y);
            render_texture = rtex;
          }
        }
      }
      return result;
    }
    static QTexture GetTextureContent(QMatDefinition qmat, RenderTexture rtex, out byte[] data)
    {
      var texture_evaluator = rtex.CreateEvaluator(RenderTexture.TextureEvaluatorFlags.DisableFiltering |
                                                   RenderTexture.TextureEvaluatorFlags.DisableLocalMapping |
                                                   RenderTexture.TextureEvaluatorFlags.DisableAdjustment |
                                                   RenderTexture.TextureEvaluatorFlags.DisableProjectionChange);
      int w = qmat.material_def.pixel_width, h = qmat.material_def.pixel_height;
      var ba = texture_evaluator.WriteToByteArray(w, h);
      byte[] arr = ba.ToArray();
      ba.Dispose();

      // vrsketch' top left is rhino's bottom left. I thank you for your understanding.
      byte[] result = new byte[w * h * 4];
      for (int y = 0; y < h; y++)
      {
        int src = y * w * 4;
        int dest = (h - 1 - y) * w * 4;
        for (int x = 0; x < w; x++)
        {
          byte r = arr[src];
          byte g = arr[src + 1];
          byte b = arr[src + 2];
          byte a = arr[src + 3];
          src += 4;
          result[dest] = b;
          result[dest + 1] = g;
          result[dest + 2] = r;
          result[dest + 3] = a;
          dest += 4;
        }
      }

      data = result;
      return new QTexture(qmat.name, w, h);
    }

    /// <summary>
    /// Converts all loaded models in the given document to binary and sends it to vrsketch
    /// </summary>
    public static void SendModel(RhinoDoc doc, Connection conn)
    {
      var serializer = MakeSerializer(doc);
      double[] bounding_box = serializer.ConvertBBox(doc.Objects.BoundingBox);
      conn.Send(new QClearModel(doc.InstanceDefinitions.ActiveCount, bounding_box: bounding_box));

      var used_materials = doc.Materials.ToArray();  // keep every slot so face material indices stay aligned
      conn.Send(new QMaterials(used_materials.Select(GetMatInternalName).ToArray()));

      var rendered_textures = new List<(QMatDefinition, RenderTexture)>();
      foreach (var mat in used_materials)
      {
        var qmat = GetMatDefinition(mat, out RenderTexture rtex);
        if (rtex != null)
          rendered_textures.Add((qmat, rtex));
        conn.Send(qmat);
      }
      new Documentsender(doc).SendRec(conn, new MDef(doc));  // send every document object

      conn.Send(new QSetConfig());

      // textures are processed at the very end, once the data is actually possibly used
      foreach (var (qmat, rtex) in rendered_textures)
      {
        var qtex = GetTextureContent(qmat, rtex, out var data);
        conn.Send(qtex, data);
      }
      conn.Send(new QTexturesComplete());

      conn.Flush();
    }

    /// <summary>
    /// Serializes a hierarchy of objects shared between multiple Component Definitions or Model-Space
    /// </summary>
    class Documentsender
    {
      public readonly RhinoDoc doc;


      List<BaseDef> global_pending_cdefs = new List<BaseDef>();

      /// <summary> Tends to work better when done depth first </summary>
      PriorityQueue<BaseDef, double> pending_cdefs = new PriorityQueue<BaseDef, double>();
      Dictionary<InstanceDefinition, IDef> mapping = new Dictionary<InstanceDefinition, IDef>();

      public Documentsender(RhinoDoc doc) => this.doc = doc;

      public void SendRec(Connection conn, BaseDef base_cdef)
      {
        global_pending_cdefs.Add(base_cdef);
        while (global_pending_cdefs.Count > 0)
        {
          // Lists only the definitions queued at the start of this round. Definitions registered
          // during the round are pushed straight onto pending_cdefs and sent in the same round.
          // Unfinished ones wait for the next round, and every round ends with QModelComplete.
          conn.Send(new QStartUpdate(global_pending_cdefs.Select(cdef => cdef.id).ToArray()));
          foreach (var def in global_pending_cdefs)
          {
            pending_cdefs.Push(def, def.priority);
          }
          global_pending_cdefs.Clear();
          while (!pending_cdefs.Empty)
          {
            var current = pending_cdefs.Pop();
            // A null serializer means this definition has not been sent yet: its first chunk uses
            // QSetEntities, and later chunks use QAddEntities.
            bool is_new = current.cdef_serializer == null;
            if (is_new)
              current.cdef_serializer = new ComponentDefinitionSerializer(this, current.GetObjects());
            var serializer = current.cdef_serializer.SerializeMore();
            double[] bounding_rect = serializer.ConvertBBox(current.bbox);
            QCommandWithRawlength command;
            if (is_new)
              command = new QSetEntities(current.id, bounding_box: bounding_rect);
            else
              command = new QAddEntities(current.id, bounding_box: bounding_rect);
            conn.Send(command, serializer.GetBytes());
            if (current.cdef_serializer.Done)
            {
              current.cdef_serializer = null;  // allow it to be collected, because it refs the doc object
                                               // no longer need to ref the Rhino objects
            }
            else
            {
              // The cleared buffer belongs to the same serializer that cdef_serializer keeps, so
              // the next round continues from the next object with the id counter intact.
              serializer.ClearAndAddMore();
              global_pending_cdefs.Add(current);
            }
          }
          conn.Send(new QModelComplete(0));
        }
      }

      /// <summary>
      /// Gets or assigns an ID to the given instance definition
      /// (starting the serialization process if this is the first attempt to serialize them)
      /// </summary>
      public int RegisterInstanceDefinition(InstanceDefinition instance_definition)
      {
        if (!mapping.TryGetValue(instance_definition, out IDef idef))
        {
          // Instance definition ids are dense from 1. Id 0 is the model space, set in MDef.
          idef = new IDef(mapping.Count + 1, instance_definition);
          mapping[instance_definition] = idef;
          pending_cdefs.Push(idef, idef.priority);  // new cdef, prioritize as soon as possible
        }
        return idef.id;
      }
    }

    abstract class BaseDef
    {
      public int id;
      /// <summary>
      /// The lowest this number is, the sooner the instance containing this is evaluated
      /// </summary>
      public double priority;
      public BoundingBox bbox;
      public ComponentDefinitionSerializer cdef_serializer = null;
      public abstract IEnumerable<RhinoObject> GetObjects();
    }
    class MDef : BaseDef
    {
      RhinoDoc doc;
      public MDef(RhinoDoc doc)
      {
        this.id = 0;
        this.priority = 0;  // super important bro
        this.bbox = doc.Objects.BoundingBox;  // is bbox of everything unless it's empty
        this.doc = doc;
      }

      public override IEnumerable<RhinoObject> GetObjects()
      {
        var ret = new ObjectEnumeratorSettings();
        return doc.Objects.GetObjectList(ret);
      }
    }
    class IDef : BaseDef
    {
      InstanceDefinition instance;

      public IDef(int id, InstanceDefinition instance)
      {
        this.id = id;
        this.instance = instance;
        this.bbox = BoundingBox.Empty;
        var bbox_area = bbox.Area;
        this.priority = -bbox_area;
        foreach (var obj in instance.GetObjects())
        {
          if (obj.IsDeleted)  // should never happen, right? in a definition? who deleted them?
            continue;
          var geom = obj.Geometry;
          if (!geom.IsValid)  // sometimes when dragging and dropping in a definition, phantom invalid objects appear. yikes!
            continue;
          bbox.Union(geom.GetBoundingBox(accurate: false));
        }
      }

      public override IEnumerable<RhinoObject> GetObjects() => instance.GetObjects();
    }

    class ComponentDefinitionSerializer
    {
      Documentsender sender;
      IEnumerator<RhinoObject> objects_enumerator;
      Serializer serializer;

      public bool Done => serializer == null;

      public ComponentDefinitionSerializer(Documentsender sender, IEnumerable<RhinoObject> objects)
      {
        this.sender = sender;
        this.objects_enumerator = objects.GetEnumerator();
        this.serializer = MakeSerializer(sender.doc);
      }

      /// <summary>
      /// Serializes objects until either exhausting the object list or the serializer contains
      /// enough entities to be flushed.
      /// </summary>
      public Serializer SerializeMore()
      {
        var doc = this.sender.doc;
        var serializer = this.serializer;
        // Checked only before each object, so a single large mesh can push the buffer well past
        // ENOUGH_ITEMS.
        while (!serializer.ContainsEnoughItems)
        {
          if (!objects_enumerator.MoveNext())
          {
            // Done turns true, but the local reference is still returned so the last chunk is
            // sent.
            this.serializer = null;  // mark that this document has been fully serialized
            break;
          }
          var rhobj = objects_enumerator.Current;
          if (rhobj.IsDeleted) continue;

          var instance_obj = rhobj as InstanceObject;
          if (instance_obj != null)
          {
            int cdef_id = sender.RegisterInstanceDefinition(instance_obj.InstanceDefinition);
            var xform = instance_obj.InstanceXform;
            // Rhino uses row vectors, whereas vrsketch' units are actually coefficients
            var transformation = new double[4 * 4];
            for (int i = 0; i < 4; i++)
              for (int j = 0; j < 4; j++)
                transformation[i * 4 + j] = xform[j, i];
            for (int i = 12; i < 15; i++)  // the ones at theie bottom, 12 through 14
              transformation[i] = serializer.Convert(transformation[i]);  // convert them magic coefficients
            serializer.SerializeGroupInstance(cdef_id, transformation);
          } else {  // it's probably a Geometry (block)
            var geom = rhobj.Geometry;
            if (!geom.IsValid) continue;
            var curve = geom as Curve;
            if (curve != null)
            {
              if (curve.TryGetPolyline(out Polyline polyline))
                serialize_polyline(polyline, ref serializer);
              else
              {
                /* white lies or ill-defined curves may happen here. hopefully they're bounded inside
                   of drawing coordinates otherwise we're screwed
                */
                var polycurve = curve.ToPolyline(doc.ModelAbsoluteTolerance, doc.ModelAngleToleranceRadians, 0.0001, 10000);
                polyline = polycurve.ToPolyline();
                serialize_polyline(polyline, ref serializer);
                polycurve.Dispose();
              }
            }
            else
            {
              MeshingParameters render_meshing_parameters = rhobj.GetRenderMeshParameters();
              // Creates render meshes where needed; GetMeshes can still return null.
              rhobj.CreateMeshes(MeshType.Render, render_meshing_parameters, false);
              // See https://developer.rhino3d.com/guides/rhinocommon/mesh-from-surface-or-polysurface/
              // (This is still for the default material, colored, has normals and uv)
              Mesh[] meshes = rhobj.GetMeshes(MeshType.Render);
              if (meshes != null)
              {
                // These are indices into the document material table, which is why SendModel sends
                // every material slot in order.
                var front_mat_id = rhobj.GetMaterial(true).MaterialIndex;
                var back_mat_id = rhobj.GetMaterial(false).MaterialIndex;
                foreach (Mesh mesh in meshes)
                  serializer.SerializeMesh(mesh, front_mat_id, back_mat_id);
              }
            }
          }
        }
        return serializer;
      }


      private static void serialize_polyline(Polyline polyline1, ref Serializer c)
      {
        if (!polyline1.IsValid)
          return;
        // A polyline of n points yields n-1 separate, unshared edges. A closed polyline repeats
        // its first point, so the closing segment is included.
        for (int k = 1; k < polyline1.Count; k++)
          c.SerializeEdge(polyline1[k - 1], polyline1[k]);
      }
    }
  }
}

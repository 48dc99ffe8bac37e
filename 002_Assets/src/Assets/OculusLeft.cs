/*
 * Builds a skinned hand mesh from a packed binary asset, animates its bones from incoming data,
 * maps overlay ids to prefab overlays, and replays recorded session files. O_Hand decodes the mesh
 * once per side and shares it. Each enabled instance gets its own bone transforms and eases their
 * rotations toward targets set by UpdateHandFromCloud. SerializeVRTools walks prefabs and assets
 * by reflection to fill a static id-to-overlay map, which SetRemotePosition then uses to rebuild
 * ghost overlays from one frame of floats. VideoReader reads tagged blocks from a file and passes
 * each display block to SetRemotePosition once its timestamp is due.
 */
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using UnityEngine.XR;

namespace VRSketch4 {

	public class O_Hand : O_HeadSetAndController {

		public bool isRightHand;
		public TextAsset rightHandShape;


		struct HandSide {
			public int hand_index;
		}
		/// <summary>
		/// Negates all three components for hand index 0 and returns the vector unchanged
		/// otherwise. Negating every axis reverses the mesh's handedness, which is why GetHandShape
		/// also swaps triangle winding for that side.
		/// </summary>
		static Vector3 Mirror(Vector3 v, ref HandSide a)
		{
			if (a.hand_index == 0)
				v = -v;
			return v;
		}


		class HandShape {
			public readonly Mesh mesh;
			public struct Bone {
				public int bone_id;
				public int parent_id;
				public Vector3 position;
				public Quaternion rotation;
			}
			public readonly Bone[] bones;
			public bool bindposes_applied = false;
			public HandShape(Mesh mesh, Bone[] bones) {
				this.mesh = mesh;
				this.bones = bones;
			}
		}
		/// <summary>
		/// Static cache shared by every O_Hand, indexed by hand side, so each side's mesh is
		/// decoded once and reused by all instances.
		/// </summary>
		static HandShape[] _hand_shapes = new HandShape[2];

		/// <summary>
		/// On the first request for a side, decodes this instance's rightHandShape bytes in a fixed
		/// order: vertex and triangle counts, vertices, a skipped block, ushort triangle indices,
		/// short-packed normals, four bone weights per vertex, then bones. Reading out of that
		/// order misaligns everything after it.
		/// </summary>
		HandShape GetHandShape() {
			HandSide a;
			a.hand_index = isRightHand ? 1 : 0;
			if (_hand_shapes[a.hand_index] == null) {
				Mesh mesh = new Mesh();
				var deser = new BinaryUnbuilder(rightHandShape.bytes);
				int vertices_count = deser.NextInt();
				int triangles_count = deser.NextInt();
				Vector3[] vertices = new Vector3[vertices_count];
				for (int i = 0; i < vertices_count; i++)
					vertices[i] = Mirror(deser.NextVector3(), ref a);
				mesh.vertices = vertices;
				deser.Position += 8 * vertices_count;	// normals skipped now
				int[] triangles = new int[triangles_count];
				for (int i = 0; i < triangles_count; i++)
					triangles[i] = deser.NextUShort();
				// Swapping the last two indices of each triangle reverses its winding. For example
				// (0,1,2) becomes (0,2,1), which counters the negation done by Mirror.
				if (a.hand_index == 0)	// swap triangles
					for (int i = 2; i < triangles_count; i += 3) {
						int swap = triangles[i - 1];
						triangles[i - 1] = triangles[i];
						triangles[i] = swap;
					}
				mesh.triangles = triangles;
				for (int i = 0; i < vertices_count; i++) {
					// Each normal component is a short divided by 16384, so 16384 becomes 1.0 and
					// -8192 becomes -0.5.
					short x = deser.NextShort();
					short y = deser.NextShort();
					short z = deser.NextShort();
					vertices[i] = Mirror(
						new Vector3(x, y, z) * (1.0f / 16384),
						ref a);
				}
				mesh.normals = vertices;
				var boneWeights = new BoneWeight[vertices_count];
				for (int i = 0; i < vertices_count; i++) {
					boneWeights[i].boneIndex0 = deser.NextShort();
					// Weights are ushorts scaled by 1/32768, so 32768 maps to a weight of 1.0.
					boneWeights[i].weight0 = deser.NextUShort() * (1.0f / 32768);
					boneWeights[i].boneIndex1 = deser.NextShort();
					boneWeights[i].weight1 = deser.NextUShort() * (1.0f / 32768);
					boneWeights[i].boneIndex2 = deser.NextShort();
					boneWeights[i].weight2 = deser.NextUShort() * (1.0f / 32768);
					boneWeights[i].boneIndex3 = deser.NextShort();
					boneWeights[i].weight3 = deser.NextUShort() * (1.0f / 32768);
				}
				mesh.boneWeights = boneWeights;
				int bones_count = deser.NextInt();
				Debug.Assert(bones_count >= 0 && bones_count < 32768);
				var bones = new HandShape.Bone[bones_count];
				for (int i = 0; i < bones_count; i++) {
					bones[i].bone_id = deser.NextShort();
					bones[i].parent_id = deser.NextShort();
					bones[i].position = Mirror(deser.NextVector3(), ref a);
					// Bone rotations are stored as Euler angles and, unlike positions, are not
					// passed through Mirror.
					bones[i].rotation = Quaternion.Euler(deser.NextVector3());
				}
				mesh.UploadMeshData(true);    // destroy local mesh
				_hand_shapes[a.hand_index] = new HandShape(mesh, bones);
			}
			return _hand_shapes[a.hand_index];
		}

		Transform[] tr_bones;
		Quaternion[] q_sources, q_currents, q_targets;

		/// <summary>
		/// Creates a fresh Transform for every bone on each enable. All bones are created before
		/// any parenting, because a bone may name a parent with a higher index. A parent_id outside
		/// the bone range attaches that bone to the hand itself.
		/// </summary>
		protected override void OnEnable() {
            base.OnEnable();
			var hd = GetHandShape();
			SkinnedMeshRenderer rend = GetComponentInChildren<SkinnedMeshRenderer>();
			rend.sharedMesh = hd.mesh;
			tr_bones = new Transform[hd.bones.Length];
			for (int i = 0; i < hd.bones.Length; i++)
				tr_bones[i] = new GameObject("bone").transform;
			for (int i = 0; i < hd.bones.Length; i++) {
				int parent_id = hd.bones[i].parent_id;
				if (parent_id >= 0 && parent_id < hd.bones.Length)
					tr_bones[i].parent = tr_bones[parent_id];
				else
					tr_bones[i].parent = this.transform;
			}
			// The rotation arrays are allocated only when null, so they survive disable and
			// re-enable and keep the size from their first allocation.
			if (q_sources == null)
				q_sources = new Quaternion[hd.bones.Length];
			if (q_currents == null)
				q_currents = new Quaternion[hd.bones.Length];
			if (q_targets == null)
				q_targets = new Quaternion[hd.bones.Length];
			for (int i = 0; i < hd.bones.Length; i++) {
				var rot = hd.bones[i].rotation;
				tr_bones[i].localPosition = hd.bones[i].position;
				tr_bones[i].localRotation = rot;
				tr_bones[i].localScale = Vector3.one;
				q_sources[i] = rot;
				q_currents[i] = rot;
				q_targets[i] = rot;
			}
			// Bind poses belong to the shared mesh, so they are computed once from whichever
			// instance enables first. Each matrix is the inverse of that bone's transform relative
			// to the hand root, taken in the rest pose set just above.
			if (!hd.bindposes_applied) {
				var mats = new Matrix4x4[hd.bones.Length];
				var current_localtoworld = this.transform.localToWorldMatrix;
				for (int i = 0; i < hd.bones.Length; i++)
					mats[i] = tr_bones[i].worldToLocalMatrix * current_localtoworld;
				hd.mesh.bindposes = mats;
				hd.bindposes_applied = true;
			}
			rend.bones = tr_bones;
		}

		/// <summary>
		/// Destroys the bone objects and clears tr_bones. UpdateHandPoses and the bone part of
		/// UpdateHandFromCloud then do nothing until the next OnEnable.
		/// </summary>
		protected override void OnDisable() {
            base.OnDisable();
			if (tr_bones != null) {
				foreach (var tr in tr_bones)
					if (tr && tr.gameObject)
						tr.gameObject.DestroyGameObject();
				tr_bones = null;
			}
		}

		/// <summary>
		/// Always consumes one float scale factor. It then reads one packed int per bone, but only
		/// when bones exist and num_words covers the factor plus every bone. Otherwise the bone
		/// ints are left unread.
		/// </summary>
		public void UpdateHandFromCloud(Vector3 p, Quaternion q, Vector3 scale, BinaryUnbuilder b, int num_words) {
			float scale_factor = b.NextFloat();
			if (tr_bones != null && num_words >= 1 + tr_bones.Length) {
				for (int i = 0; i < tr_bones.Length; i++) {
					int rot = b.NextInt();
					// Three 10-bit fields sit at bits 20-29, 10-19 and 0-9. Each value from 0 to
					// 1023 maps to degrees by ×360/1024, so 256 gives 90 degrees.
					int xrot = (rot >> 20) & 0x3FF;
					int yrot = (rot >> 10) & 0x3FF;
					int zrot = (rot >>  0) & 0x3FF;
					Quaternion nq = Quaternion.Euler(xrot * 360.0f / 1024, yrot * 360.0f / 1024, zrot * 360.0f / 1024);
					q_targets[i] = nq;
					// The new source is the pose currently shown, so interpolation restarts from
					// wherever the previous blend had reached instead of jumping.
					q_sources[i] = q_currents[i];
				}
			}
			UpdateFromCloud(p, q, scale * scale_factor, 0.0f);
		}

		/// <summary>
		/// Blends each bone from source to target by fraction_time, where 0 gives the source and 1
		/// gives the target. The result is recorded as current and applied as a world rotation
		/// composed with the hand's own rotation.
		/// </summary>
		protected override void UpdateHandPoses(float fraction_time) {
			if (tr_bones == null) return;
			var q = this.transform.rotation;
			for (int i = 0; i < tr_bones.Length; i++) {
				Quaternion nq = Quaternion.Lerp(q_sources[i], q_targets[i], fraction_time);
				q_currents[i] = nq;
				tr_bones[i].rotation = q * nq;
			}
		}
	}



	public class SerializeVRTools {
		public const float NETWORK_UPDATE_TIME = 0.05f;

		OverlayList model_ghosts;

		/// <summary>
		/// GameObjects already visited during one registration pass. It stops reference cycles from
		/// recursing forever, and RegisterDone clears it.
		/// </summary>
		static HashSet<GameObject> seen = new HashSet<GameObject>();
		/// <summary>
		/// Maps overlay_id to its prefab Overlay. It persists across passes and is read by
		/// SetRemotePosition and TryGetPrefabOverlay.
		/// </summary>
		static Dictionary<int, Overlay> prefabs_overlays = new Dictionary<int, Overlay>();

		/// <summary>
		/// Visits a GameObject once, walks the public Object-typed fields of each MonoBehaviour on
		/// it, then recurses into its children. Paths are passed as Func&lt;string&gt; so the text
		/// is built only when an error is logged.
		/// </summary>
		public static void RegisterPrefabs(GameObject go, System.Func<string> path) {
			if (!seen.Add(go))
				return;
			var transform = go.transform;
			var comps = transform.GetComponents<MonoBehaviour>();
			for (int i = 0; i < comps.Length; i++) {
				var mb = comps[i];
				WalkFields(mb, () => string.Format("{0}:{1}", path(), mb.GetType().Name));
			}
			for (int i = transform.childCount - 1; i >= 0; i--) {
				var go1 = transform.GetChild(i).gameObject;
				RegisterPrefabs(go1, () => string.Format("{0} / {1}: {2}", path(), i, go1.name));
			}
		}
		public static void RegisterPrefabs(ScriptableObject sobj, System.Func<string> path) {
			WalkFields(sobj, path);
		}
		private static void WalkField(object obj, System.Func<string> path) {
			// Casting to UnityEngine.Object makes this comparison use Unity's null check, so
			// destroyed references are skipped too. Objects that are not a GameObject, Component
			// or ScriptableObject are ignored.
			if ((obj as Object) != null) {
				GameObject gameObj;
				if ((gameObj = obj as GameObject) != null)
					RegisterPrefabs(gameObj, () => path() + "[GameObject]");
				else {
					Component comp;
					if ((comp = obj as Component) != null)
						RegisterPrefabs(comp.gameObject, () => string.Format("{0}[{1}]", path(), obj.GetType().Name));
					else {
						ScriptableObject sobj;
						if ((sobj = obj as ScriptableObject) != null)
							RegisterPrefabs(sobj, () => path() + "[ScriptableObject]");
					}
				}
			}
		}
		/// <summary>
		/// Registers comp if it is an Overlay, then uses reflection over its public fields to
		/// follow fields whose type derives from UnityEngine.Object, plus arrays of such types.
		/// Lists and other collections are not followed.
		/// </summary>
		private static void WalkFields(Object comp, System.Func<string> path) {
			if (comp == null) {
				Debug.LogError("null in WalkFields! MonoBehaviour may be missing its script. " + path());
				return;
			}
			if (comp is Overlay)
				RegisterPrefabOverlay((Overlay)comp, path);
			var type = comp.GetType();
			var fields = type.GetFields();
			for (int j = 0; j < fields.Length; j++) {
				var fld = fields[j];
				var ty = fld.FieldType;
				if (ty.IsSubclassOf(typeof(Object))) {
					WalkField(fld.GetValue(comp), () => string.Format("{0}.{1}", path(), fld.Name));
				} else if (ty.IsArray && ty.GetElementType().IsSubclassOf(typeof(Object))) {
					var ar = (System.Array)fld.GetValue(comp);
					if (ar != null) {
						int ii = 0;
						foreach (var x in ar) {
							int i = ii;  // closure capture
							WalkField(x, () => string.Format("{0}.{1}[{2}]", path(), fld.Name, i));
							ii++;
						}
					}
				}
			}
		}
		/// <summary>
		/// An id of 0 or a duplicate id is logged but still stored. With a duplicate, the overlay
		/// registered last replaces the earlier one.
		/// </summary>
		public static void RegisterPrefabOverlay(Overlay ov, System.Func<string> path) {
			if (ov.overlay_id == 0)
				Debug.LogError("null overlay_id: " + path());
			if (prefabs_overlays.ContainsKey(ov.overlay_id))
				Debug.LogError("duplicate overlay_id " + ov.overlay_id + ": " + path() + " and "
					+ prefabs_overlays[ov.overlay_id].gameObject.name);
			prefabs_overlays[ov.overlay_id] = ov;
		}
		internal static void RegisterDone() {
			seen.Clear();
		}

		public static bool TryGetPrefabOverlay(int overlay_id, out Overlay ov
        ) {
			return prefabs_overlays.TryGetValue(overlay_id, out ov);
		}

		internal SerializeVRTools(Transform parent = null) {
			model_ghosts = new OverlayList("Ghosts", parent);
		}

        internal void ShutDown() {
			model_ghosts.Destroy();
		}

        /// <summary>
        /// Frame layout as floats: a timestamp (ignored), a scale, then records. Each record starts
        /// with an overlay id. A non-negative id is drawn as a ghost of the matching prefab. A
        /// negative id unfreezes that ghost. Trailing bytes that do not fill a float are dropped.
        /// </summary>
        internal float SetRemotePosition(byte[] rawdata) {
			var dataarray = new float[rawdata.Length / sizeof(float)];
			System.Buffer.BlockCopy(rawdata, 0, dataarray, 0, dataarray.Length * sizeof(float));
			var deser = new Deserialization(dataarray);
			deser.NextFloat();   // timestamp
			float scale = deser.NextFloat();
			float inv_scale = 1.0f / scale;
			
			// Start and Done bracket one pass of NextOverlay calls on the ghost list.
			model_ghosts.Start();
			while (deser.HasMoreData()) {
				float fl_ovl_id = deser.NextFloat();
				int ovl_id = (int)fl_ovl_id;
				if (ovl_id >= 0) {
					Overlay prevref;
					if (!prefabs_overlays.TryGetValue(ovl_id, out prevref)) {
						Debug.LogError("Overlay not found: " + fl_ovl_id);
						// An unknown id ends the frame at once and returns a scale of 1.0.
						return 1.0f;
					}
					var localScale = prevref.transform.localScale;
					prevref = model_ghosts.NextOverlay(prevref);
					// The prefab scale is divided by the frame scale. With a scale of 2 and a
					// prefab localScale of (1,1,1), the ghost is deserialized with (0.5,0.5,0.5).
					prevref.DeserializeOverlay(deser, Vector3.Scale(localScale, new Vector3(inv_scale, inv_scale, inv_scale)));
					// Geometry records carry one extra int, consumed here, which is used to freeze
					// the most recent overlay.
					if (prevref is O_Geometry)
						model_ghosts.FreezeMostRecentOverlay(prevref, deser.NextInt());
				}
				else {
					model_ghosts.UnfreezeOverlay(ovl_id);
				}
			}
			model_ghosts.Done();
			return scale;
		}
	}
	public abstract class VideoReaderWriter {
		public enum CtrlButtons {
			Grip=4,
			Touchpad=2,
			Trigger=1,
			Menu=8,
		}
		/// <summary>
		/// Each tag packs four ASCII characters with the first in the low byte, which matches
		/// BinaryReader.ReadInt32's little-endian read of those bytes in the file.
		/// </summary>
		protected const int TAG_DISP = (byte)'D' + ((byte)'I' << 8) + ((byte)'S' << 16) + ((byte)'P' << 24);
		protected const int TAG_CTRL = (byte)'C' + ((byte)'T' << 8) + ((byte)'R' << 16) + ((byte)'L' << 24);
		protected const int TAG_MVMD = (byte)'M' + ((byte)'V' << 8) + ((byte)'M' << 16) + ((byte)'D' << 24);
		protected static readonly byte[] HEADER = { 86, 82, 45, 49, 46, 48, 118, 10 };   // "VR-1.0v\n"

		public abstract void Open(string filename);
		public abstract void Close();
		public abstract void DoFixedUpdate();
        public virtual void DoPositionUpdate() { }
	}
	public class VideoReader : VideoReaderWriter {
		string filename;
		System.IO.BinaryReader reader;
		byte[] video_frame;
		BaroqueUI.Timed.Time next_time;

		SerializeVRTools serialize_vr_tools;
        public int[] ctrl_buttons;
        public Vector3 current_position { get; private set; }
		public Quaternion current_rotation { get; private set; }
		public float current_scale { get; private set; }

		public override void Open(string filename) {
			var parent = SceneLoader.Get<Model>().transform;
			Open(filename, new System.IO.FileStream(filename, System.IO.FileMode.Open), parent);
		}
		/// <summary>
		/// Rejects the stream unless its first bytes equal HEADER. A short read also fails the
		/// comparison. The rest of the file is a series of blocks, each an int tag, an int length
		/// and that many bytes.
		/// </summary>
		public void Open(string filename, System.IO.Stream stream, Transform parent) {
			this.filename = filename;
			reader = new System.IO.BinaryReader(stream);
			var header = reader.ReadBytes(HEADER.Length);
			if (!System.Linq.Enumerable.SequenceEqual(HEADER, header))
				throw new System.IO.IOException("Not a VRSketch video file: " + filename);
			serialize_vr_tools = new SerializeVRTools(parent);
            ctrl_buttons = null;
            current_scale = 1.0f;
        }
		public override void Close() {
			reader.Close();
            if (serialize_vr_tools != null)
				serialize_vr_tools.ShutDown();
		}

		/// <summary>
		/// On seekable streams, the length is checked against the remaining bytes before reading,
		/// so a corrupt large length fails without a huge read. Other streams rely on the
		/// short-read check.
		/// </summary>
		private byte[] ReadExactly(int length) {
			if (length < 0)
				throw new System.IO.IOException("Invalid block length in file: " + filename);
			var stream = reader.BaseStream;
			if (stream.CanSeek && length > stream.Length - stream.Position)
				throw new System.IO.EndOfStreamException("Truncated file: " + filename);
			var block = reader.ReadBytes(length);
			if (block.Length != length)
				throw new System.IO.EndOfStreamException("Truncated file: " + filename);
			return block;
		}

		/// <summary>
		/// NegativeInfinity means playback has not started yet. Afterwards this holds the file
		/// timestamp minus the game time at start.
		/// </summary>
		double time_delta = double.NegativeInfinity;

		/// <summary>
		/// Reads blocks until a display block, storing it in video_frame and returning its leading
		/// float timestamp. Control and move-model blocks update state in passing, and unknown tags
		/// are skipped after their payload is consumed. End of file is recognised only at a tag
		/// boundary and returns PositiveInfinity.
		/// </summary>
		private double ReadNextVideoFrame() {
			if (ctrl_buttons == null)
				ctrl_buttons = new int[2];
			while (true) {
				video_frame = null;
				int tag;
				try {
					tag = reader.ReadInt32();
				} catch (System.IO.EndOfStreamException) {
					return double.PositiveInfinity;
				}
				int length = reader.ReadInt32();
				var block = ReadExactly(length);
				switch (tag) {
				case TAG_DISP:
					if (block.Length < sizeof(float))
						throw new System.IO.IOException("Invalid frame block in file: " + filename);
					video_frame = block;
					float[] ts = new float[1];  // timestamp
					System.Buffer.BlockCopy(video_frame, 0, ts, 0, sizeof(float));
					return ts[0];
				case TAG_CTRL:
					if (block.Length < 2 * sizeof(int))
						throw new System.IO.IOException("Invalid controller block in file: " + filename);
					// Only the first two ints are copied, one button mask per controller. Any
					// extra bytes are ignored.
					System.Buffer.BlockCopy(block, 0, ctrl_buttons, 0, 2 * sizeof(int));
					break;
				case TAG_MVMD:
					float[] dataarray = new float[length / sizeof(float)];
					// A move-model block needs at least seven floats (28 bytes), as read by
					// SetMoveModelData.
					if (dataarray.Length < 7)
						throw new System.IO.IOException("Invalid move-model block in file: " + filename);
					System.Buffer.BlockCopy(block, 0, dataarray, 0, dataarray.Length * sizeof(float));
					SetMoveModelData(dataarray);
					break;
				default:
					Debug.Log("Unknown tag in file " + filename);
					break;
				}
			}
		}
		/// <summary>
		/// The first call waits for Selection to be ready, then aligns file time to game time. For
		/// example, a first timestamp of 3.0 at game time 100.0 gives a delta of -97, so a frame
		/// stamped 3.5 shows at 100.5. At most one frame is applied per call.
		/// </summary>
		public override void DoFixedUpdate() {
			if (time_delta == double.NegativeInfinity) {	// first frame
				if (!Selection.IsReady())
					return;
				next_time = BaroqueUI.Timed.time;
				time_delta = ReadNextVideoFrame() - next_time.seconds;
				if (time_delta == double.PositiveInfinity)     // first frame immediately at EOF
					next_time.seconds = double.PositiveInfinity;
			}
			if (BaroqueUI.Timed.time >= next_time) {
				current_scale = serialize_vr_tools.SetRemotePosition(video_frame);
				// At end of file, PositiveInfinity minus the delta stays infinite, so no further
				// frame becomes due and ReplayFinished turns true.
				next_time.seconds = ReadNextVideoFrame() - time_delta;
			}
		}

        public bool ReplayFinished() {
			return next_time.seconds == double.PositiveInfinity;
		}

		/// <summary>
		/// The first seven floats are position x, y, z, Euler angles in degrees, and scale. That
		/// scale is replaced by SetRemotePosition's result when the next frame is shown.
		/// </summary>
		private void SetMoveModelData(float[] mmd) {
			current_position = new Vector3(mmd[0], mmd[1], mmd[2]);
			current_rotation = Quaternion.Euler(mmd[3], mmd[4], mmd[5]);
			current_scale = mmd[6];
		}
	}

}

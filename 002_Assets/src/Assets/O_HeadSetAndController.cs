/*
 * Shows another user's headset or controller as an overlay whose pose is smoothed between network
 * updates. Each incoming pose makes the current pose the source and the new pose the target.
 * UpdatePosition, which runs every frame from Update, blends source to target over
 * estimated_unit_frame_time. It then pushes the result to the transform, the brightened material,
 * the body attachment and the hand poses. The material switches to a fade-out copy when the local
 * head comes close or reception looks bad.
 */
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;
using VRSketchCloud;

namespace VRSketch4 {
	public class O_HeadSetAndController : Overlay {
        
		public Renderer brighterColorRenderer;
		public Transform bodyAttach;
		public Renderer bodyRenderer;
		public Renderer vlineRenderer;
		public HeadSetUserName headSetUserName;
		public TeleportArc teleportArc;
		public Collider fadeOutCollider;
		public Material fadeOutMaterial;
		public MeshRenderer[] fadeOutButtons;

		/// <summary>
		/// default(Color) equals Color.clear, which SetBrighterColor treats as no player colour
		/// assigned.
		/// </summary>
		private Color player_color = default(Color);

		Vector3 source_position, current_position, target_position;
		Quaternion source_rotation, current_rotation, target_rotation;
		Vector3 source_scale, current_scale, target_scale;
		float source_brightness, current_brightness, target_brightness;
		/// <summary>
		/// source_time.seconds of zero means no blend has started, so the next UpdatePosition snaps
		/// straight to the target.
		/// </summary>
		Timed.Time source_time, estimated_frame_end;
		float estimated_unit_frame_time;

		internal bool hide_vline;

		Material own_opaque_mat, own_fadeout_mat;
		internal int source_client_id;

		public void SetPlayerColor(Color player_color) {
			if (player_color == this.player_color)
				return;
			this.player_color = player_color;
			// Reading rend.materials gives this renderer its own material instances, so the tint
			// does not leak to shared materials; each _Color keeps its existing alpha.
			foreach (var rend in GetComponentsInChildren<Renderer>()) {
				var materials = rend.materials;
				foreach (var mat in materials) {
					if (mat == null)
						continue;
					if (mat.HasProperty("_Color"))
						mat.color = player_color.CustomizeAlpha(mat.color.a);
					if (mat.HasProperty("g_vOutlineColor"))
						mat.SetColor("g_vOutlineColor", player_color);
					if (mat.HasProperty("g_vMaskedOutlineColor"))
						mat.SetColor("g_vMaskedOutlineColor", player_color * 0.831f);
				}
			}
		}

		protected virtual void OnEnable() {
		}

		protected virtual void OnDisable() {
			// Resetting the clock makes the pose snap on re-enable instead of blending from a
			// stale pose.
			source_time.seconds = 0.0;
		}

		void SetTargetPosition(Vector3 position, Quaternion rotation, Vector3 scale, float brightness = 0.0f)
		{
			target_position = position;
			target_rotation = rotation;
			target_scale = scale;
			target_brightness = brightness;
			source_position = current_position;
			source_rotation = current_rotation;
			source_scale = current_scale;
			source_brightness = current_brightness;
			// The clock restarts only if it is already running; at zero, UpdatePosition sets it
			// and uses fraction 1.
			if (source_time.seconds > 0.0)
				source_time = Timed.time;
			UpdatePosition();
		}

		void UpdatePosition() {
			// The predicted frame end never moves backward. For example, with a 0.1 s window,
			// source_time 10.0, time 10.03 and deltaTime 0.02, t is 10.05 and the fraction is 0.5.
			// The Lerp and Slerp calls clamp fractions above 1 to the target.
			Timed.Time t = Timed.time + Mathf.Min(Time.deltaTime, estimated_unit_frame_time);
			estimated_frame_end = Timed.Time.Max(estimated_frame_end, t);
			float fraction_time = (estimated_frame_end - source_time) / estimated_unit_frame_time;
			if (source_time.seconds == 0.0) {
				source_time = Timed.time;
				fraction_time = 1.0f;
			}
			Debug.Assert(fraction_time >= 0.0f);
			current_position = Vector3.Lerp(source_position, target_position, fraction_time);
			current_rotation = Quaternion.Slerp(source_rotation, target_rotation, fraction_time);
			current_scale = Vector3.Lerp(source_scale, target_scale, fraction_time);
			current_brightness = Mathf.Lerp(source_brightness, target_brightness, fraction_time);
			var mod = transform;
			mod.localPosition = current_position;
			mod.localRotation = current_rotation;
			mod.localScale = current_scale;
			float extra_alpha, bad_reception;
			SetBrighterColor(current_brightness, out extra_alpha, out bad_reception);
			UpdateBodyPosition(current_rotation, extra_alpha, bad_reception);
			UpdateHandPoses(fraction_time);
		}

		protected virtual void UpdateHandPoses(float fraction_time) {
		}

		internal void UpdateBodyPosition(Quaternion current_rotation, float extra_alpha = 1.0f, float bad_reception = 0.0f) {
			if (bodyAttach != null) {
				// The body is counter-rotated so it stays upright whatever the head's rotation.
				bodyAttach.localRotation = Quaternion.Inverse(current_rotation);
				var bodymat = bodyRenderer.material;
				var c = bodymat.color;
				float length = bodyAttach.lossyScale.y;
				// Alpha falls with the body's world height: length 1 gives 1.0, 2 gives 0.5, and 3
				// or more gives 0.
				c.a = Mathf.Clamp01(1.5f - length * 0.5f) * extra_alpha;
				bodymat.color = c;
				bodymat.SetVector("_BadReception", new Vector4(bad_reception, 1.0f / transform.lossyScale.y, transform.position.y));
				float distAcross = Vector3.Distance(bodyAttach.position, Baroque.GetHeadTransform().position);
				// This ratio approximates apparent size. Below 0.05 a vertical marker line fades
				// in; for example, length 0.02 at distance 3 gives about 0.005, so alpha is about
				// 0.9.
				float l_over_d = length / (distAcross + 1.0f);
				if (l_over_d < 0.05f && !hide_vline) {
					float targetAlpha = 1.0f - l_over_d / 0.05f;
					// A two-point line mesh from the origin straight up is built once and then
					// reused.
					if (vlineRenderer.GetComponent<MeshFilter>().sharedMesh == null) {
						var vmesh = new Mesh();
						vmesh.SetVertices(new List<Vector3> { Vector3.zero, new Vector3(0.0f, 1.0f, 0.0f) });
						vmesh.SetIndices(new int[] { 0, 1 }, MeshTopology.Lines, 0);
						vlineRenderer.GetComponent<MeshFilter>().sharedMesh = vmesh;
					}
					var vmat = vlineRenderer.material;
					vmat.SetFloat("_Alpha", targetAlpha);
					vlineRenderer.transform.localScale = Vector3.one * (500.0f / transform.lossyScale.y);
					vlineRenderer.gameObject.SetActive(true);
				}
				else
					vlineRenderer.gameObject.SetActive(false);
			}
		}

		private void Update() {
			UpdatePosition();
			if (teleportArc != null) {
				// movement holds last frame's model worldToLocal, so multiplying it by the current
				// localToWorld gives the model's motion since then. That motion is applied to the
				// arc's points, vectors and thickness before the current inverse is stored for the
				// next frame.
				if (teleportArc.time_out > Timed.time) {
					var model = SceneLoader.Get<Model>().transform;
					var model_motion = model.localToWorldMatrix * teleportArc.movement;
					teleportArc.movement = model.worldToLocalMatrix;
					teleportArc.startPos = model_motion.MultiplyPoint(teleportArc.startPos);
					teleportArc.projectileVelocity = model_motion.MultiplyVector(teleportArc.projectileVelocity);
					float scale = model_motion.lossyScale.y;
					teleportArc.initial_beam_thickness *= scale;
					teleportArc.final_beam_thickness *= scale;
					teleportArc.current_half_gravity = model_motion.MultiplyVector(teleportArc.current_half_gravity);
					if (teleportArc.floor_point != null)
						teleportArc.floor_point = model_motion.MultiplyPoint(teleportArc.floor_point.Value);
					teleportArc.DrawArc();
				}
				else
					teleportArc.Hide();
			}
		}

		internal override void SerializeOverlay(ISerialization ser) {
			throw new System.InvalidOperationException();
		}
		internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale) {
			var p = deser.NextVector3();
			var q = deser.NextQuaternion();
			// Deserialized poses blend over 0.05 s, while cloud updates (below) blend over 0.1 s.
			estimated_unit_frame_time = 0.05f;
			SetTargetPosition(p, q, scale);
		}
		internal void UpdateFromCloud(Vector3 p, Quaternion q, Vector3 scale, float brighter_color) {
			estimated_unit_frame_time = 0.1f;
			SetTargetPosition(p, q, scale, brighter_color);
		}
		internal void UpdateFromCloud(Vector3 p, Quaternion q, Vector3 scale)
		{
			UpdateFromCloud(p, q, scale, 0.0f);
		}
		internal void SetUserName(string username, int flags = 0) {
			if (headSetUserName != null)
				headSetUserName.SetUserName(username, flags);
		}

		void SetBrighterColor(float brighter_color, out float extra_alpha, out float bad_reception) {
			extra_alpha = 1.0f;
			bad_reception = 0.0f;
			if (brighterColorRenderer != null) {
				// The renderer's own material is captured once; a fade-out copy exists only when a
				// fade-out collider is set.
				if (own_opaque_mat == null) {
					own_opaque_mat = brighterColorRenderer.material;
					if (fadeOutCollider != null) {
						Debug.Assert(fadeOutMaterial != null);
						own_fadeout_mat = new Material(fadeOutMaterial);
					}
				}
				Color c;
				// The square root strengthens the brightening: brighter_color 0.25 blends halfway
				// to white.
				if (player_color != Color.clear)
					c = Color.Lerp(player_color, Color.white, Mathf.Pow(brighter_color, 0.5f));
				else
					c = own_opaque_mat.color;
				if (fadeOutCollider != null) {
					Vector3 headpos = Baroque.GetHeadTransform().position;
					Vector3 pos = fadeOutCollider.ClosestPoint(headpos);
					float dist = Vector3.Distance(headpos, pos);
					float clear = 0.12f;		// in absolute distance
					float opaque = clear + 0.11f * transform.lossyScale.y;		// larger scale => larger headset
					// At scale 1, opaque is 0.23. A head 0.175 away gives fadeDist 0.5 and alpha
					// 0.5; closer than 0.12 gives alpha 0 because SmoothStep clamps.
					float fadeDist = (dist - clear) / (opaque - clear);
					extra_alpha = Mathf.SmoothStep(0.0f, 1.0f, fadeDist);
				}
				c.a = extra_alpha;
				if (fadeOutButtons != null) {
					foreach (var mrend in fadeOutButtons)
						mrend.enabled = (extra_alpha > 0.85f);
				}
				if (source_client_id != 0) {
					// Without a flagged bad connection, reception degrades once 2.5 s pass with no
					// new pose; after 3 s the value is 0.5.
					if (DSoundNetwork.bad_connections.Contains(source_client_id))
						bad_reception = 1.0f;
					else if (source_time.seconds > 0.0)
						bad_reception = Mathf.Max(0.0f, Timed.time - source_time - 2.5f);
				}
				Material new_mat = own_opaque_mat;
				// The fade-out material is used only when it exists; otherwise the opaque material
				// still receives the reduced alpha in c.
				if (extra_alpha < 0.99f || bad_reception > 0.0f) {
					bad_reception = Mathf.SmoothStep(0.0f, 1.0f, bad_reception);
					if (own_fadeout_mat != null) {
						new_mat = own_fadeout_mat;
						new_mat.SetVector("_BadReception", new Vector4(bad_reception, 1.0f / transform.lossyScale.y, transform.position.y));
					}
				}
				new_mat.color = c;
				brighterColorRenderer.material = new_mat;
			}
		}
	}
}

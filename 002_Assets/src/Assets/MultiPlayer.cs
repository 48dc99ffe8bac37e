/*
 * Builds and parses the binary position packets that let players in a shared VR session see each
 * other. On the sending side, TryGetPositionUpdate throttles sends to the network period and calls
 * GetPositionUpdate. That method writes the model scale, headset, tracked controllers, teleport
 * beam and, optionally, tool overlays into the shared static _bbuild, in model-local coordinates.
 * On the receiving side, the Msg* callbacks keep other_players, keyed by server id, in step with
 * connections, and CloudPlayerPosition decodes one packet into that player's ghost overlay lists.
 * Players not heard from within the timeout lose their models but keep their entry. The voice mute
 * state lives in the enabled flag of a child VoiceBroadcastTrigger and is mirrored into
 * MySettings.flags.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using BaroqueUI;
using Dissonance;


namespace VRSketchCloud
{
	public class MultiPlayer : MonoBehaviour
	{
		/// <summary>
		/// Seconds between two position packets; TryGetPositionUpdate advances
		/// next_sending_position by this amount.
		/// </summary>
		public const float NETWORK_UPDATE_TIME = 0.1f;

		/// <summary>
		/// Object ids go in the low 8 bits of each record header, and GetGhostPrefab also uses them
		/// as indexes into ghostPrefabs.
		/// </summary>
		public const int OID_HEADSET = 0;
		public const int OID_CTRL_VIVE = 1;
		public const int OID_CTRL_OCULUS_LEFT = 2;
		public const int OID_CTRL_OCULUS_RIGHT = 3;
		public const int OID_TELEPORT_BEAM = 4;
		public const int OID_HAND_LEFT = 5;
		public const int OID_HAND_RIGHT = 6;

		/// <summary>
		/// Indexed by object id; each OtherPlayer instantiates its own copies lazily from this
		/// array.
		/// </summary>
		public VRSketch4.O_HeadSetAndController[] ghostPrefabs;
		public AudioSource bellAudioSource;
		public MuteIndicator[] muteIndicators;

		static PlayerSettings _my_settings = null;
		/// <summary>
		/// One builder reused by every GetPositionUpdate call and by MPSerialization, so overlay
		/// data lands in the same packet as the poses; it is cleared at the start of each build.
		/// </summary>
		static VRSketch4.BinaryBuilder _bbuild = new VRSketch4.BinaryBuilder();
		static VRSketch4.ISerialization _bbuild_ser = new MPSerialization();

		/// <summary>
		/// Earliest time the next packet may be sent.
		/// </summary>
		BaroqueUI.Timed.Time next_sending_position;
		Dictionary<int, OtherPlayer> other_players = new Dictionary<int, OtherPlayer>();
		/// <summary>
		/// Host, TCP port, UDP port and room key, held from MsgSoundServer until the next
		/// MsgConnected.
		/// </summary>
		string[] pending_sound_keys;
		/// <summary>
		/// Compared with ToolBase.selection_overlays_tag; a mismatch makes the next packet carry
		/// selection overlays and be marked required. MsgConnected replaces it with a fresh object
		/// so a newly joined player receives them.
		/// </summary>
		object selection_overlays_tag;

		// constants
		const float PLAYER_POSITION_TIMEOUT = 5f;


		/// <summary>
		/// Hue is the fractional part of abs(hash × 0.0000123): a hash of 100000 gives 1.23, so hue
		/// 0.23. Saturation and value are fixed, so only the hue differs per name.
		/// </summary>
		public static Color ColorForUserName(string user_name)
		{
			int hash = user_name.GetHashCode();
			double a = Math.Abs(hash * 0.000012300);
			a %= 1f;
			return Color.HSVToRGB((float)a, 0.5f, 0.6901961f);
		}

		/// <summary>
		/// Created on first read from the OS user name; after InvalidateMySettings the next read
		/// rebuilds it.
		/// </summary>
		public static PlayerSettings MySettings
		{
			get
			{
				if (_my_settings == null)
				{
					// use Windows' user_name
					var name = Environment.UserName;
					_my_settings = new PlayerSettings();
					_my_settings.SetSettings(name);
				}
				return _my_settings;
			}
		}

		public static string MyUserName => MySettings.user_name;

		public static void InvalidateMySettings()
		{
			_my_settings = null;
		}


		/// <summary>
		/// Raised by MsgConnected and reset from the server count in MsgDisconnected; while it is
		/// zero, packets are only built when explicitly forced.
		/// </summary>
		public int num_other_connected_players { get; private set; }

		/// <summary>
		/// Test coroutine: registers a fake player with id 9999 whose timeout effectively never
		/// expires, then every 3 s feeds our own packet back through CloudPlayerPosition.
		/// </summary>
		public IEnumerator TestAddOtherUser()
		{
			var other_player = new OtherPlayer(this);
			other_player.timeout = BaroqueUI.Timed.time + 600f;
			other_player.SetSettings("Mister X");
			other_player.timeout = BaroqueUI.Timed.time + 9.999999e6f;
			other_players[9999] = other_player;
			num_other_connected_players += 1;

			object my_sel_ov_tag = null;
			while (true)
			{
				// send it to ourselves as a test

				bool required_packet;     // not used
				var data = GetPositionUpdate(true, out required_packet,
					ref my_sel_ov_tag);
				// Prepends a raw 4-byte int id to the packet, the same layout CloudPlayerPosition
				// reads with the base NextInt.
				var data2 = new byte[4 + data.Length];
				var id = new int[1] { 9999 };
				Buffer.BlockCopy(id, 0, data2, 0, 4);
				Buffer.BlockCopy(data, 0, data2, 4, data.Length);

				yield return new WaitForSecondsRealtime(3f);

				try
				{
					CloudPlayerPosition(data2, true);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		/// <summary>
		/// Packet layout: an optional int header, the float scale, then pose records. Each record
		/// is a float header (object id | extra float count &lt;&lt; 8), a model-local position,
		/// Euler angles relative to the model rotation, then the extra floats. An overlay section
		/// follows when tools are serialized.
		/// </summary>
		byte[] GetPositionUpdate(bool serialize_tools, out bool required_packet,
			ref object sel_ov_tag)
		{
			// Caches the model transform and its inverse rotation so every SerializePose converts
			// world poses into model space.
			PoseContext this_call = default(PoseContext);
			this_call.model_tr = VRSketch4.SceneLoader.Get<VRSketch4.Model>().transform;
			this_call.model_rot_inv = Quaternion.Inverse(this_call.model_tr.localRotation);
			// The receiver divides by this scale, so ghosts keep the right size whatever scale
			// each side is using.
			float s = this_call.model_tr.localScale.y;

			_bbuild.Clear();

			if (serialize_tools)
				_bbuild.AddInt(0);  // placeholder
			_bbuild.AddFloat(s);   // scale first, so that it can be used for other things

			var xform_head = Baroque.GetHeadTransform();
			var emitted_amplitude = DSoundNetwork.GetEmittedSoundAmplitude();
			// The headset's extra float is the emitted voice amplitude, which is written only when
			// it is above zero.
			SerializeTransform(MultiPlayer.OID_HEADSET, xform_head, emitted_amplitude, ref this_call);

			var cs = Baroque.GetControllers();
			for (int i = 0; i < cs.Length; i++)
			{
				var controller = cs[i];
				// Untracked controllers are left out entirely, so the receiver sees fewer records.
				if (!controller.isTrackingWithSomeConfidence)
					continue;

				int oid;
				// For these models, index 0 is the left hand and every other index the right;
				// every other model shares the single Vive id.
				if (controller.controllerModel == Controller.Model.OculusTouch || controller.controllerModel == Controller.Model.PicoNeo3
					|| controller.controllerModel == Controller.Model.Other)
					oid = (i == 0 ? MultiPlayer.OID_CTRL_OCULUS_LEFT : MultiPlayer.OID_CTRL_OCULUS_RIGHT);
				else
					oid = MultiPlayer.OID_CTRL_VIVE;

				// Button state in one float: touchpad 0.5, trigger 0.6 (this replaces touchpad),
				// plus 0.3 for grip. For example, trigger and grip give 0.9; zero means no extra
				// float is sent.
				float br = 0;
				if (controller.touchpadPressed) br = 0.5f;
				if (controller.triggerPressed) br = 0.6f;
				if (controller.gripPressed) br += 0.3f;

				SerializeTransform(oid, controller.transform, br, ref this_call);
			}

			VRSketch4.TeleportArc beam;
			if (VRSketch4.SceneLoader.Get<VRSketch4.Teleporter>().TryCurrentArcIfActive(out beam))
			{
				bool on_floor = beam.floor_point.HasValue;
				// The flags count the extra floats: 6 for the velocity vector and the (hit time,
				// thickness, half-gravity y) vector, 9 when a floor point follows. The receiver
				// tests >= 6 and >= 9.
				int flags = (on_floor ? 9 : 6) << 8;
				SerializePose(MultiPlayer.OID_TELEPORT_BEAM | flags, beam.startPos, Quaternion.identity, ref this_call);
				_bbuild.AddVector3(this_call.model_tr.InverseTransformVector(beam.projectileVelocity));
				_bbuild.AddVector3(new Vector3(beam.arcHitTime, beam.final_beam_thickness,
					this_call.model_tr.InverseTransformVector(beam.current_half_gravity).y));
				if (on_floor)
					_bbuild.AddVector3(this_call.model_tr.InverseTransformPoint(beam.floor_point.Value));
			}

			required_packet = false;
			if (serialize_tools)
			{
				// Bytes written after the 4-byte placeholder, which is the pose section length the
				// receiver uses as data_end.
				int header = _bbuild.Position - 4;
				// Overlays are serialized only when another player is connected.
				if (num_other_connected_players > 0)
				{
					VRSketch4.ToolBase.SerializeOverlays(_bbuild_ser);
					VRSketch4.SceneLoader.Get<VRSketch4.ToolSelectionUI>().SerializeOverlays(_bbuild_ser);

					// Selection overlays are sent only when the tag has changed; the -0.5 marker
					// tells the receiver to switch to the selection overlay list.
					if (sel_ov_tag != VRSketch4.ToolBase.selection_overlays_tag)
					{
						sel_ov_tag = VRSketch4.ToolBase.selection_overlays_tag;
						_bbuild_ser.Add(-0.5f);
						VRSketch4.ToolBase.SerializeSelectionOverlays(_bbuild_ser);
						header |= unchecked((int)0x80000000);
						required_packet = true;
					}
				}
				// The receiver masks this top bit off with 0x7fffffff before using the length.
				_bbuild.OverwriteInt(0, header);   // top bit marks required packet
			}

			return _bbuild.GetBuffer();
		}

		public bool TryGetPositionUpdate(out byte[] rawdata)
		{
			bool dummy;
			return TryGetPositionUpdate(out rawdata, false, false, out dummy);
		}

		/// <summary>
		/// Runs the timeout sweep and refreshes the controller colour on every call, even when
		/// nothing is sent. It returns false when it is too early, or when nobody is connected and
		/// basics are not forced.
		/// </summary>
		public bool TryGetPositionUpdate(out byte[] rawdata, bool serialize_tools,
			bool serialize_basics_even_if_no_one_else, out bool required_packet)
		{
			RemoveRemotePlayersIfTimeout(BaroqueUI.Timed.time);

			var my_user_name = MyUserName;
			if (!string.IsNullOrEmpty(my_user_name)) {
				var col = ColorForUserName(my_user_name);
				VRSketch4.SceneLoader.Get<VRSketch4.CustomizeController>().SetControllersColor(col, my_user_name);
			}

			if (next_sending_position > BaroqueUI.Timed.time || (num_other_connected_players==0 && !serialize_basics_even_if_no_one_else))
			{
				rawdata = null;
				required_packet = false;
				return false;
			}
			// Stepping by the period keeps a steady rate. With next = 10.00 and now = 10.02, next
			// becomes 10.10, clamped to 10.07. If now is far ahead, next stays behind and the
			// following calls send again until it catches up.
			next_sending_position += MultiPlayer.NETWORK_UPDATE_TIME;
			next_sending_position = BaroqueUI.Timed.Time.Min(next_sending_position, BaroqueUI.Timed.time + MultiPlayer.NETWORK_UPDATE_TIME / 2f);

			rawdata = GetPositionUpdate(serialize_tools, out required_packet,
				ref selection_overlays_tag);
			return true;
		}

		/// <summary>
		/// Timed-out players keep their dictionary entry. Their models are destroyed and their
		/// timeout set to infinity so later sweeps skip them; the bell is re-armed, and their next
		/// packet recreates the ghosts.
		/// </summary>
		void RemoveRemotePlayersIfTimeout(BaroqueUI.Timed.Time current_time)
		{
			foreach (var kv in other_players)
			{
				if (current_time > kv.Value.timeout)
				{
					kv.Value.DestroyModels(true);
					kv.Value.timeout = BaroqueUI.Timed.Time.PositiveInfinity;
				}
			}
		}

		/// <summary>
		/// Every finite timeout is below infinity, so each player that still has models loses them
		/// before the dictionary is emptied.
		/// </summary>
		public void RemoveAllRemotePlayers()
		{
			RemoveRemotePlayersIfTimeout(BaroqueUI.Timed.Time.PositiveInfinity);
			other_players.Clear();
		}

		void OnDestroy()
		{
			RemoveAllRemotePlayers();
		}

		/// <summary>
		/// Expects an int player id, then an int length header if tools are included, then the pose
		/// section, then the overlay section. Packets from unknown ids are dropped, and each
		/// accepted packet extends that player's timeout by PLAYER_POSITION_TIMEOUT.
		/// </summary>
		public void CloudPlayerPosition(byte[] rawdata, bool unserialize_tools=false)
		{
			var full_unbuilder = new MPBinaryUnbuilder(rawdata);
			int data_end = rawdata.Length;
			int player_id = full_unbuilder.NextInt();

			OtherPlayer player;
			if (!other_players.TryGetValue(player_id, out player))
			{
				Debug.LogWarning("Player " + player_id + " is not connected");
				return;
			}
			player.timeout = BaroqueUI.Timed.time + PLAYER_POSITION_TIMEOUT;

			if (unserialize_tools)
			{
				// Drops the required-packet bit, then rejects a length that would run past the
				// buffer.
				int tools_data_length = full_unbuilder.NextInt() & 0x7fffffff;
				if (full_unbuilder.Position + tools_data_length > data_end)
				{
					Debug.LogWarning("CloudPlayerPosition: invalid header");
					return;
				}
				data_end = full_unbuilder.Position + tools_data_length;
			}

			/* this scale is used to scale the position of other player accordingly
			 * to the my model scale. For example, if I had the 10x scale, them
			 * the other player have to rescale their ghost by 10. */
			float scaling = full_unbuilder.NextFloat();
			// With a sender scale of 2, ghost scales are multiplied by 0.5.
			float adjusting_scale = 1 / scaling;

			var ghost_overlays = player.model_ghosts;
			// The first packet after creation or after a timeout creates the list and rings the
			// bell once.
			if (ghost_overlays == null)
			{
				player.model_ghosts = ghost_overlays = new VRSketch4.OverlayList(
					"Player " + player_id, null);
				if (!player.bell_sound_played)
				{
					player.bell_sound_played = true;
					PlayBell();
				}
			}
			// Each packet rebuilds the ghost list between Start() and Done().
			ghost_overlays.Start();

			while (full_unbuilder.Position < data_end)
			{
				// The header travels as a float: the low 8 bits hold the object id and the rest is
				// the count of 4-byte extra floats.
				int header = (int)full_unbuilder.NextFloat();
				int object_id = header & 0xff;
				int flags = header >> 8;

				var p = full_unbuilder.NextVector3();
				var r = full_unbuilder.NextVector3();

				// Computed as long so a huge count cannot overflow. Negative counts and counts
				// past data_end abort the packet.
				long next_data_position = full_unbuilder.Position + flags * 4L;
				if (flags < 0 || next_data_position > data_end)
				{
					Debug.LogWarning("CloudPlayerPosition: invalid data");
					return;
				}

				// Ids beyond the prefab array give null, and the record is skipped through
				// next_data_position.
				var ghost = player.GetGhostPrefab(object_id);
				if (ghost != null)
				{
					var org_scale = ghost.transform.localScale;
					// org_scale is read from the prefab before NextOverlay swaps in this packet's
					// instance.
					ghost = ghost_overlays.NextOverlay(ghost);
					ghost.source_client_id = player_id;
					switch (object_id)
					{
						case MultiPlayer.OID_TELEPORT_BEAM: {
							ghost.UpdateFromCloud(Vector3.zero, Quaternion.identity, Vector3.one);
							// A beam record with fewer than 6 extra floats carries only the pose.
							if (flags >= 6)
							{
								var model_tr = VRSketch4.SceneLoader.Get<VRSketch4.Model>().transform;
								var beam = ghost.teleportArc;
								// The beam disappears 0.4 s after the last packet unless
								// refreshed.
								beam.time_out = BaroqueUI.Timed.time + 0.4f;
								beam.movement = model_tr.worldToLocalMatrix;
								beam.startPos = model_tr.TransformPoint(p);
								beam.projectileVelocity = model_tr.TransformVector(full_unbuilder.NextVector3());
								var xyz = full_unbuilder.NextVector3();
								beam.arcHitTime = xyz.x;
								// The received thickness is a ratio applied to the initial
								// thickness, which is the local model scale divided by the
								// sender's scale.
								float thickness = model_tr.localScale.y * adjusting_scale;
								beam.initial_beam_thickness = thickness;
								beam.final_beam_thickness = xyz.y * thickness;
								beam.current_half_gravity = model_tr.TransformVector(xyz.z * Vector3.up);
								if (flags >= 9)
									beam.floor_point = model_tr.TransformPoint(full_unbuilder.NextVector3());
								else
									beam.floor_point = null;
								beam.SetColor(player.avatar_color * 0.35f);  /* medium darker than user color */
							}
							break;
						}
						case MultiPlayer.OID_HAND_LEFT:
						case MultiPlayer.OID_HAND_RIGHT: {
							ghost.SetPlayerColor(player.avatar_color);
							((VRSketch4.O_Hand)(object)ghost).UpdateHandFromCloud(p, Quaternion.Euler(r),
								org_scale * adjusting_scale, full_unbuilder, flags);
							break;
						}
						default: {   // paddles or headset
							// With one extra float this is the button or amplitude value; without
							// one it is 0.
							var button_pressed = flags >= 1 ? full_unbuilder.NextFloat() : 0f;
							ghost.SetPlayerColor(player.avatar_color);
							ghost.UpdateFromCloud(p, Quaternion.Euler(r),
								org_scale * adjusting_scale, button_pressed);
							ghost.SetUserName(player.user_name, player.flags);
							break;
						}
					}
				}

				/* in case something goes wrong with the unserializer */
				full_unbuilder.Position = (int)next_data_position;
			}

			// Checks that the pose records end exactly at the length given in the header.
			Debug.Assert(full_unbuilder.Position == data_end);

			if (unserialize_tools)
			{
				// The overlay section is a sequence of a float prefab index followed by that
				// overlay's data.
				while (full_unbuilder.HasMoreData())
				{
					float raw_prefab_index = full_unbuilder.NextFloat();
					if (raw_prefab_index == -0.5f)
					{
						/* sel-ov separator: following overlays (until the next separator)
						 * will go to the "Player Selection" OverlayList, not "Player" */
						ghost_overlays.Done();
						ghost_overlays = player.model_selection_ghosts;
						if (ghost_overlays == null)
							player.model_selection_ghosts = ghost_overlays =
								new VRSketch4.OverlayList("Player Selection " + player_id, null);
						ghost_overlays.Start();
						continue;
					}
					int prefab_index = (int)raw_prefab_index;
					Debug.Assert(prefab_index >= 0);
					VRSketch4.Overlay ghost;
					// An unknown index stops parsing, because the size of its data cannot be
					// known.
					if (!VRSketch4.SerializeVRTools.TryGetPrefabOverlay(prefab_index, out ghost))
					{
						Debug.LogError("Overlay not found: " + raw_prefab_index);
						break;
					}
					var org_scale = ghost.transform.localScale;
					ghost = ghost_overlays.NextOverlay(ghost);
					ghost.DeserializeOverlay(full_unbuilder, org_scale * adjusting_scale);
				}
			}

			// Closes whichever list is current, the main list or the selection list.
			ghost_overlays.Done();
		}

		/// <summary>
		/// sound_server is read later as four entries; bit 0 of flags turns voice sending off.
		/// </summary>
		public void MsgSoundServer(string[] sound_server, int flags)
		{
			/* Delay the actual initialization until MsgConnected */
			pending_sound_keys = sound_server;

			if ((flags & 1) != 0)
				IsSendingVoiceData = false;
		}

		/// <summary>
		/// Counts up even for an id already known. A new entry gets a placeholder name "#id", a 60
		/// s timeout until its first position arrives, and a fresh selection tag.
		/// </summary>
		public void MsgConnected(int new_id, string player_name, Color? opt_color,
			int opt_flags)
		{
			num_other_connected_players += 1;

			OtherPlayer other_player;
			if (!other_players.TryGetValue(new_id, out other_player))
			{
				other_player = new OtherPlayer(this);
				other_player.timeout = BaroqueUI.Timed.time + 60;
				other_player.user_name = "#" + new_id;

				other_players[new_id] = other_player;
				selection_overlays_tag = new object();
			}
			other_player.SetSettings(player_name, opt_color, opt_flags);

			// Sound starts on the first connection after MsgSoundServer; int.Parse throws on
			// non-numeric ports.
			if (pending_sound_keys != null)
			{
				string sound_host = pending_sound_keys[0];
				int sound_tcp_port = int.Parse(pending_sound_keys[1]);
				int sound_udp_port = int.Parse(pending_sound_keys[2]);
				string room_key = pending_sound_keys[3];
				pending_sound_keys = null;
				var dsn = GetComponentInChildren<DSoundNetwork>(true);
				dsn.gameObject.SetActive(true);
				dsn.StartCoroutine(delayed_initialize_as_client());
				// Waits 0.5 s plus one frame, and skips the call if the component has been
				// destroyed meanwhile.
				IEnumerator delayed_initialize_as_client()
				{
					yield return new WaitForSeconds(0.5f);
					yield return null;
					if (dsn)
						dsn.InitializeAsClient(sound_host, sound_tcp_port, sound_udp_port, room_key);
				}
			}
		}

		public void MsgRenamePlayer(int player_id, string player_name, Color? opt_color=null,
			int opt_flags=0)
		{
			OtherPlayer other_player;
			if (other_players.TryGetValue(player_id, out other_player))
				other_player.SetSettings(player_name, opt_color, opt_flags);
		}

		public void MsgForceMute(int mute)
		{
			// Bit 0 set means muted.
			IsSendingVoiceData = (mute & 1) == 0;
		}

		public void MsgDisconnected(int old_id, int remaining_count)
		{
			/* sometimes, when the connection is lost, 'remaining_count' is 1 more
			 * than actual connections. The first call is with the real number,
			 * but we receive a second, wrong call later. Here we protect
			 * the number from being negative */
			num_other_connected_players = (remaining_count <= 0 ? 0 : (remaining_count - 1));

			OtherPlayer other_player;
			if (other_players.TryGetValue(old_id, out other_player))
			{
				// Unlike a timeout, this removes the entry and does not re-arm the bell.
				other_player.DestroyModels(false);
				other_players.Remove(old_id);
			}
		}

		/// <summary>
		/// Static, so at most one bell per 0.42 s across all instances, even when several players
		/// appear at once.
		/// </summary>
		static BaroqueUI.Timed.Time dont_play_again_before;

		void PlayBell()
		{
			if (BaroqueUI.Timed.time < dont_play_again_before)
				return;
			dont_play_again_before = BaroqueUI.Timed.time + 0.42f;

			bellAudioSource.PlayOneShot(bellAudioSource.clip, 0.5f);
		}



		/* This is a bit strange but there is this situation: when on HTC but not
		 * OculusVR: if you launch from Execute_Exp, VRSketch starts (outside of the
		 * VR sandbox) and sets IsSendingVoiceData = false. Then we enter the VR sandbox
		 * and the Awake() called after the 0.0 chainloading step. But it seems that
		 * there can be a second Awake() after it, and the 'MultiPlayer' script
		 * is created a second time, but the state we recall hasn't been saved.
		 * This is not a problem on Oculus because it seems there is only one Awake()
		 * of all over the 'MultiPlayer' class instances. On HTC the real instance
		 * is always the second (maybe created due to DSoundNetwork's DontDestroyOnLoad?).
		 */
		VoiceBroadcastTrigger voice_trigger_component =>
			GetComponentInChildren<VoiceBroadcastTrigger>(true);

		/// <summary>
		/// The getter returns false when there is no VoiceBroadcastTrigger child, including
		/// inactive ones. The setter shows the mute indicator only on a real change (index 0
		/// unmuted, 1 muted). It always updates FLAG_MUTE and FLAG_KNOWN in MySettings, even
		/// without the component.
		/// </summary>
		public bool IsSendingVoiceData
		{
			get {
				var voice_trigger = voice_trigger_component;
				return voice_trigger != null ? voice_trigger.enabled : false;
			}
			set {
				var voice_trigger = voice_trigger_component;
				if (voice_trigger != null && value != voice_trigger.enabled)
				{
					// show a mute indicator for the player if the situation changed
					VRSketch4.SceneLoader.OneShotEvent(delegate () {
						/* hack: check the stale 'this' instance against null */
						if ((bool)this)
							Instantiate(muteIndicators[value ? 0 : 1]);
					});
					voice_trigger.enabled = value;
				}
				if (value)
					MySettings.flags &= ~(int)PlayerSettings.FLAG_MUTE;
				else
					MySettings.flags |= (int)PlayerSettings.FLAG_MUTE;
				MySettings.flags |= (int)PlayerSettings.FLAG_KNOWN;
			}
		}

		void Start()
		{
			/* Sets IsSendingVoiceData to the desired value if it has been changed
			 * before our script Start() is called */
			IsSendingVoiceData = IsSendingVoiceData;
		}


		public IEnumerable<KeyValuePair<int, OtherPlayer>> EnumOtherPlayers()
		{
			// Ordered by id so listings are stable.
			return other_players.OrderBy(kv => kv.Key);
		}


		/* Sum of all other players' ids */
		public long ComputeNumberMaybeUniqueAmongPlayers(out bool any_other_player)
		{
			long n = 0;
			foreach (var key in other_players.Keys)
				n += key;
			// Lets callers tell an empty set apart from ids that sum to zero.
			any_other_player = other_players.Count > 0;
			return n;
		}


		/// <summary>
		/// The id is stored as a float, which is exact for these small headers. Rotation is sent as
		/// Euler degrees relative to the model, and the receiver rebuilds it with Quaternion.Euler.
		/// </summary>
		static void SerializePose(int object_id, Vector3 p, Quaternion q, ref PoseContext this_call)
		{
			_bbuild.AddFloat(object_id);
			_bbuild.AddVector3(this_call.model_tr.InverseTransformPoint(p));
			_bbuild.AddVector3((this_call.model_rot_inv * q).eulerAngles);
		}

		static void SerializeTransform(int object_id, Transform tr, float br, ref PoseContext this_call)
		{
			if (br > 0f)
				object_id |= 1 << 8;   // one extra float follows
			SerializePose(object_id, tr.position, tr.rotation, ref this_call);
			if (br > 0f)
				_bbuild.AddFloat(br);
		}


		public class PlayerSettings
		{
			public const int FLAG_MUTE = 1;
			public const int FLAG_KNOWN = 2;

			public string user_name = "";
			public Color avatar_color = Color.black;
			public int flags;

			/// <summary>
			/// An empty name keeps the current one. A missing colour is recomputed from the name,
			/// or black with no name. Zero flags leave the flags unchanged, so this method cannot
			/// clear them.
			/// </summary>
			public void SetSettings(string opt_user_name=null, Color? opt_color=null,
				int opt_flags=0)
			{
				if (!string.IsNullOrEmpty(opt_user_name))
					user_name = opt_user_name;
				if (opt_color.HasValue)
					avatar_color = opt_color.Value;
				else
					avatar_color = (string.IsNullOrEmpty(user_name)) ? Color.black :
						ColorForUserName(user_name);
				if (opt_flags != 0)
					flags = opt_flags;
			}
			public PlayerSettings CopySettings() => new PlayerSettings {
				user_name = user_name, avatar_color = avatar_color, flags = flags };

			/// <summary>
			/// Compares the name, colour and flags.
			/// </summary>
			public bool SameSettings(PlayerSettings other) =>
				(user_name == other.user_name && avatar_color == other.avatar_color &&
					flags == other.flags);

			public void ExportSettings(out string o_user_name, out uint o_color,
				out int o_flags)
			{
				o_user_name = user_name;
				o_color = VRSketch4.KApplyGeometry.ColRGB(avatar_color);
				o_flags = flags;
			}
		}


		/// <summary>
		/// One remote player: its ghost overlay lists, its timeout and its own lazily instantiated
		/// copies of the ghost prefabs.
		/// </summary>
		public class OtherPlayer : PlayerSettings
		{
			public VRSketch4.OverlayList model_ghosts = null;
			public VRSketch4.OverlayList model_selection_ghosts = null;
			/// <summary>
			/// True from the first GetGhostPrefab call until DestroyModels.
			/// </summary>
			public bool IsAvatarShown => ghost_prefabs != null;
			public BaroqueUI.Timed.Time timeout;
			public bool bell_sound_played;
			VRSketch4.O_HeadSetAndController[] org_ghost_prefabs;
			VRSketch4.O_HeadSetAndController[] ghost_prefabs = null;

			public OtherPlayer(MultiPlayer mp)
			{
				org_ghost_prefabs = mp.ghostPrefabs;
			}

			/// <summary>
			/// Indexes at or beyond the prefab count give null; otherwise the prefab is
			/// instantiated and prefabified on first use.
			/// </summary>
			public VRSketch4.O_HeadSetAndController GetGhostPrefab(int index)
			{
				if (ghost_prefabs == null)
					ghost_prefabs = new VRSketch4.O_HeadSetAndController[org_ghost_prefabs.Length];
				if (index >= ghost_prefabs.Length)
					return null;

				if (ghost_prefabs[index] == null)
				{
					/* lazily create prefab instances */
					var ghost = UnityEngine.Object.Instantiate(org_ghost_prefabs[index]);
					VRSketch4.GrayTool.Prefabify(ghost.gameObject);
					ghost_prefabs[index] = ghost;
				}

				return ghost_prefabs[index];
			}

			/// <summary>
			/// Destroys both overlay lists and every instantiated ghost; afterwards the next
			/// GetGhostPrefab recreates them.
			/// </summary>
			public void DestroyModels(bool play_bell_again)
			{
				if (play_bell_again)
					bell_sound_played = false;

				if (model_ghosts != null)
				{
					model_ghosts.Destroy();
					model_ghosts = null;
				}
				if (model_selection_ghosts != null)
				{
					model_selection_ghosts.Destroy();
					model_selection_ghosts = null;
				}
				if (ghost_prefabs != null)
				{
					foreach (var ghost in ghost_prefabs)
						if (ghost != null)
							VRSketch4.DestroyExtensions.DestroyGameObject(ghost.gameObject);
					ghost_prefabs = null;
				}
			}
		}

		struct PoseContext
		{
			public Transform model_tr;
			public Quaternion model_rot_inv;
		}


		/// <summary>
		/// Has no fields; every call writes straight into the static _bbuild.
		/// </summary>
		struct MPSerialization : VRSketch4.ISerialization
		{
			public void Add(float x)
			{
				_bbuild.AddFloat(x);
			}
			public void Add(Vector3 v)
			{
				_bbuild.AddVector3(v);
			}
			public void Add(Quaternion q)
			{
				_bbuild.AddLowPrecisionQuaternion(q);
			}

			/// <summary>
			/// ARGB packing: r=255, g=128, b=0, a=255 gives 0xFFFF8000.
			/// </summary>
			static uint Col2UInt(Color32 col32)
			{
				uint col = (uint)col32.a << 24;
				col |= (uint)col32.r << 16;
				col |= (uint)col32.g << 8;
				col |= (uint)col32.b << 0;
				return col;
			}
			public void Add(Color col)
			{
				_bbuild.AddUInt(Col2UInt(col));
			}

			/// <summary>
			/// Alpha marks the kind of material: null becomes white with alpha 0, a silhouette
			/// becomes its outline colour with alpha 1, and a plain colour with alpha &lt;= 1
			/// becomes all zero, so it never matches either marker.
			/// </summary>
			public void AddPlainOrSilhouetteMat(Material mat)
			{
				Color32 color;
				if (mat == null)
				{
					color = new Color32(255, 255, 255, 0);
				}
				else if (mat.shader == VRSketch4.SceneLoader.Get<VRSketch4.Selection>().silhouetteShader)
				{
					color = mat.GetColor("g_vOutlineColor");
					// A byte value of 1, used as the silhouette marker, not as opacity.
					color.a = 1;
				}
				else
				{
					color = VRSketch4.ToolBase.GetMaterialColor(mat);
					if (color.a <= 1)
						color = new Color32(0, 0, 0, 0);
				}

				_bbuild.AddUInt(Col2UInt(color));
			}

			public void AddUShort(ushort x)
			{
				_bbuild.AddUShort(x);
			}
			public void AddSByte(sbyte x)
			{
				_bbuild.AddByte((byte)x);
			}
		}


		/// <summary>
		/// Overlay code that reads through IDeserialization gets ints decoded from floats, matching
		/// the float-only writer. Direct calls on this class reach the base NextInt, which reads
		/// the raw id and header ints.
		/// </summary>
		class MPBinaryUnbuilder : VRSketch4.BinaryUnbuilder, VRSketch4.IDeserialization
		{
			public MPBinaryUnbuilder(byte[] buffer) : base(buffer) {  }

			int VRSketch4.IDeserialization.NextInt()
			{
				return (int)(NextFloat());
			}

			public sbyte NextSByte()
			{
				return (sbyte)NextByte();
			}

			public Quaternion NextQuaternion()
			{
				return NextLowPrecisionQuaternion();
			}

			/// <summary>
			/// Inverse of Col2UInt.
			/// </summary>
			static Color32 UInt2Col(uint raw)
			{
				uint alpha = raw >> 24;
				var col32 = new Color32(
					(byte)(raw >> 16), (byte)(raw >> 8), (byte)(raw >> 0),
					(byte)alpha);
				return col32;
			}

			public Color NextColor()
			{
				return UInt2Col(NextUInt());
			}

			public Material NextPlainOrSilhouetteMat()
			{
				var col32 = UInt2Col(NextUInt());
				// Decodes the markers written by AddPlainOrSilhouetteMat.
				if (col32.a == 0 && col32.r == 255)
					return null;
				if (col32.a == 1)
					return VRSketch4.Selection.GetSilhouetteMaterial(col32);
				return VRSketch4.Selection.GetMaterial(col32);
			}
		}
	}
}

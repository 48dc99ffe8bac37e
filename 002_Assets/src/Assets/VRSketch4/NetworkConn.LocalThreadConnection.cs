/*
 * Wraps one command connection on a background-thread base class, built either from an accepted
 * socket or from a given binary connection. The socket form marks the connection as a real local
 * one and starts without early message mode; the other form disables the version check and keeps
 * any collaboration session. Position updates go to the collaboration session when present;
 * otherwise they are sent at most every 0.1 s as a flat list of tagged matrices in model space
 * plus a HUD point.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using BaroqueUI;
using UnityEngine;
using VRSketch4.Dialog;
using VRSketchCloud;
using Debug = UnityEngine.Debug;

namespace VRSketch4
{
    public partial class NetworkConn
    {
        class LocalThreadConnection : GenericThreadConnection
        {
            /// <summary>
            /// Earliest time the next position message may be sent; SendPositionUpdate advances it
            /// by 0.1 s after each send.
            /// </summary>
            BaroqueUI.Timed.Time next_sending_position;
            /// <summary>
            /// Read by the clearmodel handler; only the binary-connection constructor turns it off.
            /// </summary>
            public bool check_version { get; private set; } = true;
            /// <summary>
            /// Set only when the binary connection is a collaboration session; it then takes over
            /// position updates.
            /// </summary>
            internal MultiPlayerNetworking mp_session;
            internal bool real_local_connection = false;

            public LocalThreadConnection(IBinaryConnection binary_conn, bool early_message_mode) {
                this.check_version = false;
                // The cast yields null for any other connection type, which leaves plain position
                // messages in use.
                this.mp_session = binary_conn as MultiPlayerNetworking;
                Start(binary_conn, early_message_mode);
            }
            
            public LocalThreadConnection(Socket socket) {
                real_local_connection = true;    //normal local SketchUp connection (vs cloud server pretending or stealth collab)
                // Early message mode is the negation of real_local_connection, which is true here,
                // so socket connections start without it.
                Start(new SocketBinaryConnection(socket), !real_local_connection);   // !real_local_connection => early msg mode == TRUE for stealth single user
            }

            protected override void LogOutboundPacket(string s)
            {
                Debug.Log(s);
            }

            public void ReceiveRemotePlayerPosition(byte[] rawdata)
            {
                // Remote positions are dropped when there is no collaboration session.
                if (mp_session != null) mp_session.ReceiveRemotePlayerPosition(rawdata);
            }

            public void SendPositionUpdate()
            {
                // With a session, the session decides what to send and the throttle below is
                // skipped.
                if (mp_session != null) {
                    mp_session.SendPositionUpdate(this);
                    return;
                }

                //Send position update
                if (BaroqueUI.Timed.time < next_sending_position) return;
                // Throttles to ten messages per second; calls in between return with nothing sent.
                next_sending_position = BaroqueUI.Timed.time + 0.1f;

                var model = SceneLoader.Get<Model>();
                var model_tr = model.transform;
                // Flat list in which each matrix array is preceded by a tag: 0 head, 1 upright
                // HUD, 2 teleport target, 3 or 4 controller.
                var lst = new List<float>();

                Vector3? hud = null;

                Transform head = Baroque.GetHeadTransform();
                // The head pose expressed in the model's local space; non-finite results drop
                // head, HUD and controllers.
                Matrix4x4 c2m = model_tr.worldToLocalMatrix * head.localToWorldMatrix;
                var arr = KApplyGeometry.Matrix16a(c2m);
                if (CheckFinite.IsFinite(arr))
                {
                    lst.Add(0);
                    lst.AddRange(arr);

                    // The HUD point is a fixed offset from the head, converted to model space and
                    // raised by 0.38 divided by the model's Y scale.
                    var hud_tr = head.TransformPoint(new Vector3(0.0f, -0.13f, -0.221f));
                    var hud_local = model_tr.InverseTransformPoint(hud_tr);
                    hud = hud_local + new Vector3(0.0f, 0.38f / model_tr.localScale.y, 0.0f);

                    // The upright HUD matrix is added only when the model is straight up and its Y
                    // scale is above the threshold.
                    if (ScalerRotater.ModelIsStraightUp() && model_tr.localScale.y > 0.3183f)
                    {
                        Vector3 view_dir = c2m.MultiplyVector(Vector3.forward);
                        view_dir.y = 0.0f;
                        // The flattened view direction is near zero when looking straight up or
                        // down, so it falls back to forward.
                        if (view_dir.sqrMagnitude < 1e-10) view_dir = Vector3.forward;

                        var hd_rot = Quaternion.LookRotation(view_dir, Vector3.up);
                        // Inverse scale keeps the HUD at constant world size; a Y scale of 0.5
                        // gives 2.
                        float hd_scale = 1.0f / (model_tr.localScale.y);

                        var hud_straight_up = Matrix4x4.TRS(hud_local, hd_rot, hd_scale * Vector3.one);
                        KApplyGeometry.Matrix16a(hud_straight_up, arr);
                        if (CheckFinite.IsFinite(arr))
                        {
                            lst.Add(1);
                            lst.AddRange(arr);
                        }
                    }

                    var controllers = Baroque.GetControllers();
                    foreach (var controller in controllers)
                    {
                        Transform controller_tr = null;
                        var monster = controller.controllerModel;

                        // Controllers without confident tracking send nothing.
                        if (controller.isTrackingWithSomeConfidence)
                        {
                            controller_tr = controller.transform;
                        }

                        if (controller_tr != null)
                        {
                            Matrix4x4 c2m_controller = model_tr.worldToLocalMatrix * controller_tr.localToWorldMatrix;
                            int code;

                            // Tag 4 covers the listed controller models, with the controller at
                            // index 1 mirrored on X; all others use tag 3.
                            if (monster == Controller.Model.OculusTouch || monster == Controller.Model.PicoNeo3 || monster == Controller.Model.Other)
                            {
                                if (controller.index == 1) c2m_controller *= Matrix4x4.Scale(new Vector3(-1, 1, 1));
                                code = 4;
                            }
                            else code = 3;

                            KApplyGeometry.Matrix16a(c2m_controller, arr);
                            if (CheckFinite.IsFinite(arr))
                            {
                                lst.Add(code);
                                lst.AddRange(arr);
                            }
                        }
                    }
                    
                }

                // The teleport target is added even when the head matrix was not finite; its
                // position and rotation are used as returned, without the model transform.
                if (SceneLoader.Get<Teleporter>().GetDestinationPosRot(out var dest_pos, out var dest_rot, out var dest_controller_index))
                {
                    Matrix4x4 c2m_teleport = Matrix4x4.TRS(dest_pos, dest_rot, Vector3.one);
                    KApplyGeometry.Matrix16a(c2m_teleport, arr);
                    if (CheckFinite.IsFinite(arr))
                    {
                        lst.Add(2);
                        lst.AddRange(arr);
                    }
                }

                // The HUD point goes into v only when it was computed and is finite.
                var obj = new KPositionMsg() { m = lst.ToArray() };
                if (hud.HasValue)
                {
                    var ta = KApplyGeometry.Vec3a(hud.Value);
                    if (CheckFinite.IsFinite(ta)) obj.v = ta;
                }
                SendObj(obj, null, false, true);
            }
        }
    }
}

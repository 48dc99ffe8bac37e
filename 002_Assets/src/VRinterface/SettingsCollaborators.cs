using UnityEngine;
using VRSketchCloud;

namespace VRSketch4
{
    /* Multiplayer actions on the other players. */
    public static class SettingsCollaborators
    {
        /* "rally everybody here": in a multiplayer session, every other player teleports to where this user
         * stands, looking the same way, at the same model scale (positions in model coordinates) */
        public static void RallyToMe()
        {
            IMultiPlayerNetworking imp;
            if (!SceneLoader.Get<NetworkConn>().IsConnectedMultiplayer(out imp))
                return;
            Transform model = SceneLoader.Get<Model>().transform;
            Transform head = BaroqueUI.Baroque.GetHeadTransform();
            Vector3 forward = head.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 1e-6f)
                forward = Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            imp.Rally(model.InverseTransformPoint(head.position),
                      model.InverseTransformDirection(forward.normalized),
                      model.InverseTransformDirection(right.normalized),
                      model.localScale.y);
        }
    }
}

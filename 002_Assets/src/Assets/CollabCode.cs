using UnityEngine;
using UnityEngine.UI;
using VRSketchCloud;

namespace VRSketch4
{
    /* The collaboration note (in SplashScreen.collabScreenNotePrefab): shows the code of the
     * collaboration session and starts that session when a "multiedit:<code>" link is loaded
     * (NetworkConn.LoadRemoteModel).  The splash screen makes a new note for each model the session
     * loads, so the code of the session in progress is kept here across notes; once the model is
     * loaded, Collapse() leaves only the code visible. */
    public class CollabCode : MonoBehaviour
    {
        public Text codeText;
        public GameObject[] hiddenWhenCollapsed;

        static string session_code;

        void Start()
        {
            ShowCode();
        }

        void ShowCode()
        {
            if (codeText != null)
                codeText.text = session_code ?? "";
        }

        public void SendCodeFromNetworkConn(string code_guid)
        {
            session_code = code_guid;
            ShowCode();
            var nc = SceneLoader.Get<NetworkConn>();
            nc.AcceptedCloudConnection(new MultiPlayerNetworking(nc.cloud_base_url, code_guid), null, true);
        }

        public void Collapse()
        {
            if (hiddenWhenCollapsed != null)
                foreach (var go in hiddenWhenCollapsed)
                    if (go != null)
                        go.SetActive(false);
        }
    }
}

// Stand-in for the Oculus Integration SDK (OVRPlugin, OVRManager, OVRPassthroughLayer): the members the callers
// use. No Oculus runtime is present: the headset type is None and passthrough shows nothing.
using UnityEngine;

public static class OVRPlugin
{
    public enum SystemHeadset
    {
        None = 0,
        Oculus_Quest = 8
    }

    public static SystemHeadset GetSystemHeadsetType() { return SystemHeadset.None; }
}

/* the Oculus camera-rig component; absent from the stand-in rig */
public class OVRManager : MonoBehaviour
{
    public bool isInsightPassthroughEnabled;
}

public class OVRPassthroughLayer : MonoBehaviour
{
}

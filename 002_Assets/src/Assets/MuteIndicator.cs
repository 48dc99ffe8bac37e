using BaroqueUI;
using UnityEngine;

namespace VRSketchCloud
{
    /* The "microphone on" or "microphone off" sign shown for a moment when our mute state changes
     * (MultiPlayer.IsSendingVoiceData instantiates muteIndicators[0] or [1]): it floats in front of
     * the user's eyes, follows the head, and goes away after 'duration' seconds. */
    public class MuteIndicator : MonoBehaviour
    {
        public float duration = 2f;
        public Vector3 offsetFromHead = new Vector3(0f, -0.08f, 0.5f);

        void Start()
        {
            FollowHead();
            Destroy(gameObject, duration);
        }

        void Update()
        {
            FollowHead();
        }

        void FollowHead()
        {
            var head = Baroque.GetHeadTransform();
            if (head != null)
                transform.SetPositionAndRotation(head.TransformPoint(offsetFromHead), head.rotation);
        }
    }
}

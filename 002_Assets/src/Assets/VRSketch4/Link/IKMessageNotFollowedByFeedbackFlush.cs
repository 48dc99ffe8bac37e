namespace VRSketch4
{
    /* Marks a K* message that may be sent to the desktop in any context: it is not an edit,
     * so no "feedback" request has to follow it (KFeedback itself, KPointCloudRead). */
    public interface IKMessageNotFollowedByFeedbackFlush
    {
    }
}

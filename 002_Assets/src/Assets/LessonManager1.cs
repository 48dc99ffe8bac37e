using UnityEngine;
using VRSketchTutorial;

namespace VRSketch4
{
    /* The tutorial started from the desktop side ("start_tutorial", "start_tutorial_video"): the tutorial stand
     * shows the current lesson and its video; clearing the model stops it. */
    public class LessonManager1 : MonoBehaviour
    {
        public TutorialStand tutorialStand;

        public void StartTutorial(int lesson)
        {
            if (tutorialStand != null)
                tutorialStand.ShowLesson(lesson);
        }

        /* the video of the current lesson, as the file's bytes */
        public void StartTutorialVideo(byte[] video)
        {
            if (tutorialStand != null && video != null)
                tutorialStand.ShowVideo(video);
        }

        public void StopTutorial()
        {
            TutorialStand.HideTutorialStand();
        }
    }
}

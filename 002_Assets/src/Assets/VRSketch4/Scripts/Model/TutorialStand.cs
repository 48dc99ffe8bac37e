using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketchTutorial
{
    /* The stand in front of the user showing the tutorial's lesson and its video; it goes away when the user
     * teleports in the tutorial model or the tutorial stops. */
    public class TutorialStand : MonoBehaviour
    {
        public Text lessonText;
        public GameObject videoScreen;

        public string videoPath { get; private set; }

        static TutorialStand current;

        void Awake()
        {
            current = this;
        }

        public void ShowLesson(int lesson)
        {
            current = this;
            if (lessonText != null)
                lessonText.text = "Lesson " + lesson;
            if (videoScreen != null)
                videoScreen.SetActive(false);
            gameObject.SetActive(true);
        }

        /* the video is kept in a file for the screen to play */
        public void ShowVideo(byte[] video)
        {
            videoPath = Path.Combine(Application.temporaryCachePath, "tutorial_video.mp4");
            File.WriteAllBytes(videoPath, video);
            if (videoScreen != null)
                videoScreen.SetActive(true);
            gameObject.SetActive(true);
        }

        public static void HideTutorialStand()
        {
            if (current != null)
                current.gameObject.SetActive(false);
        }
    }
}

// Stand-in for FastVideoCapture, the video-capture asset: a component on a camera that records what
// the camera renders into 'outputPath'.  Encoding video is not this project's, and the engine stand-in
// renders nothing, so no file is written: the stand-in only reports an error (GotError) when the output
// folder cannot be made.
using System;
using System.IO;
using UnityEngine;

public class FastVideoCapture : MonoBehaviour
{
    public string outputPath;
    public int frameRate = 30;
    public int compressionLevel;
    public bool recordAudio = true;
    public bool mixAudioInVideo = true;

    public bool GotError { get; private set; }

    void Start()
    {
        try
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            Directory.CreateDirectory(folder);
        }
        catch (Exception e)
        {
            Debug.LogError("FastVideoCapture: cannot write '" + outputPath + "': " + e.Message);
            GotError = true;
        }
    }
}

// Stand-in for UnityEngine.AudioClip, AudioSource, AudioListener, AudioSettings and Microphone: clips hold their
// samples; a source keeps its play state on the engine clock but no sound is output; there is no audio device and no
// microphone (devices is empty, Start returns null).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum AudioSpeakerMode { Stereo = 2 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        float[] m_data = new float[0];     // interleaved
        PCMReaderCallback m_reader;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? samples / (float)frequency : 0f; } }

        // offsets are in sample frames; reads and writes wrap around the clip's end, as Unity's do
        public bool GetData(float[] data, int offsetSamples)
        {
            if (m_data.Length == 0) return false;
            if (m_reader != null) { m_reader(data); return true; }
            int start = (int)((long)offsetSamples * channels % m_data.Length);
            for (int i = 0; i < data.Length; i++) data[i] = m_data[(start + i) % m_data.Length];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_clip;
        bool m_playing, m_paused;
        double m_startTime;
        float m_pausedAt;

        public AudioClip clip { get { return m_clip; } set { m_clip = value; } }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public int priority { get; set; } = 128;

        float Elapsed { get { return m_paused ? m_pausedAt : (float)((Time.time - m_startTime) * pitch); } }
        public float time
        {
            get { if (!m_playing || m_clip == null || m_clip.length <= 0f) return 0f; float e = Elapsed; return loop ? e % m_clip.length : Math.Min(e, m_clip.length); }
            set { m_startTime = Time.time - value / Math.Max(pitch, 1e-6f); m_pausedAt = value; }
        }
        public int timeSamples
        {
            get { return m_clip != null ? Math.Min((int)(time * m_clip.frequency), Math.Max(m_clip.samples - 1, 0)) : 0; }
            set { if (m_clip != null) time = value / (float)m_clip.frequency; }
        }

        public void Play() { m_playing = true; m_paused = false; m_startTime = Time.time; }
        public void Stop() { m_playing = false; m_paused = false; }
        /// <summary>
        /// This plays nothing and leaves the source's play state and time alone. Unity's
        /// PlayOneShot plays the clip once through this source, scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AudioListener : Behaviour
    {
    }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public sealed class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        /// <summary>
        /// This event is never raised in this stub. Unity raises it when the audio configuration or
        /// output device changes.
        /// </summary>
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        static AudioConfiguration s_config = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512 };

        public static int outputSampleRate { get { return s_config.sampleRate; } }
    }

    // no microphone on this machine
    public sealed class Microphone
    {
        public static string[] devices { get { return new string[0]; } }
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) { return null; }
        public static void End(string deviceName) { }
        public static bool IsRecording(string deviceName) { return false; }
        public static int GetPosition(string deviceName) { return 0; }
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }
    }
}

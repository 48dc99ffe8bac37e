// Stand-in for UnityEngine.AudioClip, AudioSource, AudioListener, AudioSettings and Microphone: clips hold their
// samples; a source keeps its play state on the engine clock but no sound is output; there is no audio device and no
// microphone (devices is empty, Start returns null).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] m_data = new float[0];     // interleaved
        PCMReaderCallback m_reader;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? samples / (float)frequency : 0f; } }
        public bool ambisonic { get { return false; } }
        public AudioClipLoadType loadType { get { return AudioClipLoadType.DecompressOnLoad; } }
        public AudioDataLoadState loadState { get { return AudioDataLoadState.Loaded; } }
        public bool preloadAudioData { get { return true; } }
        public bool loadInBackground { get { return false; } }
        public bool LoadAudioData() { return true; }
        public bool UnloadAudioData() { return true; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) { return Create(name, lengthSamples, channels, frequency, stream, null, null); }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) { return Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null); }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels passed to AudioClip.Create must be greater than 0.");
            if (frequency <= 0) throw new ArgumentException("Frequency passed to AudioClip.Create must be greater than 0.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0.");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                m_data = new float[(long)lengthSamples * channels], m_reader = pcmreadercallback,
            };
        }

        // offsets are in sample frames; reads and writes wrap around the clip's end, as Unity's do
        public bool GetData(float[] data, int offsetSamples)
        {
            if (m_data.Length == 0) return false;
            if (m_reader != null) { m_reader(data); return true; }
            int start = (int)((long)offsetSamples * channels % m_data.Length);
            for (int i = 0; i < data.Length; i++) data[i] = m_data[(start + i) % m_data.Length];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (m_data.Length == 0) return false;
            int start = (int)((long)offsetSamples * channels % m_data.Length);
            for (int i = 0; i < data.Length; i++) m_data[(start + i) % m_data.Length] = data[i];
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
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassEffects { get; set; }
        public bool spatialize { get; set; }
        public bool ignoreListenerPause { get; set; }

        float Elapsed { get { return m_paused ? m_pausedAt : (float)((Time.time - m_startTime) * pitch); } }
        public bool isPlaying
        {
            get { return m_playing && !m_paused && m_clip != null && (loop || Elapsed < m_clip.length); }
        }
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
        public void Play(ulong delay) { Play(); }
        public void PlayDelayed(float delay) { m_playing = true; m_paused = false; m_startTime = Time.time + delay; }
        public void PlayScheduled(double time) { Play(); }
        public void Stop() { m_playing = false; m_paused = false; }
        public void Pause() { if (m_playing && !m_paused) { m_pausedAt = Elapsed; m_paused = true; } }
        public void UnPause() { if (m_paused) { m_paused = false; m_startTime = Time.time - m_pausedAt / Math.Max(pitch, 1e-6f); } }
        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
        public void GetOutputData(float[] samples, int channel) { Array.Clear(samples, 0, samples.Length); }
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) { Array.Clear(samples, 0, samples.Length); }
    }

    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public static void GetOutputData(float[] samples, int channel) { Array.Clear(samples, 0, samples.Length); }
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window) { Array.Clear(samples, 0, samples.Length); }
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
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        static AudioConfiguration s_config = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512 };

        public static int outputSampleRate { get { return s_config.sampleRate; } }
        public static AudioSpeakerMode speakerMode { get { return s_config.speakerMode; } }
        public static AudioSpeakerMode driverCapabilities { get { return AudioSpeakerMode.Stereo; } }
        public static double dspTime { get { return Time.realtimeSinceStartup; } }
        public static AudioConfiguration GetConfiguration() { return s_config; }
        public static bool Reset(AudioConfiguration config)
        {
            s_config = config;
            OnAudioConfigurationChanged?.Invoke(false);
            return true;
        }
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = s_config.dspBufferSize; numBuffers = 4; }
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

/*
 * Records microphone audio, brings it to 48 kHz, cuts it into fixed Opus frames and sends the
 * encoded frames over the network in small pages. AudioMicrophoneCapture polls a looping Unity
 * microphone clip from Update and passes 20 ms chunks at the device rate to ReceiveMicrophoneData.
 * That method resamples each chunk, fills micro_frame, refreshes Amplitude and hands an encode
 * callback to PageCompositer. PageCompositer packs up to 11 encoded frames behind a header of
 * lacing values in the style of Ogg pages and sends them through the executer. StopWriting sends
 * the last partial page and then stops the microphone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Dissonance.Audio.Codecs.Opus;
using OpusEncoderBin = Dissonance.Audio.Codecs.Opus.OpusNative.OpusEncoder;


namespace VRSketch4
{
    /// <summary>
    /// Component that captures microphone audio from its Start until StopWriting or destruction,
    /// exposing a live level in Amplitude.
    /// </summary>
    public class AudioClipWriter : MonoBehaviour
    {
        AudioMicrophoneCapture microphone_capture;
        OpusEncoderBin encoder;
        /// <summary>
        /// Holds the 48 kHz samples of the frame being filled; micro_frame_pos is how many are
        /// already in it.
        /// </summary>
        float[] micro_frame;
        int micro_frame_pos;
        int frame_size;

        /// <summary>
        /// Created lazily and replaced whenever the device sample rate changes.
        /// </summary>
        AudioClipResampler resampler;

        NetworkConn.OperationExecuter executer;
        PageCompositer page_compositer;

        public float Amplitude { get; private set; }

        /// <summary>
        /// Stays false before Start has created the capture object, and becomes true once the
        /// default microphone no longer records.
        /// </summary>
        public bool Finished
        {
            get
            {
                return microphone_capture != null && !microphone_capture.IsRecording;
            }
        }

        /// <summary>
        /// Sends the pending page before ending capture. Returns false if the compositer was
        /// already closed, e.g. when OnDestroy follows an explicit StopWriting; the microphone is
        /// still stopped again in that case.
        /// </summary>
        public bool StopWriting()
        {
            bool success = SaveRecord();
            if (microphone_capture != null)
            {
                microphone_capture.StopCapture();
            }
            return success;
        }
        
        
        void Start()
        {
            // Mono 48 kHz encoder in the general audio mode at 24 kbit/s, without forward error
            // correction.
            encoder = new OpusEncoderBin(48000, 1, Dissonance.Audio.Codecs.Opus.OpusNative.Application.Audio)
            {
                EnableForwardErrorCorrection = false,
                Bitrate = 24000,
            };
            // 2880 samples at 48 kHz is 60 ms, one of the frame durations Opus accepts; each
            // encode waits until micro_frame is exactly full.
            frame_size = 2880;
            micro_frame = new float[frame_size];

            executer = SceneLoader.Get<NetworkConn>().GetThreadedOperationExecuter();
            page_compositer = new PageCompositer { executer = executer };

            microphone_capture = new AudioMicrophoneCapture();
            // The callback is attached before capture starts. Data only arrives through
            // UpdateSubscribers, which Update calls, so ReceiveMicrophoneData runs on the main
            // thread.
            microphone_capture.OnReceiveData = ReceiveMicrophoneData;
            microphone_capture.StartCapture();
        }
        
        /// <summary>
        /// Closes the compositer once. Clearing the reference makes every later call return false.
        /// </summary>
        bool SaveRecord()
        {
            if (page_compositer != null)
            {
                bool success = page_compositer.FlushAndClose();
                page_compositer = null;
                return success;
            }
            else
                return false;
        }

        void Update()
        {
            microphone_capture.UpdateSubscribers();
        }

        void OnDestroy()
        {
            StopWriting();
        }

        /// <summary>
        /// Splits the resampled stream into exact 2880-sample frames, carrying leftover samples
        /// over to the next call. Example: if the resampler yields 960 samples per call,
        /// micro_frame_pos goes 0, 960, 1920, 2880. At 2880 the frame is encoded and the position
        /// goes back to 0.
        /// </summary>
        void ReceiveMicrophoneData(ArraySegment<float> buffer, int sample_rate)
        {
            // A change of source rate rebuilds the resampler rather than reusing its state.
            if (resampler == null || resampler.SourceRate != sample_rate)
                resampler = new AudioClipResampler(sample_rate, 48000);
            buffer = resampler.PushData(buffer);

            while (buffer.Count > 0)
            {
                // Copies only as many samples as fit in the frame or remain in the input,
                // whichever is smaller.
                int l = micro_frame.Length - micro_frame_pos;
                if (l > buffer.Count)
                    l = buffer.Count;
                Array.Copy(buffer.Array, buffer.Offset, micro_frame, micro_frame_pos, l);
                buffer = new ArraySegment<float>(buffer.Array, buffer.Offset + l, buffer.Count - l);
                micro_frame_pos += l;
                if (micro_frame_pos == micro_frame.Length)
                {
                    // The callback runs inside EncodeSegment before it returns, so micro_frame can
                    // be refilled right afterwards.
                    ArraySegment<float> micro_segment = new ArraySegment<float>(micro_frame);
                    Amplitude = GetAmplitude(micro_segment);
                    // The encoder writes into the free tail of the compositer's buffer and returns
                    // the byte count, which becomes this frame's size.
                    page_compositer.EncodeSegment((ArraySegment<byte> encoding_segment) =>
                        encoder.EncodeFloats(micro_segment, encoding_segment));
                    micro_frame_pos = 0;
                }
            }
        }

        /// <summary>
        /// Mean absolute sample value raised to the power 0.175, which lifts quiet levels. Example:
        /// a mean of 0.01 gives about 0.45, and the result is clamped to 0..1.
        /// </summary>
        public static float GetAmplitude(ArraySegment<float> frame48000)
        {
            float l = 0;
            for (int i = 0; i < frame48000.Count; i++)
            {
                float f = frame48000.Array[frame48000.Offset + i];
                l += Mathf.Abs(f);
            }
            l /= frame48000.Count;
            return Mathf.Clamp01(Mathf.Pow(l, 0.175f));
        }

        /// <summary>
        /// Header sent with each page; rawlength is the padded byte length of the page data.
        /// </summary>
        [Serializable]
        public class KAudioSubcmdRec
        {
            public string cmd = "audio";
            public string subcmd = "rec";
            public int rawlength;
        }

        /// <summary>
        /// Collects encoded frames and sends them as one message per page. All buffer state is
        /// changed under a lock on this object.
        /// </summary>
        class PageCompositer
        {
            /// <summary>
            /// 11 frames of 60 ms make a page of 660 ms of audio.
            /// </summary>
            const int FRAMES_PER_PAGE = 11;
            /// <summary>
            /// Concatenated encoded bytes of the current page; encoded_frames_sizes keeps each
            /// frame's length in order.
            /// </summary>
            byte[] encoded_frames = new byte[60000];
            int encoded_frames_pos;
            List<int> encoded_frames_sizes = new List<int>();

            public NetworkConn.OperationExecuter executer;

            /// <summary>
            /// Returns false if already closed. Otherwise it sends any pending frames and clears
            /// executer, which makes later EncodeSegment calls do nothing.
            /// </summary>
            public bool FlushAndClose()
            {
                lock(this)
                {
                    if (executer == null) return false;
                    if (encoded_frames_sizes.Count > 0)
                        _Flush();
                    executer = null;
                }
                return true;
            }

            /// <summary>
            /// Page layout: one byte with the count of lacing values, then the lacing values, then
            /// the frame bytes, zero-padded to a multiple of 4. Example: frames of 300 and 100
            /// bytes give lacing 255,45 and 100, so l=3 and 1+3+400=404 bytes, already a multiple
            /// of 4.
            /// </summary>
            void _Flush()
            {
                int l = 0;
                foreach (int f in encoded_frames_sizes)
                    l += f / 255 + 1;
                // The count has to fit in the single leading byte.
                Debug.Assert(l <= 255);
                int rawlength = 1 + l + encoded_frames_pos;
                // Rounds up to a multiple of 4; 405 becomes 408.
                rawlength = (rawlength + 3) & ~3;
                byte[] data = new byte[rawlength];
                int p = 0;
                data[p++] = (byte)l;
                foreach (int f in encoded_frames_sizes)
                {
                    int f1 = f;
                    while (f1 >= 255)
                    {
                        data[p++] = 255;
                        f1 -= 255;
                    }
                    data[p++] = (byte)f1;
                }
                Debug.Assert(p == 1 + l);
                Array.Copy(encoded_frames, 0, data, p, encoded_frames_pos);
                // The buffer is reset before sending because data is a separate array holding its
                // own copy of the bytes.
                encoded_frames_pos = 0;
                encoded_frames_sizes.Clear();
                executer.Invoke(new KAudioSubcmdRec { rawlength=data.Length }, data);
            }

            /// <summary>
            /// Gives the callback all free space left in the buffer and records the returned size.
            /// It sends the page as soon as 11 frames are collected.
            /// </summary>
            public void EncodeSegment(Func<ArraySegment<byte>, int> encode)
            {
                lock(this)
                {
                    if (executer == null) return;
                    ArraySegment<byte> encoding_segment = new ArraySegment<byte>(
                        encoded_frames, encoded_frames_pos, encoded_frames.Length - encoded_frames_pos);
                    int encoded_size = encode(encoding_segment);
                    encoded_frames_sizes.Add(encoded_size);
                    encoded_frames_pos += encoded_size;

                    if (encoded_frames_sizes.Count >= FRAMES_PER_PAGE)
                        _Flush();
                }
            }
        }
    }

    /// <summary>
    /// Polls Unity's looping microphone clip and delivers its samples in 20 ms chunks at the
    /// device's own rate.
    /// </summary>
    public class AudioMicrophoneCapture
    {
        ///###https://forum.unity.com/threads/push-to-talk-voice-chat-in-unity-demo.138012/#post-4923442
        
        public delegate void ReceiveData(ArraySegment<float> buffer, int sample_rate);
        /// <summary>
        /// Receives the same _frame array on every call, so a subscriber must copy the samples
        /// before returning.
        /// </summary>
        public ReceiveData OnReceiveData;
        
        /// <summary>
        /// A null device name makes Unity's Microphone calls use the default microphone.
        /// </summary>
        const string _micName = null;
        AudioClip _clip;
        int _readHead;
        int _frequency;
        bool _started;
        float[] _frame;

        /// <summary>
        /// Reports the default device's state, not whether this object started it.
        /// </summary>
        public bool IsRecording { get { return Microphone.IsRecording(_micName); } }

        
        void Error(string text)
        {
            NetworkConn.SetErrorTextOnController(text);
        }

        /// <summary>
        /// On failure it shows an error on the controller and leaves _clip null, which makes
        /// UpdateSubscribers do nothing. If both caps are 0, any rate is accepted and 48000 is
        /// used. Otherwise 48000 is clamped into the device range; for example, 8000–44100 gives
        /// 44100. The clip loops over 10 seconds.
        /// </summary>
        public void StartCapture()
        {
            if (Microphone.devices.Length == 0)
            {
                Error("No mic");
                return;
            }
            int deviceCapsMin, deviceCapsMax;
            Microphone.GetDeviceCaps(_micName, out deviceCapsMin, out deviceCapsMax);
            int frequency = deviceCapsMin == 0 && deviceCapsMax == 0
                                ? 48000
                                : Mathf.Clamp(48000, deviceCapsMin, deviceCapsMax);
            _clip = Microphone.Start(_micName, true, 10, frequency);
            if (_clip == null)
            {
                Error("Mic error");
                return;
            }
            _frequency = _clip.frequency;
            // Example: 48000 / 50 = 960 samples per chunk.
            _frame = new float[_frequency / 50];        // 20ms
        }

        public void StopCapture()
        {
            Microphone.End(_micName);
            if (_clip != null)
            {
                GameObject.Destroy(_clip);
                _clip = null;
            }
        }

        /// <summary>
        /// Waits until the microphone's write position first moves past 0, then starts reading at
        /// sample 1.
        /// </summary>
        public void UpdateSubscribers()
        {
            if (_clip == null)
                return;

            if (!_started)
            {
                _readHead = Microphone.GetPosition(_micName);
                _started = _readHead > 0;
                if (!_started)
                    return;
                _readHead = 1;
            }
            // Guards against a clip with no samples, which would otherwise make the modulo in
            // DrainMicSamples divide by zero.
            if (_clip.samples == 0)
            {
                Debug.LogWarning("Unknown microphone capture error (zero length clip)");
                return;
            }
            DrainMicSamples();
        }

        /// <summary>
        /// Hands out whole 20 ms chunks only; a partial chunk waits for a later call.
        /// </summary>
        void DrainMicSamples()
        {
            int writeHead = Microphone.GetPosition(_micName);
            // Distance from the read head to the write head around the ring. Example: 480000
            // samples, write 100, read 479500 gives 600, which is under 960, so nothing is sent
            // yet.
            int available = (_clip.samples + writeHead - _readHead) % _clip.samples;
            while (available >= _frame.Length)
            {
                _clip.GetData(_frame, _readHead);
                _readHead = (_readHead + _frame.Length) % _clip.samples;
                available -= _frame.Length;
                OnReceiveData(new ArraySegment<float>(_frame), _frequency);
            }
        }
    }
}

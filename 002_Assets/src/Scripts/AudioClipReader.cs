/*
 * Plays audio that arrives as an array of pages of Opus packets, which can be filled in any order
 * while playback runs. StartPlaying resets the position and builds a 48 kHz mono decoder and a
 * resampler to Unity's output rate. The AudioSource starts once the page at that position is
 * present. On the audio thread, OnAudioFilterRead pulls samples through _ReadData, which decodes
 * packets that PageDecompositer takes from successive pages as it advances the shared page index.
 */
using System.Linq;
using Dissonance.Audio.Codecs;
using Dissonance;
using Dissonance.Audio.Codecs.Opus;

namespace VRSketch4 {
using UnityEngine;
using System;

    public class AudioClipReader : MonoBehaviour {

        /// <summary>
        /// Held by the audio callback while it pulls samples and by StartPlaying while it swaps the
        /// decoder, resampler and page walker, so a callback never sees them half replaced.
        /// </summary>
        object audio_settings_lock = new object();
        /// <summary>
        /// Guards all_pages and the page index step in PageDecompositer against AddPage and
        /// StartPlaying.
        /// </summary>
        object all_pages_lock = new object();

        bool playing;

        /// <summary>
        /// Decoded samples of the latest packet; frame_pos..frame_end is the part not yet copied
        /// out, kept between audio callbacks.
        /// </summary>
        float[] frame;
        int frame_pos;
        int frame_end;
        Dissonance.Audio.Codecs.Opus.OpusNative.OpusDecoder decoder;
        AudioClipResampler resampler;

        /// <summary>
        /// A page is a count byte N, then N lacing bytes, then packet data from offset 1+N. Each
        /// size is a run of 255s plus one smaller byte, so page bytes 3,255,10,5 give packets of
        /// 265 and 5 bytes at offsets 4 and 269.
        /// </summary>
        class PageDecompositer {
            AudioClipReader reader;
            byte[] current_page;
            int next_frame_offset;
            int next_packet_index;
            int end_packet_indices;

            public PageDecompositer(AudioClipReader reader) {
                this.reader = reader;
            }

            /// <summary>
            /// Ends playback and empties the index range, so later calls stop at the finished
            /// check.
            /// </summary>
            bool PageError(out ArraySegment<byte> frame) {
                NetworkConn.SetErrorTextOnController("bad audio\ndata");
                frame = new ArraySegment<byte>();
                next_packet_index = end_packet_indices = 0;
                reader.finished = true;
                return false;
            }

            public bool TryGetNextFrame(out ArraySegment<byte> frame) {
                if (next_packet_index >= end_packet_indices) {
                    // go to the next page, or break if there's no more
                    if (reader.finished) {
                        frame = new ArraySegment<byte>();
                        return false;
                    }

                    // Here this.current_page is the page bytes, while the local current_page is
                    // the reader's index.
                    lock (reader.all_pages_lock) {
                        int current_page = reader.current_page;
                        if (current_page < reader.all_pages.Length)
                            this.current_page = reader.all_pages[current_page];
                        else {    // error - need to break
                            this.current_page = null;
                            reader.finished = true;
                        }

                        // A page not yet added gives no packet and leaves the index as it is, so
                        // the caller plays silence and tries again on its next callback.
                        if (this.current_page == null || this.current_page.Length == 0) {
                            frame = new ArraySegment<byte>();
                            return false;
                        }

                        reader.current_page = current_page + 1;
                    }

                    next_packet_index = 1;
                    end_packet_indices = 1 + this.current_page[0];
                    next_frame_offset = end_packet_indices;

                    // A zero lacing count, or one running past the page, is malformed.
                    if(end_packet_indices > this.current_page.Length ||
                       next_packet_index >= end_packet_indices)
                        return PageError(out frame);
                }

                int size = 0;
                // A run of 255s reaching the end of the lacing bytes has no closing size and
                // counts as malformed.
                while (current_page[next_packet_index] == 255) {
                    size += 255;
                    ++next_packet_index;
                    if (next_packet_index >= end_packet_indices)
                        return PageError(out frame);
                }
                size += current_page[next_packet_index++];
                if (next_frame_offset + size > current_page.Length)
                    return PageError(out frame);
                frame = new ArraySegment<byte>(current_page, next_frame_offset, size);
                next_frame_offset += size;
                return true;
            }
        }

        PageDecompositer page_decompositer;

        byte[][] all_pages;

        /// <summary>
        /// Written on the audio thread and read elsewhere through the properties.
        /// </summary>
        volatile float amplitude;

        public float Amplitude { get => amplitude; }

        volatile int current_page;

        public int CurrentPage { get => current_page; }

        volatile bool finished;

        public bool Finished { get => finished; }

        /// <summary>
        /// Pages already held are kept when num_pages is unchanged. If the starting page is
        /// missing, AddPage starts the AudioSource when it arrives.
        /// </summary>
        public void StartPlaying(int current_page, int num_pages) {
            StopPlaying();
            Dissonance.Log debug = Logs.Create(LogCategory.Playback, "Custom Replayer");
            debug.Debug("Starting");
            lock (audio_settings_lock) {
                lock (all_pages_lock) {
                    this.current_page = current_page;
                    amplitude = 0f;
                    finished = false;
                    if (all_pages == null || all_pages.Length != num_pages)
                        all_pages = new byte[num_pages][];
                    // 2880 samples is 60 ms of mono audio at 48 kHz.
                    if (frame == null)
                        frame = new float[2880];
                    page_decompositer = new PageDecompositer(this);
                    decoder = new Dissonance.Audio.Codecs.Opus.OpusNative.OpusDecoder(48000, 1) {
                        EnableForwardErrorCorrection = false,
                    };
                    resampler = new AudioClipResampler(48000, AudioSettings.outputSampleRate);
                }
            }
            playing = true;
            if (all_pages[current_page] != null)
                StartNow();
        }

        public void StopPlaying() {
            playing = false;
            AudioSource audio_source = gameObject.GetComponent<AudioSource>();
            if (audio_source != null) audio_source.Stop();
        }

        void OnDestroy() {
            StopPlaying();
        }

        /// <summary>
        /// Pages out of range, or any page before StartPlaying has sized the array, are dropped.
        /// </summary>
        public void AddPage(int page, byte[] data) {
            lock (all_pages_lock) {
                if (!(all_pages != null && page >= 0 && page < all_pages.Length))
                    return;
                all_pages[page] = data;
            }
            if (playing && page == current_page)
                StartNow();
        }

        public bool ShouldAskForPage(int page) {
            return all_pages != null && page >= 0 && page < all_pages.Length && all_pages[page] == null;
        }

        void StartNow() {
            if (GetComponent<AudioSource>() == null) {
                var audio_source = gameObject.AddComponent<AudioSource>();
                audio_source.priority = 0;
            }
            GetComponent<AudioSource>().Play();
        }

        /// <summary>
        /// data is interleaved. Mono samples are resampled into its first c slots, then spread from
        /// the end backwards so no unread value is overwritten: with 2 channels and c = 3,
        /// [a,b,c,_,_,_] becomes [a,a,b,b,c,c].
        /// </summary>
        public void OnAudioFilterRead(float[] data, int channels) {
            int c = data.Length / channels;
            lock (audio_settings_lock) {
                resampler.PullData(new ArraySegment<float>(data, 0, c), _ReadData);
            }
            if (channels == 2)
                for (int i = c - 1; i >= 0; --i)
                    data[i * 2] = data[i * 2 + 1] = data[i];
            else if (channels > 1)
                for (int i = c - 1; i >= 0; --i) {
                    int j = i * channels;
                    float v = data[i];
                    for (int k = 0; k < channels; ++k)
                        data[j + k] = v;
                }
        }

        /// <summary>
        /// Copies from the current decoded packet and decodes the next when it runs out. With no
        /// packet available the rest is zeroed, giving silence. Amplitude is measured once per
        /// decoded packet.
        /// </summary>
        void _ReadData(ArraySegment<float> samples) {
            while (samples.Count > 0) {
                if (frame_pos == frame_end) {
                    if (!page_decompositer.TryGetNextFrame(out var packet)) {
                        Array.Clear(samples.Array, samples.Offset, samples.Count);
                        return;
                    }
                    var encoded = new EncodedBuffer(new ArraySegment<byte>?(packet), false);
                    frame_end = decoder.DecodeFloats(encoded, new ArraySegment<float>(frame));
                    UnityEngine.Debug.Assert(frame_end > 0);
                    frame_pos = 0;
                    amplitude = AudioClipWriter.GetAmplitude(new ArraySegment<float>(frame, 0, frame_end));
                }
                int by = frame_end - frame_pos;
                if (by > samples.Count)
                    by = samples.Count;
                Array.Copy(frame, frame_pos, samples.Array, samples.Offset, by);
                samples = new ArraySegment<float>(samples.Array, samples.Offset + by, samples.Count - by);
                frame_pos += by;
            }
        }
    }
}
